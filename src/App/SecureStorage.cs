using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.App
{
    /// <summary>
    /// Secrets of the client in one JSON file that only its owner may read: credentials,
    /// on-boarding cookies, the CA and next-CA certificates per controller host and the client
    /// certificates. Written on each change.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SecureStorage : ISecureStorage
    {
        private readonly object _lock = new object();
        private readonly string _path;

        [JsonProperty("credentials")]
        private Credentials _credentials;
        [JsonProperty("onBoardingCookies")]
        private Dictionary<string, string> _onBoardingCookies = new Dictionary<string, string>();
        [JsonProperty("caCertificates")]
        private Dictionary<string, string> _caCertificates = new Dictionary<string, string>();
        [JsonProperty("nextCaCertificates")]
        private Dictionary<string, string> _nextCaCertificates = new Dictionary<string, string>();
        [JsonProperty("clientCertificates")]
        private Dictionary<string, SecureCertificate> _clientCertificates = new Dictionary<string, SecureCertificate>();

        public SecureStorage(string path)
        {
            _path = path;
            JsonFile.Load(path, this);
        }

        public void Wipe()
        {
            lock (_lock)
            {
                _credentials = null;
                _onBoardingCookies.Clear();
                _caCertificates.Clear();
                _nextCaCertificates.Clear();
                _clientCertificates.Clear();
                JsonFile.Delete(_path);
            }
        }

        public Credentials FetchCredentials() => Read(() => _credentials);
        public void StoreCredentials(Credentials credentials) => Change(() => _credentials = credentials);
        public void RemoveCredentials() => Change(() => _credentials = null);

        public SecureCertificate FetchClientCertificate(string certificateName) => Read(() => Get(_clientCertificates, certificateName));
        public void StoreClientCertificate(SecureCertificate certificate) => Change(() => _clientCertificates[certificate.Name] = certificate);
        public void RemoveClientCertificate(string certificateName) => Change(() => _clientCertificates.Remove(certificateName));
        public List<string> ClientCertificateNames() => Read(() => _clientCertificates.Keys.ToList());

        public string FetchOnBoardingCookie(string key) => Read(() => Get(_onBoardingCookies, key));
        public void StoreOnBoardingCookie(string key, string cookie) => Change(() => _onBoardingCookies[key] = cookie);

        public string FetchCaCertificate(string controllerHost) => Read(() => Get(_caCertificates, controllerHost));
        public void StoreCaCertificate(string controllerHost, string caCertificate) => Change(() => _caCertificates[controllerHost] = caCertificate);

        public string FetchNextCaCertificate(string controllerHost) => Read(() => Get(_nextCaCertificates, controllerHost));
        public void StoreNextCaCertificate(string controllerHost, string caCertificate) => Change(() => _nextCaCertificates[controllerHost] = caCertificate);

        public void MigrateNextCaCertificate(string controllerHost, string oldOnBoardingPrefix, string newOnBoardingPrefix)
        {
            Change(() =>
            {
                if (_nextCaCertificates.Remove(controllerHost, out var next))
                {
                    _caCertificates[controllerHost] = next;
                }
                if (oldOnBoardingPrefix == null || newOnBoardingPrefix == null || oldOnBoardingPrefix == newOnBoardingPrefix)
                {
                    return;
                }
                foreach (var key in _onBoardingCookies.Keys.Where(k => k.StartsWith(oldOnBoardingPrefix, StringComparison.Ordinal)).ToList())
                {
                    _onBoardingCookies.Remove(key, out var cookie);
                    _onBoardingCookies[newOnBoardingPrefix + key.Substring(oldOnBoardingPrefix.Length)] = cookie;
                }
            });
        }

        private static T Get<T>(Dictionary<string, T> entries, string key)
        {
            return key != null && entries.TryGetValue(key, out var value) ? value : default(T);
        }

        private T Read<T>(Func<T> read)
        {
            lock (_lock)
            {
                return read();
            }
        }

        private void Change(Action change)
        {
            lock (_lock)
            {
                change();
                JsonFile.Save(_path, this);
            }
        }
    }
}
