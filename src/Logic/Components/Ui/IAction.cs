using System;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui
{
    public interface IAction
    {
        /// <summary>
        /// Type of the contract exchanged with the consumer for this action.
        /// </summary>
        Type ContractType { get; }

        event OnUserInputDelegate OnUserInput;

        ErrorMessage ErrorMessage { get; set; }

        LiveActionContract CreateContract(string id);

        void SubmitResponse(LiveActionContract response);

        void Cancel();

        void Finish();

        void WaitForUserInput();
    }
}
