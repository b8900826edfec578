using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// Reaches the security key through its local authenticator endpoint on 127.0.0.1: one JSON
    /// line { "rp", "credentialId", "challenge" } out, one line { "assertion" } or { "error" } back.
    /// </summary>
    public class SecurityKeyClient : ISecurityKey
    {
        private readonly int _port;
        private readonly int _timeoutMilliseconds;

        public SecurityKeyClient(int port, int timeoutSeconds)
        {
            _port = port;
            // The timeout is at least one second: 0 or a negative value gives 1000 ms, and 30
            // gives 30000 ms.
            _timeoutMilliseconds = Math.Max(1, timeoutSeconds) * 1000;
        }

        public string Sign(string relyingParty, string credentialId, string challenge)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // These limits apply to each blocking write and read, not to Connect.
                    client.ReceiveTimeout = client.SendTimeout = _timeoutMilliseconds;
                    client.Connect(IPAddress.Loopback, _port);
                    using (var stream = client.GetStream())
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true })
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        var request = new JObject { ["rp"] = relyingParty, ["credentialId"] = credentialId, ["challenge"] = challenge };
                        writer.WriteLine(request.ToString(Formatting.None));
                        // If the connection closes without a line, the null is parsed as an empty
                        // object and ends in the refusal path with "no answer".
                        var answer = JObject.Parse(reader.ReadLine() ?? "{}");
                        var assertion = (string) answer["assertion"];
                        if (string.IsNullOrEmpty(assertion))
                        {
                            throw new IOException("The security key refused: " + ((string) answer["error"] ?? "no answer"));
                        }
                        return assertion;
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is JsonException)
            {
                throw new IOException("No security key answered: " + e.Message, e);
            }
        }
    }
}
