using System;
using System.Net;
using System.Runtime.InteropServices;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims
{
    public class SystemInformationProvider : ISystemInformationProvider
    {
        private readonly ISettingsManager _settingsManager;

        public SystemInformationProvider(ISettingsManager settingsManager)
        {
            _settingsManager = settingsManager;
        }

        public DeviceInfo DeviceInfo
        {
            get
            {
                if (string.IsNullOrEmpty(_settingsManager.DeviceId))
                {
                    _settingsManager.DeviceId = Guid.NewGuid().ToString("D");
                }
                return new DeviceInfo
                {
                    DeviceId = _settingsManager.DeviceId,
                    HostName = Dns.GetHostName(),
                    OperatingSystem = RuntimeInformation.OSDescription
                };
            }
        }
    }
}
