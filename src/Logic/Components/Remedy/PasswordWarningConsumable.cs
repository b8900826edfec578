using System;
using Shared.Client.Logic.Components.Remedy.Interfaces;

namespace Shared.Client.Logic.Components.Remedy
{
    /// <summary>
    /// Immutable holder for a password warning. Expires is stored as given, with no time zone
    /// conversion.
    /// </summary>
    public class PasswordWarningConsumable : IConsumable
    {
        public PasswordWarningConsumable(string message, DateTime expires)
        {
            Message = message;
            Expires = expires;
        }

        public string Message { get; }

        public DateTime Expires { get; }
    }
}
