using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class AuthenticationResponse
    {
        public ClaimsToken ClaimsToken { get; set; }

        public string OnBoardingCookie { get; set; }

        public PasswordWarning PasswordWarning { get; set; }

        /// <summary>
        /// The lists start empty rather than null. Readers can enumerate them unless a setter
        /// assigns null.
        /// </summary>
        public List<string> OnDemandClaims { get; set; } = new List<string>();
        public List<string> DeviceScriptChecksums { get; set; } = new List<string>();
        public bool FipsEnabled { get; set; }
        public int InactivityTimeoutMinutes { get; set; }
        public List<string> DnsServers { get; set; } = new List<string>();
        public List<string> DnsSearchDomains { get; set; } = new List<string>();
        public bool BlockLocalDnsRequests { get; set; }
    }
}
