// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product. The controller's console commands, for the stand-ins'
// program to hand its input lines to.
using System;
using System.IO;

namespace Stubs.Servers.Controller
{
    public static class ControllerConsole
    {
        public const string Usage = "approve-push <user>, deny-push <user>, enable-push <user>, " +
                                    "register-key <user> <credential id> <public key PEM file>, remove-session <user>, restore-user <user>";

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
