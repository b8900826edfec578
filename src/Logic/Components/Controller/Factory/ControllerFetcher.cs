using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Service.AppConnection;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Factory
{
    /// <summary>
    /// Synchronous JSON client for one API version of a controller. Every failure surfaces as
    /// IOException or a typed rejection.
    /// </summary>
    public class ControllerFetcher : IControllerFetcher
    {
        private const int DefaultTimeoutSeconds = 10;

        private readonly HttpClient _client;
        private readonly Uri _baseUrl;
        private readonly X509Certificate2 _caCertificate;
        private readonly int _timeoutSeconds;

        public ControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string caCertificate, int connectionTimeout)
        {
            // A connection timeout of zero or less falls back to 10 seconds. The same value is
            // also the minimum per-request timeout.
            _timeoutSeconds = connectionTimeout > 0 ? connectionTimeout : DefaultTimeoutSeconds;
            _caCertificate = caCertificate == null ? null : X509Certificate2.CreateFromPem(caCertificate);
            _baseUrl = new Uri(controllerUrl.Url.GetLeftPart(UriPartial.Path).TrimEnd('/') + $"/api/v{apiVersion}/");
            var handler = new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(_timeoutSeconds),
                UseCookies = false,
                SslOptions = { RemoteCertificateValidationCallback = ValidateServerCertificate }
            };
            // The client never times out on its own; Send enforces the limit per request with a
            // cancellation token.
            _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        public void Dispose()
        {
            _client.Dispose();
            _caCertificate?.Dispose();
        }

        public string GetCaCertificate()
        {
            return (string) Send(HttpMethod.Get, "ca")["certificate"];
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            return (string) Send(HttpMethod.Get, "ca/next", claimsToken)["certificate"];
        }

        /// <summary>
        /// Skips non-object entries and entries that the reader returns as null.
        /// </summary>
        public List<IdentityProvider> GetProviderNames()
        {
            return Send(HttpMethod.Get, "identity-providers").OfType<JObject>()
                .Select(IdentityProviderReader.Read)
                .Where(provider => provider != null)
                .ToList();
        }

        /// <summary>
        /// Fetches the full list on every call. Returns null when no provider matches.
        /// </summary>
        public IdentityProvider GetProviderByName(string name)
        {
            return GetProviderNames().Find(provider => provider.Name == name);
        }

        public IdentityProvider GetProviderById(Guid id)
        {
            return GetProviderNames().Find(provider => provider.Id == id);
        }

        public string SignVpnCertificate(ClaimsToken token, string rsaPublicKey)
        {
            return (string) Send(HttpMethod.Post, "certificate/sign", token, Body(("publicKey", rsaPublicKey)))["certificate"];
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            var body = Body(("checksums", new JArray(scriptsToDownload.ToArray<object>())));
            return Send(HttpMethod.Post, "device-scripts", claimsToken, body).ToObject<List<DeviceScriptFileContract>>();
        }

        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken,
            string onBoardingCookie)
        {
            var body = SignInBody(provider, deviceInfo);
            // Merge adds the cookie and token fields to the sign-in fields. Null values were
            // already dropped by Body.
            body.Merge(Body(("onBoardingCookie", onBoardingCookie), ("claimsToken", claimsToken?.Token)));
            return ReadAuthentication(Send(HttpMethod.Post, $"authentication/{provider.Id:D}/token", null, body));
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            // Sends an empty JSON object, so the request still has a body.
            return ReadClaimsToken(Send(HttpMethod.Post, "token/refresh", claimsToken, new JObject()));
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            var body = Body(("password", info.Password), ("claimSuffix", info.RemedyProperties?.ClaimSuffix),
                ("providerId", info.RemedyProperties?.ProviderId.ToString("D")));
            return ReadClaimsToken(Send(HttpMethod.Post, "token/enter-password", claimsToken, body));
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            var body = Body(("otp", info.Otp), ("state", info.State), ("sendPassword", info.SendPassword), ("push", info.Push),
                ("fido2", info.FIDO2), ("claimSuffix", info.RemedyProperties?.ClaimSuffix),
                ("providerId", info.RemedyProperties?.ProviderId.ToString("D")));
            return ReadClaimsToken(Send(HttpMethod.Post, "token/otp", claimsToken, body));
        }

        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp,
            string radiusState, int timeout)
        {
            var body = SignInBody(provider, deviceInfo);
            body.Merge(Body(("otp", otp), ("radiusState", radiusState)));
            var json = Send(HttpMethod.Post, $"authentication/{provider.Id:D}/otp-onboarding", null, body, timeout);
            return ReadAuthentication(json);
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            var body = Body(("providerId", providerId.ToString("D")), ("password", password));
            return Send(HttpMethod.Post, "otp-seed", claimsToken, body).ToObject<OtpSeed>();
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            var path = $"authentication/{provider.Id:D}/otp-onboarding/seed";
            return Send(HttpMethod.Post, path, null, SignInBody(provider, deviceInfo)).ToObject<OtpSeed>();
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken)
        {
            var untrusted = untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken);
            var json = Send(HttpMethod.Post, "authorization", claimsToken, Body(("untrustedClaimsToken", untrusted)));
            // Each entitlement token is paired with the "entitlements" entry for its site name. A
            // missing entry yields an empty list.
            var tokens = Strings(json["entitlementTokens"]).Select(TokenParser.ParseEntitlementToken).ToList();
            return new AuthorizationData
            {
                Tokens = tokens,
                UiInfos = tokens.Select(token => new LiveEntitlementsInfo
                {
                    SiteName = token.SiteInfo.Name,
                    Entitlements = json["entitlements"]?[token.SiteInfo.Name]?.ToObject<List<LiveEntitlementEntryContract>>()
                        ?? new List<LiveEntitlementEntryContract>()
                }).ToList(),
                RingfenceRules = json["ringfenceRules"]?.ToObject<List<RingfenceRuleContract>>() ?? new List<RingfenceRuleContract>(),
                MessageOfTheDay = (string) json["messageOfTheDay"],
                ClientUpdateUrl = (string) json["clientUpdateUrl"]
            };
        }

        /// <summary>
        /// Only the field that matches the provider's type is non-null; the others are dropped by
        /// Body.
        /// </summary>
        private static JObject SignInBody(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            var credentials = (provider as CredentialProvider)?.Credentials;
            return Body(("username", credentials?.Username), ("password", credentials?.Password),
                ("samlResponse", (provider as SamlProvider)?.Token), ("deviceId", deviceInfo?.DeviceId),
                ("signedData", (provider as CertificateIdentityProvider)?.SignedData), ("hostname", deviceInfo?.HostName), ("operatingSystem", deviceInfo?.OperatingSystem));
        }

        private static JObject Body(params (string Name, object Value)[] fields)
        {
            var body = new JObject();
            // Null fields are left out of the JSON instead of being sent as null.
            foreach (var field in fields.Where(field => field.Value != null))
            {
                body[field.Name] = JToken.FromObject(field.Value);
            }
            return body;
        }

        private static List<string> Strings(JToken json)
        {
            return json?.ToObject<List<string>>() ?? new List<string>();
        }

        private static ClaimsToken ReadClaimsToken(JToken json)
        {
            return TokenParser.ParseClaimsToken((string) json["claimsToken"]);
        }

        private static AuthenticationResponse ReadAuthentication(JToken json)
        {
            var warning = json["passwordWarning"] as JObject;
            return new AuthenticationResponse
            {
                ClaimsToken = ReadClaimsToken(json),
                OnBoardingCookie = (string) json["onBoardingCookie"],
                PasswordWarning = warning == null ? null : new PasswordWarning
                {
                    Message = (string) warning["message"],
                    Expires = ((DateTime?) warning["expires"] ?? DateTime.MaxValue).ToUniversalTime()
                },
                OnDemandClaims = Strings(json["onDemandClaims"]),
                DeviceScriptChecksums = Strings(json["deviceScriptChecksums"]),
                FipsEnabled = (bool?) json["fipsEnabled"] ?? false,
                InactivityTimeoutMinutes = (int?) json["inactivityTimeoutMinutes"] ?? 0,
                DnsServers = Strings(json["dnsServers"]),
                DnsSearchDomains = Strings(json["dnsSearchDomains"]),
                BlockLocalDnsRequests = (bool?) json["blockLocalDnsRequests"] ?? false
            };
        }

        private JToken Send(HttpMethod method, string path, ClaimsToken claimsToken = null, JObject body = null,
            int timeoutSeconds = 0)
        {
            int status;
            string text;
            using (var request = new HttpRequestMessage(method, new Uri(_baseUrl, path)))
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(timeoutSeconds, _timeoutSeconds))))
            {
                if (claimsToken?.Token != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", claimsToken.Token);
                }
                if (body != null)
                {
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                }
                try
                {
                    // The body is read inside the cancellation scope, so a stalled read also hits
                    // the timeout.
                    using (var response = _client.Send(request, cancel.Token))
                    using (var reader = new StreamReader(response.Content.ReadAsStream(cancel.Token)))
                    {
                        status = (int) response.StatusCode;
                        text = reader.ReadToEnd();
                    }
                }
                catch (HttpRequestException e)
                {
                    throw new IOException($"Connection to controller '{_baseUrl}' has failed: {e.Message}", e);
                }
                catch (OperationCanceledException e)
                {
                    throw new IOException($"Request to controller '{_baseUrl}' timed out.", e);
                }
            }

            // Any status outside 2xx is turned into a typed exception by Rejection.
            if (status < 200 || status > 299)
            {
                throw Rejection(status, text);
            }
            // An empty body becomes an empty object, so callers' indexers return null instead of
            // throwing.
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JToken.Parse(text);
        }

        /// <summary>
        /// Maps known error codes to typed exceptions. A body that is not JSON, or has an unknown
        /// code, yields a plain HttpException.
        /// </summary>
        private static Exception Rejection(int status, string body)
        {
            JObject error = null;
            try
            {
                error = JToken.Parse(body) as JObject;
            }
            catch (JsonException)
            {
            }
            switch ((string) error?["code"])
            {
                case "apiVersionIncompatible":
                    return new ControllerApiVersionIncompatibleException((int?) error["maxVersion"] ?? 1);
                case "otpOnboardingRequired":
                    return new OnBoardingOtpException { OtpMessage = (string) error["message"] };
                default:
                    return new HttpException(status, body);
            }
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors errors)
        {
            if (_caCertificate == null)
            {
                return true;
            }
            // A host-name mismatch is rejected whatever the chain is.
            if (certificate == null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                return false;
            }
            // Rebuilds the chain with the configured CA as the only trust root and uses the
            // presented certificates as intermediates.
            using (var pinned = new X509Chain())
            using (var leaf = new X509Certificate2(certificate))
            {
                pinned.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                pinned.ChainPolicy.CustomTrustStore.Add(_caCertificate);
                pinned.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                foreach (var element in chain?.ChainElements ?? Enumerable.Empty<X509ChainElement>())
                {
                    pinned.ChainPolicy.ExtraStore.Add(element.Certificate);
                }
                // The chain must also end at the configured CA, checked by thumbprint.
                return pinned.Build(leaf)
                       && pinned.ChainElements[pinned.ChainElements.Count - 1].Certificate.Thumbprint == _caCertificate.Thumbprint;
            }
        }
    }
}
