// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product. The users' second factors besides TOTP: push
// approvals given from the console, and FIDO2 security keys registered at enrolment, whose
// signature over the controller's one-time challenge is checked. Also the users whose sessions
// were removed: their earlier tokens and new sign-ins are refused until restored.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stubs.Servers.Controller
{
    public class SecondFactors
    {
        private readonly object _lock = new object();
        private readonly HashSet<string> _pushUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool?> _pushAnswers = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (string CredentialId, string PublicKeyPem)> _keys =
            new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _challenges = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _removedSessions = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public const string RelyingParty = "controller.stand-in";

        /// <summary>
        /// How long a push request waits for an answer before it is refused.
        /// </summary>
        public int PushWaitSeconds { get; set; } = 8;

        public void EnablePush(string username)
        {
            lock (_lock) _pushUsers.Add(username);
        }

        public bool HasPush(string username)
        {
            lock (_lock) return _pushUsers.Contains(username);
        }

        /// <summary>
        /// Answers the user's waiting push request, or the next one.
        /// </summary>
        public void AnswerPush(string username, bool approved)
        {
            lock (_lock)
            {
                _pushAnswers[username] = approved;
                Monitor.PulseAll(_lock);
            }
        }

        public bool WaitForPush(string username)
        {
            var deadline = DateTime.UtcNow.AddSeconds(PushWaitSeconds);
            lock (_lock)
            {
                while (!(_pushAnswers.TryGetValue(username, out var answer) && answer != null))
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_lock, left))
                    {
                        return false;
                    }
                }

                var approved = _pushAnswers[username] == true;
                _pushAnswers.Remove(username);
                return approved;
            }
        }

        public void RegisterSecurityKey(string username, string credentialId, string publicKeyPem)
        {
            using (var key = ECDsa.Create())
            {
                key.ImportFromPem(publicKeyPem);
            }
            lock (_lock) _keys[username] = (credentialId, publicKeyPem);
        }

        public bool HasSecurityKey(string username)
        {
            lock (_lock) return _keys.ContainsKey(username);
        }

        /// <summary>
        /// A new one-time challenge for the user's key: (challenge, credential id).
        /// </summary>
        public (string Challenge, string CredentialId) NewChallenge(string username)
        {
            var challenge = Jwt.Encode(RandomNumberGenerator.GetBytes(32));
            lock (_lock)
            {
                _challenges[username] = challenge;
                return (challenge, _keys[username].CredentialId);
            }
        }

        /// <summary>
        /// The assertion is base64url of the key's ECDSA P-256 SHA-256 signature over
        /// "&lt;relying party&gt;.&lt;challenge&gt;"; the challenge is used up either way.
        /// </summary>
        public bool CheckAssertion(string username, string challenge, string assertion)
        {
            string publicKey;
            lock (_lock)
            {
                if (challenge == null || !_challenges.TryGetValue(username, out var expected) || expected != challenge ||
                    !_keys.TryGetValue(username, out var registered))
                {
                    return false;
                }

                _challenges.Remove(username);
                publicKey = registered.PublicKeyPem;
            }

            try
            {
                using (var key = ECDsa.Create())
                {
                    key.ImportFromPem(publicKey);
                    return key.VerifyData(Encoding.UTF8.GetBytes(RelyingParty + "." + challenge), Jwt.Decode(assertion ?? ""),
                        HashAlgorithmName.SHA256);
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Tokens the user got so far stop working and new sign-ins are refused, until restored.
        /// </summary>
        public void RemoveSessions(string username)
        {
            lock (_lock) _removedSessions[username] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public void RestoreUser(string username)
        {
            lock (_lock) _removedSessions.Remove(username);
        }

        public bool IsRemoved(string username)
        {
            lock (_lock) return _removedSessions.ContainsKey(username);
        }
    }
}
