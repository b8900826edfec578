/*
 * Base for a UI action that waits on the user. It tracks a state and turns itself into a contract
 * that carries an id and error data. The State setter ignores repeated values. It raises
 * OnStateUpdated on every real change and also raises OnUserInput when the new state is
 * UserInputReceived. Submit, Finish, Cancel and WaitForUserInput are the only callers of that
 * setter. A response is cast to the subclass's contract type and passed to the abstract
 * SubmitResponse; a wrong type is logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui
{
    public abstract class Action<TContract> : IAction where TContract : LiveActionContract
    {
        private ActionState _state;
        public virtual Type ContractType => typeof(TContract);
        public event Action OnStateUpdated;
        public event OnUserInputDelegate OnUserInput;
        public event OnCancelDelegate OnCancel;
        internal abstract TContract CreateContract();
        protected abstract void SubmitResponse(TContract contract);

        public ActionState State
        {
            get => _state;
            private set
            {
                // Setting the current state again raises no events at all.
                if (_state == value)
                {
                    return;
                }

                _state = value;
                OnStateUpdated?.Invoke();

                if (_state == ActionState.UserInputReceived)
                {
                    OnUserInput?.Invoke();
                }
            }
        }

        public ErrorMessage ErrorMessage { get; set; }

        protected Action()
        {
            _state = ActionState.WaitingForUserInput;
        }

        public LiveActionContract CreateContract(string id)
        {
            var contract = CreateContract();
            // HasError treats null and empty text alike, so the contract always gets a non-null
            // string, "" when there is no error.
            var errorMessage = ErrorMessage.HasError(ErrorMessage) ? ErrorMessage.ToString() : "";
            Log.Trace($"[Contract: errormessage '{errorMessage}']");

            contract.ErrorMessage = errorMessage;
            contract.Id = id;
            // This checks every entry from GetErrorMessages, so a subclass that overrides it can
            // report an error even when ErrorMessage itself is empty.
            contract.HasError = HasError();

            return contract;
        }

        public bool HasError()
        {
            return GetErrorMessages().Any(ErrorMessage.HasError);
        }

        /// <summary>
        /// Subclasses override this to add errors of their own; the list may contain null, which
        /// HasError treats as no error.
        /// </summary>
        public virtual List<ErrorMessage> GetErrorMessages()
        {
            return new List<ErrorMessage> { ErrorMessage };
        }

        public void Finish()
        {
            State = ActionState.Done;
        }

        public void Submit()
        {
            State = ActionState.UserInputReceived;
        }

        public void Cancel()
        {
            State = ActionState.Cancelled;
            // OnCancel fires after the state events, and only if the state was set without
            // throwing.
            OnCancel?.Invoke();
        }

        public void WaitForUserInput()
        {
            State = ActionState.WaitingForUserInput;
        }

        public void SubmitResponse(LiveActionContract response)
        {
            try
            {
                SubmitResponse((TContract)response);
            }
            catch (InvalidCastException e)
            {
                Log.Error($"Not the expected contract type {typeof(TContract)}, was: {response.GetType()} - {e.Message}");
            }
        }

        /// <summary>
        /// Only the input and cancel handlers are dropped; OnStateUpdated subscribers stay
        /// attached.
        /// </summary>
        public void ResetEvents()
        {
            OnCancel = null;
            OnUserInput = null;
        }
    }
}
