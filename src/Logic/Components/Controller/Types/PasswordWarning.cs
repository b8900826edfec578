using System;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PasswordWarning
    {
        /// <summary>
        /// SignIn passes Message and Expires on to a PasswordWarningConsumable.
        /// </summary>
        public string Message { get; set; }
        public DateTime Expires { get; set; }
    }
}
