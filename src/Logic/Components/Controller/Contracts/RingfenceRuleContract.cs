using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Deserialized from the "ringfenceRules" array of the authorization response.
    /// </summary>
    [DataContract]
    public class RingfenceRuleContract
    {
    }
}
