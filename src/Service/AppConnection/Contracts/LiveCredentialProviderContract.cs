/*
 * Describes the "credentials" login step. It carries username and password fields, an error text,
 * and flags for remember-me and for whether credential storage is available, all under camel-case
 * JSON names.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    public class LiveCredentialProviderContract : LiveLoginContract
    {
        [DataMember(Name = "credentialsErrorMessage")]
        public String CredentialsErrorMessage;
        [DataMember(Name = "username")]
        public String Username;
        [DataMember(Name = "password")]
        public String Password;
        [DataMember(Name = "rememberMe")]
        public Boolean RememberMe;
        [DataMember(Name = "credentialStorageAvailable")]
        public Boolean CredentialStorageAvailable;

        public override String Type => "credentials";
    }
}
