using System;

namespace Shared.Http.Server
{
    public class HttpServer : IDisposable
    {
        public void Start()
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
