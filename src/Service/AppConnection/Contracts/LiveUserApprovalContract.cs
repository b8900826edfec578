using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveUserApprovalContract : LiveActionContract
    {
        /// <summary>
        /// Declares no data members; the contract carries only its Type.
        /// </summary>
        public override string Type => "userApproval";
    }
}
