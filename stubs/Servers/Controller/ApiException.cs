// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product. A refused call: status and the JSON error body.
using System;

namespace Stubs.Servers.Controller
{
    public class ApiException : Exception
    {
        public int Status { get; }
        public string Code { get; }
        public int? MaxVersion { get; }

        public ApiException(int status, string message, string code = null, int? maxVersion = null) : base(message)
        {
            Status = status;
            Code = code;
            MaxVersion = maxVersion;
        }
    }
}
