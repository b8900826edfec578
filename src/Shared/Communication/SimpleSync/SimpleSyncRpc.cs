using System;
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Communication.SimpleSync
{
    /// <summary>
    /// Base of the services that a SimpleSyncConnection calls; OnSave receives the state object the
    /// peer saved.
    /// </summary>
    public class SimpleSyncRpc : IJsonRpcService
    {
        public event Action<JContainer> OnSave;

        internal void RaiseSave(JContainer data)
        {
            OnSave?.Invoke(data);
        }
    }
}
