/*
 * Sends login and token-update requests to a gateway over an RPC connection. It also relays the
 * gateway's pushed remedy and token notifications, and the loss of the connection, as its own
 * events. A Begin method builds an AuthTokenContract, and RequestWithTask stamps the client
 * version on it and starts the RPC call. A continuation then hands the outcome to a
 * ControlChannelRequestHandler that the caller already holds, with RPC error codes turned into
 * typed exceptions by ConvertFromErrorCode. Connection starts as Connected and becomes
 * Disconnected when the RPC layer reports a disconnect or the client is disposed.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc;
using Shared.Communication.Rpc.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClient : IControlChannelClient, IControlChannelEvents, IControlChannelRemedyEvents, IDisposable
    {
        private readonly IRpcCommunication _rpc;
        private readonly int _clientVersion;

        /// <summary>
        /// Each remedy service event is forwarded one-to-one to this class's event of the same
        /// name, so subscribers here see notifications without touching the RPC service. Connection
        /// is set to Connected without any check of the RPC link.
        /// </summary>
        public ControlChannelClient(
            IRpcCommunication rpc,
            IControlChannelRemedyEvents controlChannelRemedyClientRpcService,
            int clientVersion)
        {
            Connection = Connection.Connected;
            _clientVersion = clientVersion;
            _rpc = rpc;

            _rpc.OnDisconnected += HandleDisconnect;
            controlChannelRemedyClientRpcService.OnDisplayMessage += NotifyOnDisplayMessage;
            controlChannelRemedyClientRpcService.OnReason += NotifyOnReason;
            controlChannelRemedyClientRpcService.OnEnterPassword += NotifyOnEnterPassword;
            controlChannelRemedyClientRpcService.OnOtpAuth += NotifyOnOtpAuth;
            controlChannelRemedyClientRpcService.OnTokenRenewal += NotifyOnTokenRenewal;
            controlChannelRemedyClientRpcService.OnTokenRevocation += NotifyOnRevocation;
            controlChannelRemedyClientRpcService.OnSessionRemoved += NotifyOnSessionRemoved;
        }

        public Connection Connection { get; private set; }

        public event DisplayMessageDelegate OnDisplayMessage;
        public event OtpAuthenticationDelegate OnOtpAuth;
        public event RenewPasswordDelegate OnEnterPassword;
        public event ReasonDelegate OnReason;
        public event TokenRenewalDelegate OnTokenRenewal;
        public event TokenRevocationDelegate OnTokenRevocation;
        public event SessionRemovedDelegate OnSessionRemoved;
        public event ControlChannelClosedDelegate OnControlChannelClosed;

        /// <summary>
        /// Unsubscribing before disposing the RPC object keeps any disconnect raised during its
        /// disposal from reaching HandleDisconnect. The explicit call that follows then sets
        /// Disconnected and raises OnControlChannelClosed with DisconnectReason.General.
        /// </summary>
        public void Dispose()
        {
            _rpc.OnDisconnected -= HandleDisconnect;
            _rpc.Dispose();
            HandleDisconnect();
        }

        /// <summary>
        /// Returns at once with a handler that receives the outcome later. All three tokens are
        /// dereferenced here, so none may be null, unlike in BeginUpdateTokens.
        /// </summary>
        public IControlChannelRequestHandler<bool> BeginLogin(ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug($"[Login: begin with '{claimsToken.Info.TokenId}']");
            var handler = new ControlChannelRequestHandler<bool>();

            var contract = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };

            var task = RequestWithTask<bool>("login", contract);

            // ContinueWith without options runs after success, fault or cancellation alike, so the
            // handler is given a result in each case. The lambda passes the outer task rather than
            // resultTask, which is the same object.
            task.ContinueWith(resultTask =>
                ContinueTaskResult(task, handler.CreateRequest())
            );

            return handler;
        }

        public IControlChannelRequestHandler<bool> BeginUpdateTokens(ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug("[UpdateTokens]");
            var handler = new ControlChannelRequestHandler<bool>();

            // Any token may be null and is then sent as null, so a caller can update only some of
            // the tokens.
            var contract = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };

            var task = RequestWithTask<bool>("update-tokens", contract);

            task.ContinueWith(resultTask =>
                ContinueTaskResult(task, handler.CreateRequest())
            );

            return handler;
        }

        /// <summary>
        /// Maps a finished task to a result. A fault yields default(T) with the inner exception
        /// converted, and success yields the task's value. A cancellation yields default(T) with no
        /// exception, so a cancelled login reads as false rather than as an error.
        /// </summary>
        private static void ContinueTaskResult<T>(Task<T> task, Action<AsyncRequestResult<T>> callback)
        {
            if (task.IsFaulted)
                callback.Invoke(new AsyncRequestResult<T>(default(T), ConvertFromErrorCode(task.Exception?.InnerException)));
            else if (task.IsCanceled)
                callback.Invoke(new AsyncRequestResult<T>(default(T), null));
            else
                callback.Invoke(new AsyncRequestResult<T>(task.Result, null));
        }

        /// <summary>
        /// Every request is stamped with the client version here. Only an RpcException thrown while
        /// the call is being started is converted and rethrown to the Begin caller; failures that
        /// later fault the task are converted in ContinueTaskResult.
        /// </summary>
        private Task<T> RequestWithTask<T>(string method, AuthTokenContract contract)
        {
            contract.Version = _clientVersion;

            try
            {
                return _rpc.RequestWithObjectTask<T>(method, contract);
            }
            catch (RpcException e)
            {
                throw ConvertFromErrorCode(e);
            }
        }

        /// <summary>
        /// Non-RPC exceptions pass through unchanged. For an RpcException the numeric code is cast
        /// to ControlChannelErrorCodes: for example, code 5 becomes ClaimsTokenExpired and yields a
        /// NewClaimsTokenRequiredException whose message is "ClaimsTokenExpired". Code 2
        /// (InvalidMessage) and any number outside the enum fall to the default
        /// OperationFailedException.
        /// </summary>
        private static Exception ConvertFromErrorCode(Exception e)
        {
            if (!(e is RpcException exception))
                return e;

            var controlChannelErrorCode = (ControlChannelErrorCodes)exception.RpcError.Code;
            switch (controlChannelErrorCode)
            {
                case ControlChannelErrorCodes.NoSession:
                    return new SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenNeedsRefreshException(controlChannelErrorCode.ToString(), e);
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(controlChannelErrorCode.ToString(), e);
                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(controlChannelErrorCode.ToString(), e);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn("Gateway did not accept the device claims.");
                    return new UntrustedClaimsTokenInvalidException(controlChannelErrorCode.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException($"Internal Server Error on gateway. {e.Message}.", e);
                default:
                    return new OperationFailedException($"Something is not right. {e.Message}.", e);
            }
        }

        #region Delegates

        /// <summary>
        /// Runs as the handler for the RPC layer's disconnect event and as the last step of
        /// Dispose.
        /// </summary>
        private void HandleDisconnect()
        {
            Log.Debug("Control channel is disconnected.");
            Connection = Connection.Disconnected;
            NotifyOnControlChannelClosed(DisconnectReason.General);
        }

        private void NotifyOnDisplayMessage(RemedyDisplayMessage remedyDisplayMessage) =>
            OnDisplayMessage?.Invoke(remedyDisplayMessage);

        private void NotifyOnReason(RemedyReason remedyReason) =>
            OnReason?.Invoke(remedyReason);


        private void NotifyOnEnterPassword(RemedyEnterPassword enterPassword) =>
            OnEnterPassword?.Invoke(enterPassword);


        private void NotifyOnOtpAuth(RemedyOtp remedyOtp) =>
            OnOtpAuth?.Invoke(remedyOtp);

        private void NotifyOnTokenRenewal(TokenRenewal token) =>
            OnTokenRenewal?.Invoke(token);

        private void NotifyOnRevocation(TokenRevocation token) =>
            OnTokenRevocation?.Invoke(token);

        private void NotifyOnSessionRemoved(SessionRemoved session) =>
            OnSessionRemoved?.Invoke(session);


        private void NotifyOnControlChannelClosed(DisconnectReason reason) =>
            OnControlChannelClosed?.Invoke(reason);

        #endregion

        /// <summary>
        /// The numeric values must match the codes carried in RpcError.Code, since
        /// ConvertFromErrorCode casts the raw number directly to this enum.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            NoSession = 0,
            ServerError = 1,
            InvalidMessage = 2,
            ClaimsTokenInvalid = 3,
            EntitlementTokenInvalid = 4,
            ClaimsTokenExpired = 5,
            EntitlementTokenExpired = 6,
            EntitlementTokenRevoked = 7,
            ClaimsTokenRevoked = 8,
            UntrustedClaimsTokenInvalid = 9
        }
    }
}
