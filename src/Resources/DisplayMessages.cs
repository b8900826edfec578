using System;
using System.Collections.Generic;

namespace Shared.Client.Resources
{
    public static class DisplayMessages
    {
        /// <summary>
        /// Reasons match regardless of case.
        /// </summary>
        private static readonly Dictionary<string, string> ReasonKeys =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "idle", "Warning.SignOutAfterIdle" },
                { "sessionExpired", "Logout.SessionExpired" },
                { "sessionRemoved", "Logout.SessionRemoved" }
            };

        public static string InternalError => I18NHelper.Localize("Error.Internal");

        public static string ControllerConnectionError => I18NHelper.Localize("Error.ControllerConnection");

        public static string InvalidPassword => I18NHelper.Localize("Error.InvalidPassword");

        public static string ParseReason(string reason)
        {
            // Surrounding spaces are trimmed, so " Idle " finds Warning.SignOutAfterIdle; null or
            // unknown reasons give null rather than a text.
            if (reason == null || !ReasonKeys.TryGetValue(reason.Trim(), out var key))
            {
                return null;
            }

            return I18NHelper.Localize(key);
        }
    }
}
