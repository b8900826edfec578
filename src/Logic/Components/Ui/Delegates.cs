namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Parameterless callbacks for user input and cancellation.
    /// </summary>
    public delegate void OnUserInputDelegate();

    public delegate void OnCancelDelegate();
}
