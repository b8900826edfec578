using System;
using System.Collections.Generic;

namespace Shared.Client.Resources
{
    /// <summary>
    /// User-facing messages, read in the current language through I18NHelper.
    /// </summary>
    public static class DisplayMessages
    {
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

        /// <summary>
        /// Maps a logout reason sent by the UI ("idle", "sessionExpired", "sessionRemoved") to its
        /// message; any other reason, or none, gives null.
        /// </summary>
        public static string ParseReason(string reason)
        {
            if (reason == null || !ReasonKeys.TryGetValue(reason.Trim(), out var key))
            {
                return null;
            }

            return I18NHelper.Localize(key);
        }
    }
}
