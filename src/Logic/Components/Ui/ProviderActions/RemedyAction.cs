/*
 * Base for remedy steps: it keeps the message and status flags, and builds each contract by
 * letting the subclass create it and then copying Changed and Processing onto it.
 * ShowSuccessfulCheck is not copied here, so each subclass passes it in itself.
 */
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  public abstract class RemedyAction<TContract> : Action<TContract>, IRemedyAction where TContract : LiveRemedyActionContract {

    abstract protected TContract CreateRemedyContract ();

    public string Message { get; set; }

    public bool Changed { get; set; }

    public bool Processing { get; set; }

    public bool ShowSuccessfulCheck { get; set; }

    /// <summary>
    /// Leaves Message null for subclasses that have no message.
    /// </summary>
    protected RemedyAction () : this(null) { }

    protected RemedyAction (string message) {
      Message = message;
    }

    internal override TContract CreateContract () {
      var contract = CreateRemedyContract();
      contract.Changed = Changed;
      contract.Processing = Processing;
      return contract;
    }
  }
}
