/*
 * A SimpleSyncConnection that keeps the main-connection flag it passes to its base. It exposes the
 * flag as IsMainConnection, which LiveApp's teardown reads to free the main slot.
 */
using Shared.Communication.SimpleSync;
using Shared.Base.Stream.Interfaces;

namespace Shared.Client.Service.AppConnection
{
    public class LiveAppConnection : SimpleSyncConnection
    {
        public LiveAppConnection(SimpleSyncRpc rpc, ITextMessageCommunication communication, bool isMainConnection)
            : base(rpc, communication, isMainConnection)
        {
            IsMainConnection = isMainConnection;
        }

        public bool IsMainConnection { get; private set; }
    }
}
