using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// What one login collects and hands on to the logged-in components.
    /// </summary>
    public class LoginData
    {
        public LoginData(DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }

        public DeviceInfo DeviceInfo { get; }

        public ControllerUrl ControllerUrl { get; set; }

        public IdentityProvider IdentityProvider { get; set; }

        public ProviderHandler Handler { get; set; }

        /// <summary>
        /// Items gathered during login that are shown once logged in.
        /// </summary>
        public List<IConsumable> Consumables { get; } = new List<IConsumable>();
    }
}
