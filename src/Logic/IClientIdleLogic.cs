using System;
using Shared.Base.Types;

namespace Shared.Client.Logic
{
    public interface IClientIdleLogic
    {
        event Action OnTrigger;

        /// <summary>
        /// The caller supplies the current time; nothing here reads a clock.
        /// </summary>
        void Process(Time currentTime);
    }
}
