/*
 * Carries app settings to the UI as autoStart and limitedUi. LiveLogic fills them from consumer
 * settings and its limited-RPC flag.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveAppSettingsContract
    {
        [DataMember(Name = "autoStart")]
        public Boolean AutoStart;

        [DataMember(Name = "limitedUi")]
        public Boolean LimitedUi;

        public override string ToString()
        {
            return $"AutoStart: {AutoStart}, LimitedUi: {LimitedUi}";
        }
    }
}
