namespace Shared.Client.DeviceClaims.Interfaces
{
    public class DeviceInfo
    {
        public string DeviceId { get; set; }
        public string HostName { get; set; }
        public string OperatingSystem { get; set; }
    }
}
