using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The controller's answer to a successful authentication.
    /// </summary>
    public class AuthenticationResponse
    {
        public ClaimsToken ClaimsToken { get; set; }

        /// <summary>
        /// Null when the controller sent no new on-boarding cookie.
        /// </summary>
        public string OnBoardingCookie { get; set; }

        /// <summary>
        /// Null when the password is not about to expire.
        /// </summary>
        public PasswordWarning PasswordWarning { get; set; }

        public List<string> OnDemandClaims { get; set; } = new List<string>();
        public List<string> DeviceScriptChecksums { get; set; } = new List<string>();
        public bool FipsEnabled { get; set; }
        public int InactivityTimeoutMinutes { get; set; }
        public List<string> DnsServers { get; set; } = new List<string>();
        public List<string> DnsSearchDomains { get; set; } = new List<string>();
        public bool BlockLocalDnsRequests { get; set; }
    }
}
