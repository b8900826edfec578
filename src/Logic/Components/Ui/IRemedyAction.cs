namespace Shared.Client.Logic.Components.Ui
{
    public interface IRemedyAction : IAction
    {
        /// <summary>
        /// Settable by callers, so it is not derived from the action's own state.
        /// </summary>
        bool Changed { get; set; }
    }
}
