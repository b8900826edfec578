// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product. The controller's console commands, for the stand-ins'
// program to hand its input lines to.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stubs.Servers.Controller
{
    public static class ControllerConsole
    {
        public const string Usage = "approve-push <user>, deny-push <user>, enable-push <user>, " +
                                    "register-key <user> <credential id> <public key PEM file>, remove-session <user>, restore-user <user>, " +
                                    "issue-certificate <user>";

        /// <summary>
        /// False when the line is not a controller command.
        /// </summary>
        public static bool Run(ControllerStandIn controller, string line, TextWriter output)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2)
            {
                return false;
            }

            var factors = controller.SecondFactors;
            switch (words[0])
            {
                case "approve-push":
                case "deny-push":
                    factors.AnswerPush(words[1], words[0] == "approve-push");
                    output.WriteLine($"Push of '{words[1]}' {(words[0] == "approve-push" ? "approved" : "denied")}.");
                    return true;
                case "enable-push":
                    factors.EnablePush(words[1]);
                    output.WriteLine($"'{words[1]}' answers OTP prompts by push.");
                    return true;
                case "register-key" when words.Length == 4:
                    factors.RegisterSecurityKey(words[1], words[2], File.ReadAllText(words[3]));
                    output.WriteLine($"Security key '{words[2]}' registered for '{words[1]}'.");
                    return true;
                case "remove-session":
                    factors.RemoveSessions(words[1]);
                    output.WriteLine($"Sessions of '{words[1]}' removed; sign-ins refused until restore-user.");
                    return true;
                case "issue-certificate":
                    // A certificate of this CA for CN=<user>, with its key, in the current user's store (CurrentUser/My).
                    using (var key = RSA.Create(2048))
                    using (var issued = X509Certificate2.CreateFromPem(controller.CurrentCa.IssueClientCertificatePem(words[1], key, 30)))
                    using (var withKey = issued.CopyWithPrivateKey(key))
                    using (var stored = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null,
                               X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable))
                    using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(stored);
                        output.WriteLine($"Certificate of '{words[1]}' in the user's store: {stored.Thumbprint}");
                    }

                    return true;
                case "restore-user":
                    factors.RestoreUser(words[1]);
                    output.WriteLine($"'{words[1]}' may sign in again.");
                    return true;
                default:
                    return false;
            }
        }
    }
}
