using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IUntrustedClaimsHandler
    {
        UntrustedClaimsToken UntrustedClaimsToken { get; }

        void CleanUp();

        void RunDeviceClaimsUpdate(List<string> onDemandClaims, List<string> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts);
    }
}
