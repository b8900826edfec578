using System;

namespace Shared.Client.Service
{
    /// <summary>
    /// The start of the service.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
