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

        /// <summary>
        /// downloadScripts fetches the scripts whose checksums are not available locally.
        /// </summary>
        void RunDeviceClaimsUpdate(List<string> onDemandClaims, List<string> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts);
    }
}
