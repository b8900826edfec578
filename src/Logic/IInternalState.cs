using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    /// <summary>
    /// One state of the business logic loop.
    /// </summary>
    public interface IInternalState
    {
        ConnectionStatus ConnectionStatus { get; }

        void Process(Time currentTime);

        /// <summary>
        /// Returns false and changes nothing when the move to newState is not allowed.
        /// </summary>
        bool DoTransition(IInternalState newState);
    }
}
