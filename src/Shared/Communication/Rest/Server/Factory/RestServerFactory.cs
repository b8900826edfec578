using System;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server.Factory
{
    public static class RestServerFactory
    {
        /// <summary>
        /// Creates a server on 127.0.0.1:port that hands form-encoded POST bodies to service.
        /// </summary>
        public static HttpServer CreateWwwFormRestServer(int port, object service)
        {
            throw new NotImplementedException();
        }
    }
}
