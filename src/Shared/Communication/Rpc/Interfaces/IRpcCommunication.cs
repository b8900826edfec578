using System;
using System.Threading.Tasks;

namespace Shared.Communication.Rpc.Interfaces
{
    /// <summary>
    /// Request and RequestWithObject block until the reply arrives. The Task variant returns before
    /// the reply arrives.
    /// </summary>
    public interface IRpcCommunication : IDisposable
    {
        event Action OnDisconnected;

        T Request<T>(string method);

        T RequestWithObject<T>(string method, object parameters = null);

        Task<T> RequestWithObjectTask<T>(string method, object parameters);
    }
}
