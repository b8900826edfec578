// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product.
namespace Stubs.Servers
{
    public class ControllerConfig
    {
        public int Port { get; set; } = 8443;
        public int MaxApiVersion { get; set; } = 4;
        public int ClaimsTokenLifetimeSeconds { get; set; } = 3600;
        public int EntitlementTokenLifetimeSeconds { get; set; } = 3600;
        public int VpnCertificateLifetimeDays { get; set; } = 7;
        public string MessageOfTheDay { get; set; }

        /// <summary>
        /// Above zero, every sign-in carries a warning that the password expires in that many days.
        /// </summary>
        public int PasswordWarningDays { get; set; }

        public string ClientUpdateUrl { get; set; }
        public int InactivityTimeoutMinutes { get; set; }
    }
}
