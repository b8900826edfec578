/*
 * Describes the "identityProvider" login step: the providers on offer, the default and selected
 * ones, and a validation error. The C# field ValidationErrorMessage travels as "validationError".
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    public class LiveIdentityProviderContract : LiveLoginContract
    {
        [DataMember(Name = "validationError")]
        public String ValidationErrorMessage;
        [DataMember(Name = "providers")]
        public String[] Providers;
        [DataMember(Name = "defaultProvider")]
        public String DefaultProvider;
        [DataMember(Name = "selectedProvider")]
        public String SelectedProvider;

        public override String Type => "identityProvider";
    }
}
