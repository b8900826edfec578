using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    public interface IInternalState
    {
        ConnectionStatus ConnectionStatus { get; }

        /// <summary>
        /// The caller supplies the current time; nothing here reads a clock.
        /// </summary>
        void Process(Time currentTime);

        bool DoTransition(IInternalState newState);
    }
}
