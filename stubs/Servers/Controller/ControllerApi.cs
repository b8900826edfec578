// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product. Answers every call of the controller REST API
// (/api/v<version>/...) from its input and the configuration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Stubs.Servers.Controller
{
    public class ControllerApi
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private readonly ControllerStandIn _standIn;
        private readonly object _lock = new object();

        // Base32 OTP secrets by username: from the configuration, then from enrolments.
        private readonly Dictionary<string, string> _otpSecrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Secrets handed out by otp-seed, active after the first right code.
        private readonly Dictionary<string, string> _pendingSeeds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Device id → the user whose sign-in awaits OTP onboarding there, and the seed given to it.
        private readonly Dictionary<string, string> _onboardingUsers = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _onboardingSeeds = new Dictionary<string, string>();
        // On-boarding cookie → username: the devices where the user enrolled.
        private readonly Dictionary<string, string> _cookies = new Dictionary<string, string>();

        private StubsConfig Config => _standIn.Config;

        public ControllerApi(ControllerStandIn standIn)
        {
            _standIn = standIn;
            foreach (var user in Config.Users.Where(user => !string.IsNullOrEmpty(user.OtpSecret)))
            {
                _otpSecrets[user.Username] = user.OtpSecret;
            }
        }

        public async Task Handle(HttpContext context)
        {
            int status = 200;
            object answer;
            try
            {
                var version = context.Request.RouteValues["version"] as string;
                if (!int.TryParse(version, out var apiVersion) || apiVersion < 1)
                {
                    throw new ApiException(404, "Unknown API version '" + version + "'.");
                }

                var max = Config.Controller.MaxApiVersion;
                if (apiVersion > max)
                {
                    throw new ApiException(400, $"API version {apiVersion} is not supported; the highest is {max}.",
                        "apiVersionIncompatible", max);
                }

                JsonObject body = null;
                if (HttpMethods.IsPost(context.Request.Method))
                {
                    try
                    {
                        var text = await new StreamReader(context.Request.Body).ReadToEndAsync();
                        body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject;
                    }
                    catch (JsonException)
                    {
                    }

                    if (body == null)
                    {
                        throw new ApiException(400, "The body is not a JSON object.");
                    }
                }

                answer = Dispatch(context.Request.Method, context.Request.RouteValues["path"] as string ?? "", body, context.Request);
            }
            catch (ApiException e)
            {
                status = e.Status;
                var error = new Dictionary<string, object> { ["message"] = e.Message };
                if (e.Code != null)
                {
                    error["code"] = e.Code;
                }

                if (e.MaxVersion != null)
                {
                    error["maxVersion"] = e.MaxVersion;
                }

                answer = error;
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                status = 500;
                answer = new { message = "The controller stand-in failed: " + e.Message };
            }

            context.Response.StatusCode = status;
            await context.Response.WriteAsJsonAsync(answer, JsonOptions);
        }

        private object Dispatch(string method, string path, JsonObject body, HttpRequest request)
        {
            var parts = path.Trim('/').Split('/');
            if (parts[0] == "authentication" && parts.Length > 2)
            {
                var provider = Guid.TryParse(parts[1], out var id) ? Config.IdentityProviders.FirstOrDefault(p => p.Id == id) : null;
                if (provider == null)
                {
                    throw new ApiException(404, "Unknown identity provider '" + parts[1] + "'.");
                }

                switch (method + " " + string.Join("/", parts.Skip(2)))
                {
                    case "POST token":
                        return SignIn(provider, body);
                    case "POST otp-onboarding/seed":
                        return OnboardingSeed(body);
                    case "POST otp-onboarding":
                        return Onboard(body);
                }
            }

            switch (method + " " + path.Trim('/'))
            {
                case "GET ca":
                    return new { certificate = _standIn.CaCertificatePem };
                case "GET ca/next":
                    Authenticate(request);
                    return new { certificate = _standIn.NextCaCertificatePem };
                case "GET identity-providers":
                    return Config.IdentityProviders.Select(p => new
                    {
                        id = p.Id, name = p.Name, type = p.Type, @default = p.Default,
                        redirectUrl = p.Type == "saml" ? _standIn.Url + "saml" : null
                    });
                case "POST token/refresh":
                    return new { claimsToken = Renew(Authenticate(request), null) };
                case "POST token/enter-password":
                    return EnterPassword(request, body);
                case "POST token/otp":
                    return GiveOtp(request, body);
                case "POST otp-seed":
                    return OtpSeed(request, body);
                case "POST authorization":
                    return Authorize(request, body);
                case "POST certificate/sign":
                    return SignCertificate(request, body);
                case "POST device-scripts":
                    return DeviceScripts(request, body);
            }

            throw new ApiException(404, $"No endpoint {method} {path}.");
        }

        private object SignIn(IdentityProviderConfig provider, JsonObject body)
        {
            UserConfig user;
            switch (provider.Type)
            {
                case "credentials":
                    user = CheckPassword(Text(body, "username", true), Text(body, "password", true));
                    break;
                case "saml":
                    var assertion = Jwt.Verify(Text(body, "samlResponse", true), TrustedKeys());
                    user = assertion?["aud"]?.GetValue<string>() == "saml" ? FindUser(assertion["sub"]?.GetValue<string>()) : null;
                    break;
                case "certificate":
                    user = CheckSignedData(body["signedData"] as JsonObject);
                    break;
                default:
                    throw new ApiException(400, "The provider type '" + provider.Type + "' is not supported.");
            }

            if (user == null)
            {
                throw new ApiException(401, "Authentication failed.");
            }

            if (_standIn.SecondFactors.IsRemoved(user.Username))
            {
                throw new ApiException(401, "The sessions of this user were removed.");
            }

            var deviceId = Text(body, "deviceId", false) ?? "";
            var cookie = Text(body, "onBoardingCookie", false);
            lock (_lock)
            {
                if (user.OnboardOtp && !(cookie != null && _cookies.TryGetValue(cookie, out var owner) && Same(owner, user.Username)))
                {
                    _onboardingUsers[deviceId] = user.Username;
                    throw new ApiException(403, "Enrol an OTP authenticator for this device to continue.", "otpOnboardingRequired");
                }
            }

            // A sign-in that hands over the user's earlier claims token keeps its second factor.
            var earlier = Text(body, "claimsToken", false) is string raw ? Jwt.Verify(raw, TrustedKeys()) : null;
            var otpDone = earlier != null && Same(earlier["sub"]?.GetValue<string>(), user.Username) && Flag(earlier, "otp");
            return AuthenticationResponse(user, otpDone, cookie, provider.Type == "credentials");
        }

        private UserConfig CheckSignedData(JsonObject signedData)
        {
            // signedData: { "certificate": PEM issued by this CA, "data": base64, "signature": base64 RSA-SHA256 of data }.
            if (signedData == null)
            {
                throw new ApiException(400, "signedData is required.");
            }

            try
            {
                using var certificate = X509Certificate2.CreateFromPem(Text(signedData, "certificate", true));
                var issuer = _standIn.TrustedCas.FirstOrDefault(ca => IsIssuedBy(certificate, ca.Certificate));
                using var key = certificate.GetRSAPublicKey();
                var signed = issuer != null && key != null && key.VerifyData(Convert.FromBase64String(Text(signedData, "data", true)),
                    Convert.FromBase64String(Text(signedData, "signature", true)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return signed ? FindUser(certificate.GetNameInfo(X509NameType.SimpleName, false)) : null;
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException)
            {
                throw new ApiException(400, "signedData is malformed: " + e.Message);
            }
        }

        private static bool IsIssuedBy(X509Certificate2 certificate, X509Certificate2 ca)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(certificate);
        }

        private object OnboardingSeed(JsonObject body)
        {
            var deviceId = Text(body, "deviceId", false) ?? "";
            lock (_lock)
            {
                if (!_onboardingUsers.TryGetValue(deviceId, out var username))
                {
                    throw new ApiException(400, "No sign-in awaits OTP onboarding on this device.");
                }

                // A user with a security key or push enrols with it, named as for the OTP prompt.
                var enrolled = Enrolled(username);
                if (enrolled != null && !enrolled.StartsWith("otpauth://totp"))
                {
                    return new { secret = (string)null, barcode = (string)null, otpAuthUrl = enrolled };
                }

                var secret = Totp.NewSecret();
                _onboardingSeeds[deviceId] = secret;
                return Seed(username, secret);
            }
        }

        private object Onboard(JsonObject body)
        {
            var deviceId = Text(body, "deviceId", false) ?? "";
            var factors = _standIn.SecondFactors;
            string username;
            lock (_lock) _onboardingUsers.TryGetValue(deviceId, out username);
            // Confirmed by the key or the push that the seed named; a push waits outside the lock.
            var byFactor = username != null && (factors.HasSecurityKey(username) || factors.HasPush(username));
            if (byFactor && !(factors.HasSecurityKey(username)
                    ? factors.CheckAssertion(username, Text(body, "radiusState", false), Text(body, "otp", false))
                    : factors.WaitForPush(username)))
            {
                throw new ApiException(401, "The push was denied or the security key's answer is not valid.");
            }

            UserConfig user;
            var cookie = Jwt.Encode(RandomNumberGenerator.GetBytes(24));
            lock (_lock)
            {
                string secret = null;
                if (!_onboardingUsers.TryGetValue(deviceId, out username) || !byFactor && !_onboardingSeeds.TryGetValue(deviceId, out secret))
                {
                    throw new ApiException(400, "No OTP seed was handed out for this device.");
                }

                if (!byFactor && !Totp.Check(secret, Text(body, "otp", true)))
                {
                    throw new ApiException(401, "Wrong OTP code.");
                }

                _onboardingUsers.Remove(deviceId);
                _onboardingSeeds.Remove(deviceId);
                if (!byFactor)
                {
                    _otpSecrets[username] = secret;
                }
                _cookies[cookie] = username;
                user = FindUser(username);
            }

            return AuthenticationResponse(user, true, cookie, false);
        }

        private object AuthenticationResponse(UserConfig user, bool otpDone, string cookie, bool passwordUsed)
        {
            var warningDays = Config.Controller.PasswordWarningDays;
            return new
            {
                claimsToken = Renew(NewClaims(user, otpDone), null),
                onBoardingCookie = cookie,
                passwordWarning = passwordUsed && warningDays > 0
                    ? new { message = $"Your password expires in {warningDays} days.", expires = DateTime.UtcNow.AddDays(warningDays).ToString("o") }
                    : null,
                onDemandClaims = Config.DeviceClaims.OnDemand,
                deviceScriptChecksums = Config.DeviceClaims.Scripts.Select(Checksum),
                fipsEnabled = false,
                inactivityTimeoutMinutes = Config.Controller.InactivityTimeoutMinutes,
                dnsServers = new string[0],
                dnsSearchDomains = new string[0],
                blockLocalDnsRequests = false
            };
        }

        private JsonObject NewClaims(UserConfig user, bool otpDone)
        {
            return new JsonObject
            {
                ["sub"] = user.Username,
                ["givenName"] = user.FirstName,
                ["familyName"] = user.LastName,
                ["dn"] = "CN=" + user.Username,
                ["otp"] = otpDone
            };
        }

        /// <summary>
        /// Signs the claims again with a new id and expiry, changed by the given claims.
        /// </summary>
        private string Renew(JsonObject claims, Dictionary<string, JsonNode> changes)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            claims["jti"] = Guid.NewGuid().ToString();
            claims["iat"] = now;
            claims["exp"] = now + Config.Controller.ClaimsTokenLifetimeSeconds;
            foreach (var change in changes ?? new Dictionary<string, JsonNode>())
            {
                claims[change.Key] = change.Value;
            }

            return Jwt.Sign(claims, _standIn.CurrentCa.Key);
        }

        private object EnterPassword(HttpRequest request, JsonObject body)
        {
            var claims = Authenticate(request);
            var username = claims["sub"].GetValue<string>();
            var password = Text(body, "password", true);
            // A certificate provider's password is the certificate's signed data, as at its sign-in.
            var user = CheckProvider(body)?.Type == "certificate"
                ? CheckSignedData(JsonNode.Parse(password) as JsonObject) : CheckPassword(username, password);
            if (user == null || !Same(user.Username, username))
            {
                throw new ApiException(422, "Wrong password.");
            }

            var changes = new Dictionary<string, JsonNode> { ["password" + Text(body, "claimSuffix", false)] = true };
            return new { claimsToken = Renew(claims, changes) };
        }

        private object GiveOtp(HttpRequest request, JsonObject body)
        {
            var claims = Authenticate(request);
            CheckProvider(body);
            var username = claims["sub"].GetValue<string>();
            var factors = _standIn.SecondFactors;
            if (Flag(body, "push"))
            {
                if (!factors.HasPush(username) || !factors.WaitForPush(username))
                {
                    throw new ApiException(401, "The push was denied or not answered in time.");
                }
            }
            else if (Flag(body, "fido2"))
            {
                if (!factors.CheckAssertion(username, Text(body, "state", false), Text(body, "otp", false)))
                {
                    throw new ApiException(401, "The security key's answer to the challenge is not valid.");
                }
            }
            else
            {
                CheckTotp(username, Text(body, "otp", true));
            }

            var changes = new Dictionary<string, JsonNode> { ["otp"] = true };
            var suffix = Text(body, "claimSuffix", false);
            if (suffix != null)
            {
                changes["otp" + suffix] = true;
            }

            return new { claimsToken = Renew(claims, changes) };
        }

        private void CheckTotp(string username, string otp)
        {
            lock (_lock)
            {
                _otpSecrets.TryGetValue(username, out var secret);
                _pendingSeeds.TryGetValue(username, out var seed);
                if (secret == null && seed == null)
                {
                    throw new ApiException(400, "The user has no OTP authenticator.");
                }

                if (!Totp.Check(secret, otp))
                {
                    if (!Totp.Check(seed, otp))
                    {
                        throw new ApiException(401, "Wrong OTP code.");
                    }

                    _otpSecrets[username] = seed;
                    _pendingSeeds.Remove(username);
                }
            }
        }

        private object OtpSeed(HttpRequest request, JsonObject body)
        {
            var claims = Authenticate(request);
            CheckProvider(body);
            var username = claims["sub"].GetValue<string>();
            var enrolled = Enrolled(username);
            if (enrolled != null)
            {
                return new { secret = (string)null, barcode = (string)null, otpAuthUrl = enrolled };
            }

            // Without a password the claims token names the user.
            var password = Text(body, "password", false);
            var user = password == null ? FindUser(username) : CheckPassword(username, password);
            if (user == null)
            {
                throw new ApiException(401, "Wrong password.");
            }

            var secret = Totp.NewSecret();
            lock (_lock)
            {
                _pendingSeeds[user.Username] = secret;
            }

            return Seed(user.Username, secret);
        }

        /// <summary>
        /// For a user who has a second factor: otpauth://&lt;kind&gt;/… naming it, with a new
        /// one-time challenge for a security key; null for a user who must enrol.
        /// </summary>
        private string Enrolled(string username)
        {
            var label = "Stand-in%20Controller:" + Uri.EscapeDataString(username);
            var factors = _standIn.SecondFactors;
            if (factors.HasSecurityKey(username))
            {
                var (challenge, credential) = factors.NewChallenge(username);
                return $"otpauth://fido2/{label}?challenge={challenge}&credential={Uri.EscapeDataString(credential)}" +
                       $"&rp={SecondFactors.RelyingParty}";
            }

            if (factors.HasPush(username))
            {
                return $"otpauth://push/{label}";
            }

            lock (_lock)
            {
                return _otpSecrets.ContainsKey(username) ? $"otpauth://totp/{label}" : null;
            }
        }

        private static object Seed(string username, string secret)
        {
            var url = $"otpauth://totp/Stand-in%20Controller:{Uri.EscapeDataString(username)}?secret={secret}" +
                      "&issuer=Stand-in%20Controller&algorithm=SHA1&digits=6&period=30";
            // The stand-in draws no QR image: the barcode is the text it would carry.
            return new { secret, barcode = url, otpAuthUrl = url };
        }

        private object Authorize(HttpRequest request, JsonObject body)
        {
            var user = FindUser(Authenticate(request)["sub"].GetValue<string>());
            var untrusted = Text(body, "untrustedClaimsToken", false);
            if (untrusted != null && !IsUntrustedClaimsToken(untrusted))
            {
                throw new ApiException(400, "The untrusted claims token is malformed.");
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var sites = Config.Sites.Where(site => user.Sites.Contains(site.Name)).ToList();
            var tokens = sites.Select(site => Jwt.Sign(new JsonObject
            {
                ["jti"] = Guid.NewGuid().ToString(),
                ["iat"] = now,
                ["exp"] = now + Config.Controller.EntitlementTokenLifetimeSeconds,
                ["sub"] = user.Username,
                ["site"] = JsonSerializer.SerializeToNode(SiteClaim(site), JsonOptions)
            }, _standIn.CurrentCa.Key)).ToList();

            return new
            {
                entitlementTokens = tokens,
                entitlements = sites.ToDictionary(site => site.Name, site => site.Entitlements),
                messageOfTheDay = Config.Controller.MessageOfTheDay,
                clientUpdateUrl = Config.Controller.ClientUpdateUrl,
                ringfenceRules = new object[0]
            };
        }

        private static object SiteClaim(SiteConfig site)
        {
            var loopback = IPAddress.Loopback.ToString();
            return new
            {
                name = site.Name,
                apiVersion = 1,
                gateways = site.Gateways.Select(g => new { name = g.Name, controlChannelUrl = $"https://{loopback}:{g.Port}/" }),
                tunnel = new
                {
                    name = site.Name,
                    ip4 = site.Ip4,
                    ip6 = (string)null,
                    routes = site.Routes,
                    excludedRoutes = new string[0],
                    entitlementBasedRouting = site.EntitlementBasedRouting,
                    gateways = site.Gateways.Select(g => new
                    {
                        id = g.Name, hostname = "localhost", ip = loopback, port = g.Port, protocol = "tcp", weight = 1
                    })
                }
            };
        }

        private static bool IsUntrustedClaimsToken(string token)
        {
            var parts = token.Split('.');
            try
            {
                return parts.Length == 3 && parts[2] == "" && Jwt.Parse(parts[0])?["alg"]?.GetValue<string>() == "none" &&
                       Jwt.Parse(parts[1])?["claims"] is JsonObject;
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is InvalidOperationException)
            {
                return false;
            }
        }

        private object SignCertificate(HttpRequest request, JsonObject body)
        {
            var claims = Authenticate(request);
            using var key = RSA.Create();
            try
            {
                key.ImportFromPem(Text(body, "publicKey", true));
            }
            catch (Exception e) when (e is ArgumentException || e is CryptographicException)
            {
                throw new ApiException(400, "publicKey is not a PEM RSA public key.");
            }

            if (key.KeySize < 2048)
            {
                throw new ApiException(400, "The public key must have at least 2048 bits.");
            }

            var certificate = _standIn.CurrentCa.IssueClientCertificatePem(claims["sub"].GetValue<string>(), key,
                Config.Controller.VpnCertificateLifetimeDays);
            return new { certificate };
        }

        private object DeviceScripts(HttpRequest request, JsonObject body)
        {
            Authenticate(request);
            var wanted = (body["checksums"] as JsonArray)?.Select(node => node?.ToString()).ToList()
                         ?? throw new ApiException(400, "checksums is required.");
            return Config.DeviceClaims.Scripts.Where(script => wanted.Contains(Checksum(script)))
                .Select(script => new { checksum = Checksum(script), name = script.Name, content = script.Content });
        }

        private static string Checksum(DeviceScriptConfig script)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(script.Content ?? ""))).ToLowerInvariant();
        }

        /// <summary>
        /// The claims of the request's Bearer claims token, signed by this controller and not expired.
        /// </summary>
        private JsonObject Authenticate(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            var claims = header.StartsWith("Bearer ", StringComparison.Ordinal) ? Jwt.Verify(header.Substring(7).Trim(), TrustedKeys()) : null;
            // Entitlement tokens (with "site") and SAML responses (with "aud") are signed by the same key.
            if (claims == null || claims["site"] != null || claims["aud"] != null || FindUser(claims["sub"]?.GetValue<string>()) == null ||
                _standIn.SecondFactors.IsRemoved(claims["sub"].GetValue<string>()))
            {
                throw new ApiException(401, "A valid claims token is required.");
            }

            return claims;
        }

        private IEnumerable<RSA> TrustedKeys()
        {
            return _standIn.TrustedCas.Select(ca => ca.Key);
        }

        private IdentityProviderConfig CheckProvider(JsonObject body)
        {
            var id = Text(body, "providerId", false);
            var provider = Guid.TryParse(id, out var guid) ? Config.IdentityProviders.FirstOrDefault(p => p.Id == guid) : null;
            if (id != null && provider == null)
            {
                throw new ApiException(400, "Unknown identity provider '" + id + "'.");
            }

            return provider;
        }

        private UserConfig CheckPassword(string username, string password)
        {
            var user = FindUser(username);
            return user != null && user.Password == password ? user : null;
        }

        internal UserConfig FindUser(string username)
        {
            return Config.Users.FirstOrDefault(user => Same(user.Username, username));
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Flag(JsonObject body, string name)
        {
            return body[name] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
        }

        private static string Text(JsonObject body, string name, bool required)
        {
            string value = null;
            try
            {
                value = body?[name]?.GetValue<string>();
            }
            catch (InvalidOperationException)
            {
            }

            if (required && string.IsNullOrEmpty(value))
            {
                throw new ApiException(400, name + " is required and must be a string.");
            }

            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
