/*
 * Keeps the latest LiveUiContract on the client side. It starts as an empty contract, and each
 * OnSave event from SimpleSyncRpc replaces it wholesale with the deserialized root, then passes it
 * to OnRootContractUpdated.
 */
using Newtonsoft.Json.Linq;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Communication.SimpleSync;
using Shared.Utility.Json;

namespace Shared.Client.Service.AppConnection
{
    public class ClientLiveRpc : SimpleSyncRpc
    {
        public LiveUiContract RootContract { get; private set; }
        /// <summary>
        /// Invoked directly on every save, so it must be assigned before the first save arrives.
        /// </summary>
        public OnRootContractUpdatedDelegate OnRootContractUpdated;

        public ClientLiveRpc()
        {
            RootContract = new LiveUiContract();
            OnSave += HandleOnSaveDelegate;
        }

        private void HandleOnSaveDelegate(JContainer root)
        {
            RootContract = Serializer.ToTypeFromObject<LiveUiContract>(root);
            OnRootContractUpdated(RootContract);
        }

        public delegate void OnRootContractUpdatedDelegate(LiveUiContract contract);
    }
}
