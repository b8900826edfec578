/*
 * Shows a one-time approval prompt through the action center unless the settings already record
 * approval. When the user submits, the handler saves the approval and removes every pending action
 * whose contract has the approval action's type, which also finishes the action.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserApproval
{
    public class UserApprovalLogic : IUserApprovalLogic
    {
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ISettingsManager _settingsManager;
        private UserApprovalAction _action;

        public UserApprovalLogic(IActionCenterProvider actionCenterProvider, ISettingsManager settingsManager)
        {
            _actionCenterProvider = actionCenterProvider;
            _settingsManager = settingsManager;
        }

        public void ShowUserApprovalIfNeeded()
        {
            if (_settingsManager.HasUserApproval)
            {
                return;
            }

            Log.Info("Asking for user approval");
            _action = new UserApprovalAction();
            _action.OnUserInput += () => { 
                Log.Info("Saving user approval");
                _settingsManager.HasUserApproval = true;
                // Removing by contract type also clears any approval action queued by an earlier
                // call to this method.
                _actionCenterProvider.RemoveRequestWithType(_action.CreateContract().Type);
            };
            // The action is queued only after the handler is attached, so a submit cannot arrive
            // unhandled.
            _actionCenterProvider.RequestNewInput(_action);
        }
    }
}
