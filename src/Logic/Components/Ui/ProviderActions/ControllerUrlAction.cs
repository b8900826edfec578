/*
 * Holds the controller URL the user typed or the service configured, normalizes it into a Uri, and
 * reports it back in a contract along with any controller error. Both input paths go through the
 * private Submit, which keeps the raw text for display and the normalized Uri for use, and drops
 * the CA fingerprint when the controller changes.
 */
using System;
using System.Collections.Generic;

using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Url;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
  public class ControllerUrlAction : LoginAction<LiveControllerUrlContract> {
    
    public string ControllerUrlDisplayString { get; set; }
    
    public ErrorMessage ControllerErrorMessage { get; set; }

    public bool ClearControllerUrl { get; set; }

    public bool HasSavedUrl { get; set; }

    public string CaFingerprint { get; set; }

    protected override void SubmitResponse (LiveControllerUrlContract contract) {
      Log.Trace ("[FeedTask: controllerUrlAction]");
      Log.Debug ($"controllerUrl '{contract.InputtedControllerUrl}'");
      var controllerUri = UrlFormatter.NormalizedControllerUrl(contract.InputtedControllerUrl); 
      Submit(controllerUri, contract.InputtedControllerUrl, contract.ClearControllerUrl);
    }

    public override List<ErrorMessage> GetErrorMessages () {
      return ErrorMessage.CreateErrorMessagesList(ErrorMessage, ControllerErrorMessage);
    }

    public override void ServiceResponse (IConfiguratorManager configurationManager) {
      var inputtedUrl = configurationManager.ServiceControllerUrl;
      var normalizedUri = UrlFormatter.NormalizedControllerUrl(inputtedUrl);
      Submit(normalizedUri, inputtedUrl, false);
    }

    void Submit (Uri newControllerUrl, string inputtedString, bool clearControllerUrl) {
      // Compares the user-facing forms of the old and new URL, so two inputs that normalize to the
      // same address keep the fingerprint; this must run before ControllerUrl is overwritten
      // below.
      if (UrlFormatter.UserifyControllerUrl(ControllerUrl) != UrlFormatter.UserifyControllerUrl(newControllerUrl)) {
        CaFingerprint = null;
      }

      ControllerUrlDisplayString = inputtedString;
      ControllerUrl = newControllerUrl;
      ClearControllerUrl = clearControllerUrl;
      Submit();
    }

    /// <summary>
    /// Setting InputtedControllerUrl from the display string means the base CreateContract keeps it
    /// and falls back to the Uri only when the string is null; error text goes out only when
    /// HasError reports one.
    /// </summary>
    override protected LiveControllerUrlContract CreateLoginContract () {
      Log.Debug ("[Contract: controllerUrlAction]");
      return new LiveControllerUrlContract {
        InputtedControllerUrl = ControllerUrlDisplayString,
        SavedUrl = HasSavedUrl,
        ControllerUrlErrorMessage = ErrorMessage.HasError(ControllerErrorMessage) ? ControllerErrorMessage.Message : null,
        ClearControllerUrl = ClearControllerUrl,
      };
    }
  }
}
