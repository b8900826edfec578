namespace Shared.Client.App
{
    public class AppSettings
    {
        public bool AutoStart { get; set; }
    }
}
