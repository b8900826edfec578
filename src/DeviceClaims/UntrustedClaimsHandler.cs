using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.DeviceClaims
{
    public class UntrustedClaimsHandler : IUntrustedClaimsHandler, IUntrustedClaimsTokenConsumer
    {
        private const int ScriptTimeoutMilliseconds = 10000;

        public event Action<UntrustedClaimsToken> OnUntrustedClaimsTokenUpdated;

        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly Dictionary<string, DeviceScriptFileContract> _scripts = new Dictionary<string, DeviceScriptFileContract>();

        public UntrustedClaimsToken UntrustedClaimsToken { get; private set; }

        public UntrustedClaimsHandler(ISystemInformationProvider systemInformationProvider)
        {
            _systemInformationProvider = systemInformationProvider;
        }

        public void CleanUp()
        {
            UntrustedClaimsToken = null;
        }

        public void RunDeviceClaimsUpdate(List<string> onDemandClaims, List<string> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts)
        {
            var claims = new Dictionary<string, string>();
            var deviceInfo = _systemInformationProvider.DeviceInfo;
            foreach (var name in onDemandClaims ?? new List<string>())
            {
                var value = DeviceClaim(deviceInfo, name);
                if (value != null)
                {
                    claims[name] = value;
                }
                else
                {
                    Log.Warn($"On-demand claim '{name}' is not known on this device.");
                }
            }

            var checksums = deviceScriptChecksums ?? new List<string>();
            Download(checksums.Where(checksum => !_scripts.ContainsKey(checksum)).ToList(), downloadScripts);
            foreach (var script in checksums.Where(_scripts.ContainsKey).Select(checksum => _scripts[checksum]))
            {
                var output = Run(script);
                if (output != null)
                {
                    claims[script.Name] = output;
                }
            }

            UntrustedClaimsToken = new UntrustedClaimsToken { Claims = claims };
            OnUntrustedClaimsTokenUpdated?.Invoke(UntrustedClaimsToken);
        }

        private static string DeviceClaim(DeviceInfo deviceInfo, string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "hostname":
                    return deviceInfo.HostName;
                case "os":
                case "operatingsystem":
                    return deviceInfo.OperatingSystem;
                case "deviceid":
                    return deviceInfo.DeviceId;
                default:
                    return null;
            }
        }

        private void Download(List<string> missing, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts)
        {
            if (missing.Count == 0)
            {
                return;
            }
            try
            {
                foreach (var script in downloadScripts(missing) ?? new List<DeviceScriptFileContract>())
                {
                    if (Checksum(script.Content) == script.Checksum?.ToLowerInvariant())
                    {
                        _scripts[script.Checksum.ToLowerInvariant()] = script;
                    }
                    else
                    {
                        Log.Warn($"Device script '{script.Name}' does not match its checksum; ignored.");
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is HttpException)
            {
                Log.Error($"Downloading device scripts has failed. Reason: {e.Message}");
            }
        }

        private static string Checksum(string content)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(content ?? string.Empty));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        private static string Run(DeviceScriptFileContract script)
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, script.Content);
                var startInfo = new ProcessStartInfo("/bin/sh", new[] { file })
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(ScriptTimeoutMilliseconds))
                    {
                        process.Kill(true);
                        Log.Warn($"Device script '{script.Name}' ran too long.");
                        return null;
                    }
                    if (process.ExitCode != 0)
                    {
                        Log.Warn($"Device script '{script.Name}' exited with {process.ExitCode}.");
                        return null;
                    }
                    return output.Result.Trim();
                }
            }
            catch (Exception e) when (e is IOException || e is System.ComponentModel.Win32Exception)
            {
                Log.Error($"Device script '{script.Name}' could not run. Reason: {e.Message}");
                return null;
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
