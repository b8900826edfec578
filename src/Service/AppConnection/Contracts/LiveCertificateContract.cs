/*
 * Describes the "certificate" login step: a list of certificate entries plus the index of the
 * chosen one.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    public class LiveCertificateContract : LiveLoginContract
    {
        [DataMember(Name = "certificates")]
        public String[] Certificates;
        [DataMember(Name = "selectedCertificateIndex")]
        public Int32 SelectedCertificateIndex;

        public override String Type => "certificate";
    }
}
