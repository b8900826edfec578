using System;
using Shared.Base.Types;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Watches for inactivity while logged in and raises OnTrigger when the user should be signed out.
    /// </summary>
    public interface IClientIdleLogic
    {
        event Action OnTrigger;

        void Process(Time currentTime);
    }
}
