namespace Shared.Client.Logic.Components.Ui
{
    public interface IRemedyAction : IAction
    {
        /// <summary>
        /// True only while the action center notifies consumers about this action.
        /// </summary>
        bool Changed { get; set; }
    }
}
