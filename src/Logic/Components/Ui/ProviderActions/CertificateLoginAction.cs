/*
 * Lets the user pick a login certificate by list position, or picks one by name from the service
 * configuration, then reports the names and current choice back as a contract. Both paths set
 * SelectedCertificate before submitting, and CreateLoginContract turns that certificate back into
 * a position by matching Id.
 */
using System.Collections.Generic;
using System.Linq;

using Shared.Debug;
using Shared.Client.App.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {

  public class CertificateLoginAction : AuthenticationLoginAction<LiveCertificateContract> {
    
    public List<SecureCertificate> Certificates { get; set; }

    public SecureCertificate SelectedCertificate { get; set; }

    public void Submit (int selectedCertificateIndex, bool gotoControllerUrl = false, bool gotoProvider = false) {
      SelectedCertificate = FindCertificateUsingIndex(selectedCertificateIndex);
      SubmitWithLinks(gotoControllerUrl, gotoProvider);
    }

    /// <summary>
    /// A null list or an index at or past the end gives null; with three certificates, index 3
    /// yields null.
    /// </summary>
    SecureCertificate FindCertificateUsingIndex (int index) {
      if (Certificates != null && Certificates.Count > index) {
        return Certificates[index];
      }
      return null;
    }

    protected override void SubmitResponse (LiveCertificateContract contract) {
      Log.Trace ("[FeedTask: certificateLoginAction]");
      Submit(contract.SelectedCertificateIndex, contract.GotoControllerUrl, contract.GotoProvider);
    }

    public override void ServiceResponse (IConfiguratorManager configurationManager) {
      // A null list or no matching Name leaves SelectedCertificate null, and the base Submit then
      // runs without navigation flags.
      SelectedCertificate = Certificates?.Find(certificate => certificate.Name == configurationManager.ServiceAuthenticationCertificateName);
      Submit();
    }

    override protected LiveCertificateContract CreateLoginContract () {
      Log.Debug ("[Contract: certificateLoginAction]");

      var selectedCertificateIndex = FindIndex(Certificates, SelectedCertificate);
      var certificateNames = Certificates?.Select(certificate => certificate.Name);
      return new LiveCertificateContract {
        SelectedCertificateIndex = selectedCertificateIndex,
        Certificates = certificateNames?.ToArray() ?? new[] { "" },
      };
    }

    static int FindIndex (List<SecureCertificate> list, SecureCertificate item) {
      // A null list or no match gives 0, so with [A, B, C] selecting B gives 1 and an unknown
      // certificate falls back to the first position.
      var index = list?.FindIndex(certificate => certificate.Id == item?.Id) ?? 0;
      return index == -1 ? 0 : index;
    }
  }
}
