using System;
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Communication.SimpleSync
{
    /// <summary>
    /// Base of the RPC services a SimpleSyncConnection serves.
    /// </summary>
    public class SimpleSyncRpc : IJsonRpcService
    {
        public SimpleSyncRpc()
        {
        }

        /// <summary>
        /// Raised with the root object each time the peer saves its state.
        /// </summary>
        public event Action<JContainer> OnSave;
    }
}
