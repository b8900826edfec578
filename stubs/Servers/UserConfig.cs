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

        /// <summary>
        /// Base32 TOTP secret; when set, claims tokens carry "otp": false until a code is given.
        /// </summary>
        public string OtpSecret { get; set; }

        /// <summary>
        /// The user must enrol an OTP secret on each new device before signing in.
        /// </summary>
        public bool OnboardOtp { get; set; }
    }
}
