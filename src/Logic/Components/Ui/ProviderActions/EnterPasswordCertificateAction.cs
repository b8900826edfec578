/*
 * Asks for a certificate password as a remedy step, holding the remedy properties and a function
 * that produces signed data for whoever handles the step. Only the message and the success-check
 * flag go out in the contract, and the reply's contents are not read before submitting.
 */
using System;

using Shared.Debug;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
  
  public class EnterPasswordCertificateAction : RemedyAction<LiveEnterPasswordCertificateActionContract> {
    
    public RemedyProperties RemedyProperties { get; }

    /// <summary>
    /// Stored as given and not called within this class.
    /// </summary>
    public Func<SignedData> CreateSignedDataFunction { get; }

    public EnterPasswordCertificateAction (string message, RemedyProperties remedyProperties, Func<SignedData> createSignedDataFunction) : base(message)  {
      RemedyProperties = remedyProperties;
      CreateSignedDataFunction = createSignedDataFunction;
    }

    protected override void SubmitResponse (LiveEnterPasswordCertificateActionContract contract) {
      Log.Trace ("[FeedTask: EnterPasswordCertificateAction]");
      Submit();
    }

    override protected LiveEnterPasswordCertificateActionContract CreateRemedyContract () {
      Log.Debug ("[Contract: EnterPasswordCertificateAction]");
      return new LiveEnterPasswordCertificateActionContract(Message, ShowSuccessfulCheck);
    }
  }
}
