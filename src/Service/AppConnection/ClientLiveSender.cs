/*
 * Sends commands to the service over an IRpcCommunication, one method per command, and the request
 * names match LiveRpc's public methods. Replies are requested as object and ignored, except in
 * GetAppStatus, which returns the deserialized LiveAppStatusContract. The sender holds only the
 * channel, so calls need no set order beyond what the service expects.
 */
using System;
using Shared.Client.Service.AppConnection.Contracts.Incoming;
using System.Runtime.Serialization;
using Shared.Communication.Rpc.Interfaces;

namespace Shared.Client.Service.AppConnection
{
    /// <summary>
    /// Its members serialize as username, password and providerName, the same names as
    /// LiveRpc.login's parameters.
    /// </summary>
    [DataContract]
    internal class CredentialContract
    {
        [DataMember(Name = "username")] public string Username { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
        [DataMember(Name = "providerName")] public string ProviderName { get; set; }
    }

    public class ClientLiveSender
    {
        private readonly IRpcCommunication _rpc;

        public ClientLiveSender(IRpcCommunication rpc)
        {
            _rpc = rpc;
        }

        /// <summary>
        /// Packs the id and the result data into one ActionResultLiveContract and sends that object
        /// as the request payload.
        /// </summary>
        public void SetTaskResult(string id, object data)
        {
            var actionResult = new ActionResultLiveContract
            {
                Id = id,
                Result = data
            };

            _rpc.RequestWithObject<object>("setTaskResult", actionResult);
        }

        public void SetControllerUrl(string controllerUrl)
        {
            _rpc.RequestWithObject<object>("setControllerUrl", controllerUrl);
        }

        public void Login(string username, string password, string providerName)
        {
            CredentialContract credentials = new CredentialContract
            {
                Username = username,
                Password = password,
                ProviderName = providerName
            };
            _rpc.RequestWithObject<object>("login", credentials);
        }

        public void Ready()
        {
            _rpc.Request<object>("ready");
        }

        public void Logout()
        {
            _rpc.RequestWithObject<object>("logout");
        }

        public Contracts.LiveAppStatusContract GetAppStatus()
        {
            return _rpc.RequestWithObject<Contracts.LiveAppStatusContract>("getAppStatus");
        }

        /// <summary>
        /// Returns true once the request call returns, whatever the service replied.
        /// </summary>
        public Boolean Exit()
        {
            _rpc.RequestWithObject<object>("exit");

            return true;
        }
    }
}
