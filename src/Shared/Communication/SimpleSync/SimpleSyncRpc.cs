using System;
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Communication.SimpleSync
{
    public class SimpleSyncRpc : IJsonRpcService
    {
        public event Action<JContainer> OnSave;

        /// <summary>
        /// Called for incoming save notifications. Data is null when it is missing or is neither an
        /// object nor an array.
        /// </summary>
        internal void RaiseSave(JContainer data)
        {
            OnSave?.Invoke(data);
        }
    }
}
