// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product.
using System.Collections.Generic;

namespace Stubs.Servers
{
    public class UserConfig
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public List<string> Sites { get; set; } = new List<string>();

        public string OtpSecret { get; set; }

        public bool OnboardOtp { get; set; }
    }
}
