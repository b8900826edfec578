using System;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The controller's notice that the password expires soon.
    /// </summary>
    public class PasswordWarning
    {
        public string Message { get; set; }
        public DateTime Expires { get; set; }
    }
}
