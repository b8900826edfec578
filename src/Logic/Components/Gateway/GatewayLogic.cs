/*
 * Drives the connection and token exchange with one gateway as a polled state machine. Process is
 * called repeatedly with the current time. When the reconnect timeout allows, it makes sure a
 * connected control channel client exists and then sends a login or an update-tokens request,
 * chosen by _tokenAction. Requests do not block: their handlers are kept in fields and polled on
 * later passes until a result is collected. Token events from the token provider and the
 * untrusted-claims consumer schedule an update, while exceptions from a pass turn into token
 * validity changes, a longer backoff or a forced re-login.
 */
using System;
using System.IO;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic, IDisposable
    {
        /// <summary>
        /// Amount added to the reconnect timeout buffer when the gateway reports an incompatible
        /// API version. It is cast to TimePassed the same way AddTimeoutBuffer casts its argument.
        /// </summary>
        private const int TimeoutOnApiIncompatible = 30;

        private IControlChannelClient _controlChannelClient;
        /// <summary>
        /// While non-null, a request has been sent but its result not yet collected, so later
        /// passes poll the same request instead of sending a new one.
        /// </summary>
        private IControlChannelRequestHandler<bool> _loginRequestHandler;
        private IControlChannelRequestHandler<bool> _updateTokensRequestHandler;
        /// <summary>
        /// True after the gateway rejected the claims token and a fresh one was requested; while it
        /// is true no login is attempted, and only a claims token event clears it.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;
        /// <summary>
        /// Set by every token event and cleared just before a login or update is sent; if it is
        /// true when a request completes, a token came in mid-request and another update is needed.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;

        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;

        /// <summary>
        /// Next request ProcessApis should send: Login takes precedence over Update, and Nothing
        /// means the gateway holds the current tokens.
        /// </summary>
        private enum TokenActions
        {
            Nothing,
            Login,
            Update,
        }

        private TokenActions _tokenAction = TokenActions.Login;
        /// <summary>
        /// Gates Process. Its behaviour starts Inactive and is set Inactive again after each pass
        /// that does not fail. Each pass re-arms it with Normal, so after a failed pass the next
        /// attempt waits for it to expire.
        /// </summary>
        private readonly Timeout _controlChannelReconnectTimeout;
        private readonly string _siteName;
        private readonly string _gatewayDebugString;

        public LogicStatus Status { get; private set; }
        public string GatewayName { get; }

        public GatewayLogic(string siteName,
                            string gatewayName,
                            IControlChannelFactory controlChannelFactory,
                            ITokenProvider tokenProvider,
                            IUntrustedClaimsTokenConsumer untrustedTokenConsumer,
                            Timeout increasingTimeout)
        {
            _siteName = siteName;
            GatewayName = gatewayName;
            _tokenProvider = tokenProvider;
            // Host of the control channel URL, used only in log messages; null if the factory has
            // no URL.
            _gatewayDebugString = controlChannelFactory.ControlChannelUrl?.Host;

            _controlChannelFactory = controlChannelFactory;
            _controlChannelReconnectTimeout = increasingTimeout;
            _controlChannelReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;

            // These subscriptions are removed in CleanUp; until Dispose runs, the providers keep a
            // reference to this object and keep calling its handlers.
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
            _untrustedTokenConsumer = untrustedTokenConsumer;
            _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated += HandleUntrustedClaimsTokenUpdated;
        }

        public void AddTimeoutBuffer(int timeout)
        {
            _controlChannelReconnectTimeout.AddTimeoutBuffer((TimePassed)timeout);
        }

        public void ChangeTimeoutBehavior(Timeout.Behavior behavior)
        {
            _controlChannelReconnectTimeout.TimeoutBehavior = behavior;
        }

        /// <summary>
        /// Only marks a login as due; no new client is made here. The login is sent on the next
        /// pass that has a connected channel and no pending claims token update.
        /// </summary>
        public void ForceReconnect()
        {
            _tokenAction = TokenActions.Login;
        }

        /// <summary>
        /// Common reaction to every token event. Clearing _updateTokensRequestHandler means the
        /// result of an in-flight update is never read, and the next pass builds a fresh update
        /// with the newest tokens. A pending Login is not turned into Update, because the login
        /// request already carries all three current tokens.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;

            _updateTokensRequestHandler = null;

            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        /// <summary>
        /// Null tokens are ignored. This is the only handler that clears _waitingClaimsTokenUpdate,
        /// which lets ProcessApis try a login again.
        /// </summary>
        private void HandleClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            if (claimsToken == null)
            {
                return;
            }

            Log.Info($"New claims token [{claimsToken.Info.TokenId}] supplied for gateway '{_gatewayDebugString}'. Will send it.");

            NewTokenArrived();

            _waitingClaimsTokenUpdate = false;
        }

        private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
        {
            // The event is ignored while entitlement validity is Expired or the data is null.
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired || authorizationData == null)
            {
                return;
            }

            Log.Info($"New entitlement token supplied for gateway '{_gatewayDebugString}'. Will send it.");

            NewTokenArrived();
        }

        private void HandleUntrustedClaimsTokenUpdated(UntrustedClaimsToken untrustedClaimsToken)
        {
            if (untrustedClaimsToken == null)
            {
                return;
            }

            Log.Info($"New device claims supplied for gateway '{_gatewayDebugString}'. Will send it.");

            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// The control channel factory is cleaned up before its client is disposed. _tokenAction is
        /// set to Nothing, so no further request is scheduled.
        /// </summary>
        private void CleanUp()
        {
            if (_controlChannelClient != null)
            {
                Log.Debug("Disposing control channel client");
                _controlChannelFactory.CleanUp();

                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }

            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
            _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated -= HandleUntrustedClaimsTokenUpdated;
            _waitingClaimsTokenUpdate = false;

            _tokenAction = TokenActions.Nothing;
        }

        /// <summary>
        /// Runs at most one pass each time the timeout expires. A Success result sets Status to
        /// Idle. Continue (request still pending) and Aborted return without changing Status. A
        /// Failed result or any caught exception falls through to Status = Working, with the
        /// timeout left in Normal behaviour.
        /// </summary>
        public void Process(Time currentTime)
        {
            if (!_controlChannelReconnectTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                _controlChannelReconnectTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);

                var processResult = ProcessInternal();
                if (processResult != ProcessResult.Failed)
                {
                    _controlChannelReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                    if (processResult == ProcessResult.Success)
                    {
                        Status = LogicStatus.Idle;
                    }

                    return;
                }
            }
            catch (ClaimsTokenNeedsRefreshException e)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' could not process the claims token. Will refresh the token. Reason: {e.Message}");
                // In case old claims is rejected for some strange reason they need to be renewed
                _tokenProvider.ClaimsTokenValidity = TokenValidity.NeedsRefresh;

                // Login again only after a new claims token arrives, because
                // _waitingClaimsTokenUpdate blocks login until the claims token event clears it.
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' rejected the claims token. Will get a new claims token from controller. Reason: {e.Message}");
                // With both tokens marked Expired, every later pass returns Failed at once until
                // the provider changes their validity.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;

                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' rejected the entitlement token. Will get new entitlement tokens from controller. Reason: {e.Message}");
                // Only the entitlement validity changes; _tokenAction is left as it was, so the
                // pending request kind resumes once validity is no longer Expired.
                _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version [{e.Message}] with gateway '{_gatewayDebugString}'.");
                // Increase timeout a lot more than default
                _controlChannelReconnectTimeout.AddTimeoutBuffer((TimePassed)TimeoutOnApiIncompatible);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' does not recognize us.");
                // Unlike the other exceptions, this leaves the timeout Inactive, as after a
                // successful pass. The existing client is kept, and a login with the current
                // claims token is scheduled.
                _controlChannelReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;

                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException e)
            {
                // Only logged, so the armed timeout delays the retry. An IOException from creating
                // the client is caught inside ProcessInternal instead and becomes Failed.
                Log.Warn($"Connection/request to gateway '{_gatewayDebugString}' failed. {e.Message}");
            }
            catch (Exception e) when (e is UntrustedClaimsTokenInvalidException || e is OperationFailedException)
            {
                Log.Error($"Connection to gateway '{_gatewayDebugString}' failed due to '{e.Message}'");
            }

            Status = LogicStatus.Working;
        }

        /// <summary>
        /// Returns Failed without any network call while either token is Expired. A client
        /// reporting Disconnected is disposed and replaced. A new client always starts with a login
        /// and drops the handlers of the old one.
        /// </summary>
        private ProcessResult ProcessInternal()
        {
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired
                || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            if (_controlChannelClient != null && _controlChannelClient.Connection == Connection.Disconnected)
            {
                Log.Warn($"Gateway connection to '{_gatewayDebugString}' is lost. Will reconnect.");
                // Same order as CleanUp: the factory first, then the client.
                _controlChannelFactory.CleanUp();

                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }

            if (_controlChannelClient == null)
            {
                Log.Info($"Creating a new gateway connection to '{_gatewayDebugString}'.");

                try
                {
                    _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
                }
                catch (IOException e)
                {
                    Log.Error($"Connection problem with gateway '{_gatewayDebugString}'. Reason: {e.Message}");
                    return ProcessResult.Failed;
                }

                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                _tokenAction = TokenActions.Login;
            }

            return ProcessApis(_controlChannelClient);
        }

        private bool ControlChannelConnected()
        {
            return _controlChannelClient != null && _controlChannelClient.Connection == Connection.Connected;
        }

        /// <summary>
        /// Login and update can run in the same pass. Example: a login succeeds, but an entitlement
        /// event fired while it was pending, so _hasIncomingTokenDuringRequest is true,
        /// _tokenAction becomes Update, and an update request is sent before returning. A login
        /// still pending (Continue) or rejected (Failed) returns straight away.
        /// </summary>
        private ProcessResult ProcessApis(IControlChannelClient controlChannelClient)
        {
            if (ControlChannelConnected() && _tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                var processResult = HandleLoginRequest(controlChannelClient);
                if (processResult != ProcessResult.Aborted)
                {
                    if (processResult == ProcessResult.Failed)
                    {
                        Log.Info($"Gateway '{_gatewayDebugString}' has rejected the login request.");
                    }

                    if (processResult != ProcessResult.Success)
                    {
                        return processResult;
                    }

                    Log.Info($"Successfully logged into gateway '{_gatewayDebugString}'.");
                }

                // Update tokens if they already came from controller while logging in
                if (!_hasIncomingTokenDuringRequest)
                {
                    // If the login was Aborted for lack of a claims token and nothing new arrived,
                    // Aborted is returned with _tokenAction at Nothing. Token events then lead
                    // only to updates until something sets Login again.
                    _tokenAction = TokenActions.Nothing;
                    return processResult;
                }

                _tokenAction = TokenActions.Update;
            }

            if (ControlChannelConnected() && _tokenAction == TokenActions.Update)
            {
                var processResult = HandleUpdateTokensRequest(controlChannelClient);
                if (processResult != ProcessResult.Aborted)
                {
                    if (processResult == ProcessResult.Failed)
                    {
                        Log.Info($"Gateway '{_gatewayDebugString}' has rejected the update-tokens request.");
                    }

                    if (processResult != ProcessResult.Success)
                    {
                        return processResult;
                    }

                    Log.Info($"Successfully updated tokens on gateway '{_gatewayDebugString}'.");
                    // A token that arrived meanwhile keeps _tokenAction at Update and returns
                    // Continue, so the next pass sends another update.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        return ProcessResult.Continue;
                    }
                }

                // Reached after a successful update with no newer token, or when the update was
                // Aborted because all three tokens were null.
                _tokenAction = TokenActions.Nothing;
            }

            return ProcessResult.Success;
        }

        /// <summary>
        /// Creates a login request only when none is pending and returns Continue while it is
        /// outstanding. The handler is cleared before its result is read, so the next login sends a
        /// fresh request.
        /// </summary>
        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            if (_loginRequestHandler == null &&
               !CreateLoginRequest(controlChannelClient, out _loginRequestHandler))
            {
                // Not possible to do login request because we don't have a claims token
                return ProcessResult.Aborted;
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var handler = _loginRequestHandler;
            _loginRequestHandler = null;
            return handler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        /// <summary>
        /// Only the claims token is required; the untrusted claims and entitlement tokens are
        /// passed even if null. Resetting _hasIncomingTokenDuringRequest just before sending makes
        /// only tokens arriving after this point count as mid-request.
        /// </summary>
        private bool CreateLoginRequest(IControlChannelClient controlChannelClient,
                                        out IControlChannelRequestHandler<bool> requestHandler)
        {
            requestHandler = null;

            var claimsToken = _tokenProvider.ClaimsToken;
            var untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteName);
            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return false;
            }

            Log.Info($"Logging in to gateway '{_gatewayDebugString}'.");
            _hasIncomingTokenDuringRequest = false;
            requestHandler = controlChannelClient.BeginLogin(claimsToken, untrustedClaimsToken, entitlementToken);

            return true;
        }

        /// <summary>
        /// Same polling pattern as HandleLoginRequest, applied to the update-tokens request.
        /// </summary>
        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            if (_updateTokensRequestHandler == null &&
               !CreateTokenUpdateRequest(controlChannelClient, out _updateTokensRequestHandler))
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var handler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;
            return handler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        private bool CreateTokenUpdateRequest(IControlChannelClient controlChannelClient,
                                              out IControlChannelRequestHandler<bool> requestHandler)
        {
            requestHandler = null;

            var claimsToken = _tokenProvider.ClaimsToken;
            var untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteName);
            // Aborts only when all three tokens are null; otherwise any missing ones are sent as
            // null.
            if (claimsToken == null && untrustedClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return false;
            }

            Log.Info($"Updating tokens at gateway '{_gatewayDebugString}'.");
            _hasIncomingTokenDuringRequest = false;
            requestHandler = controlChannelClient.BeginUpdateTokens(claimsToken, untrustedClaimsToken, entitlementToken);
            return true;
        }
    }
}
