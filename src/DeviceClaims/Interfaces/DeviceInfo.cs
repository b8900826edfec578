namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Identity of this device as reported to the controller.
    /// </summary>
    public class DeviceInfo
    {
        public string DeviceId { get; set; }
        public string HostName { get; set; }
        public string OperatingSystem { get; set; }
    }
}
