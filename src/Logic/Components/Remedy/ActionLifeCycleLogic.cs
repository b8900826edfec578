using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Remedy
{
    /// <summary>
    /// Turns remedies into actions in the action center. Consume, UI events and background tasks
    /// only enqueue work, and Process runs it. As a result _actions, a plain Dictionary, is only
    /// touched on the thread that calls Process.
    /// </summary>
    public class ActionLifeCycleLogic : IRemedyConsumer
    {
        private readonly IActionCenterProvider _actionCenter;
        private readonly ControllerApi _controllerApi;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly LoginData _loginData;
        private readonly ISecurityKey _securityKey;
        private readonly ConcurrentQueue<System.Action> _work = new ConcurrentQueue<System.Action>();
        /// <summary>
        /// Keyed by the remedy's action identifier, so at most one action is tracked per id.
        /// </summary>
        private readonly Dictionary<string, IAction> _actions = new Dictionary<string, IAction>();
        /// <summary>
        /// Incremented with Interlocked, so ids stay unique ("consumable-1", "consumable-2", …)
        /// even when Consume runs on several threads.
        /// </summary>
        private int _consumableCount;

        public ActionLifeCycleLogic(IActionCenterProvider actionCenter, ControllerApi controllerApi,
            ITokenProvider tokenProvider, IUntrustedClaimsHandler untrustedClaimsHandler, LoginData loginData,
            ISecurityKey securityKey)
        {
            _actionCenter = actionCenter;
            _controllerApi = controllerApi;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _loginData = loginData;
            _securityKey = securityKey;
        }

        public void Consume(List<IConsumable> consumables)
        {
            // A null list is treated as empty.
            foreach (var consumable in consumables ?? new List<IConsumable>())
            {
                var id = "consumable-" + System.Threading.Interlocked.Increment(ref _consumableCount);
                // Consumable types without a case are skipped.
                switch (consumable)
                {
                    case MotdConsumable motd:
                        _work.Enqueue(() => Acknowledged(id, new MessageOfTheDayAction(motd.MessageOfTheDay)));
                        break;
                    case PasswordWarningConsumable warning:
                        var text = $"{warning.Message} (expires {warning.Expires:yyyy-MM-dd})";
                        _work.Enqueue(() => Acknowledged(id, new DisplayMessageAction(text)));
                        break;
                }
            }
        }

        public void Consume(RemedyDisplayMessage message)
        {
            _work.Enqueue(() => Acknowledged(message.ActionIdentifier, new DisplayMessageAction(message.Message)));
        }

        public void Consume(RemedyOtp otp)
        {
            _work.Enqueue(() => ShowOtp(otp));
        }

        public void Consume(RemedyReason reason)
        {
            _work.Enqueue(() => ShowReason(reason));
        }

        public void Consume(RemedyEnterPassword enterPassword)
        {
            _work.Enqueue(() => ShowEnterPassword(enterPassword));
        }

        public void Process(Time currentTime)
        {
            // Work enqueued while draining is also run before Process returns.
            while (_work.TryDequeue(out var work))
            {
                work();
            }
        }

        /// <summary>
        /// Returns false and changes nothing when the id is already tracked, so a repeated remedy
        /// does not add a second action. Cancel is enqueued so that removal, like every other
        /// change, runs inside Process.
        /// </summary>
        private bool Track<T>(string id, Ui.Action<T> action) where T : LiveActionContract
        {
            if (_actions.ContainsKey(id))
            {
                Log.Debug($"Remedy '{id}' is already shown.");
                return false;
            }

            _actions[id] = action;
            action.OnCancel += () => _work.Enqueue(() =>
            {
                (action as OtpAction)?.StopTask();
                Remove(id, action);
            });
            _actionCenter.RequestNewInput(action);
            return true;
        }

        private void Remove(string id, IAction action)
        {
            // The entry is dropped only if it still maps to this action, so a late removal for a
            // replaced action keeps the newer one. The request is taken off the action center
            // either way.
            if (_actions.TryGetValue(id, out var current) && current == action)
            {
                _actions.Remove(id);
            }

            _actionCenter.RemoveRequest(action);
        }

        /// <summary>
        /// For actions that only need acknowledging: any user input closes them.
        /// </summary>
        private void Acknowledged<T>(string id, Ui.Action<T> action) where T : LiveActionContract
        {
            action.OnUserInput += () => _work.Enqueue(() => Remove(id, action));
            Track(id, action);
        }

        /// <summary>
        /// Runs request off the Process thread while the action shows as processing. A null result,
        /// or one without an error, counts as success. The listed exceptions become an error shown
        /// on the action, and a RADIUS reinitialize is passed to restart.
        /// </summary>
        private void Validate<T>(string id, RemedyAction<T> action, Func<ErrorMessage> request,
            System.Action<RadiusReinitializeException> restart = null) where T : LiveRemedyActionContract
        {
            action.Processing = true;
            action.ErrorMessage = null;
            _actionCenter.RequestNewInput(action);
            Task.Run(() =>
            {
                ErrorMessage error = null;
                string extra = null;
                RadiusReinitializeException radius = null;
                try
                {
                    error = request();
                }
                catch (ErrorMessageException e)
                {
                    error = e.UiError.IfGlobalOtherwiseLocalError();
                    extra = e.UiError.ExtraMessage;
                }
                catch (RadiusReinitializeException e)
                {
                    radius = e;
                }
                catch (Exception e) when (e is IOException || e is HttpException || e is InvalidOperationException)
                {
                    error = new ErrorMessage(e.Message);
                }

                // The result goes back through the queue, so Completed runs inside Process.
                _work.Enqueue(() => Completed(id, action, error, extra, radius, restart));
            });
        }

        private void Completed<T>(string id, RemedyAction<T> action, ErrorMessage error, string extra,
            RadiusReinitializeException radius, System.Action<RadiusReinitializeException> restart)
            where T : LiveRemedyActionContract
        {
            action.Processing = false;
            // A result for an action that was canceled or replaced in the meantime is dropped.
            if (!_actions.TryGetValue(id, out var current) || current != action)
            {
                return;
            }

            // Without a restart callback, a RADIUS reinitialize is handled as a failure showing
            // the RADIUS error.
            if (radius != null && restart != null)
            {
                restart(radius);
                return;
            }

            if (radius == null && !ErrorMessage.HasError(error))
            {
                Log.Info($"Remedy '{id}' is satisfied.");
                Remove(id, action);
                return;
            }

            Log.Info($"Remedy '{id}' failed: {error}");
            action.ErrorMessage = error ?? new ErrorMessage(radius?.RadiusError);
            if (action is OtpAction otpAction)
            {
                otpAction.ExtraErrorMessage = extra;
            }
            _actionCenter.RequestNewInput(action);
        }

        private void ShowOtp(RemedyOtp otp)
        {
            var id = otp.ActionIdentifier;
            var action = new OtpAction(otp.Message, otp.RemedyProperties);
            action.OnUserInput += () => _work.Enqueue(() => AnswerOtp(id, action));
            // The seed is fetched only when the action is newly tracked, so a duplicate remedy
            // starts no second preparation.
            if (Track(id, action))
            {
                PrepareOtp(id, action, null);
            }
        }

        private void PrepareOtp(string id, OtpAction action, ErrorMessage error)
        {
            action.Processing = true;
            Task.Run(() =>
            {
                // Runs off the Process thread; its result is applied only in the queued work
                // below.
                _controllerApi.InitializeOtpSeed(_loginData?.IdentityProvider, action.RemedyProperties.ProviderId, out var seed);
                _work.Enqueue(() =>
                {
                    action.Processing = false;
                    if (!_actions.TryGetValue(id, out var current) || current != action)
                    {
                        return;
                    }

                    // A secret in the seed is shown as a separate acknowledge-only action under id
                    // + "#seed", so it does not collide with the OTP action.
                    if (!string.IsNullOrEmpty(seed?.Secret))
                    {
                        Acknowledged(id + "#seed", new OtpSeedInformationAction(
                            I18NHelper.Localize("Otp.AddSecret"), seed.Secret, seed.Barcode, seed.OtpAuthUrl));
                    }

                    var method = OtpMethod.FromSeed(seed);
                    action.Push = method.Kind == OtpMethod.OtpKind.Push;
                    action.FIDO2 = method.Kind == OtpMethod.OtpKind.Fido2;
                    action.RadiusState = method.Kind == OtpMethod.OtpKind.Radius ? method.State : null;
                    // Tasks are rebuilt on every prepare, so a restart gets fresh ones. Since all
                    // flags come from one Kind, at most one task is set.
                    action.PushTask = action.Push ? new PushOtpTask(_controllerApi, _loginData?.IdentityProvider, action.RemedyProperties) : null;
                    action.FIDO2Task = action.FIDO2
                        ? new FIDO2OtpTask(_controllerApi, _loginData?.IdentityProvider, action.RemedyProperties, _securityKey, method)
                        : null;
                    action.ErrorMessage = error;
                    _actionCenter.RequestNewInput(action);
                    // Push and FIDO2 need no typed code, so validation starts at once; other kinds
                    // wait for user input.
                    if (action.Push || action.FIDO2)
                    {
                        AnswerOtp(id, action);
                    }
                });
            });
        }

        private void AnswerOtp(string id, OtpAction action)
        {
            // A restart fetches a new seed and shows why the challenge started over.
            System.Action<RadiusReinitializeException> restart = e =>
            {
                Log.Info($"OTP challenge of '{id}' starts over.");
                PrepareOtp(id, action, new ErrorMessage(e.RadiusError ?? ControllerOtp.GetOtpErrorMessage(action.Push, action.FIDO2, true)));
            };

            if (action.PushTask != null)
            {
                var push = action.PushTask;
                Validate(id, action, () => { push.Run(); return null; }, restart);
            }
            else if (action.FIDO2Task != null)
            {
                var fido2 = action.FIDO2Task;
                Validate(id, action, () => { fido2.Run(); return null; }, restart);
            }
            else
            {
                // action.Otp is read here, when the user submits, not when the request later runs.
                var info = new OtpRequestInformation(action.RemedyProperties, action.Otp, action.RadiusState, false, false, false);
                Validate(id, action, () =>
                {
                    var canceled = false;
                    _controllerApi.ValidateOtp(_loginData?.IdentityProvider, info, ref canceled);
                    return null;
                }, restart);
            }
        }

        private void ShowReason(RemedyReason reason)
        {
            var id = reason.ActionIdentifier;
            var action = new ReasonAction(reason.RemedyProperties?.ClaimSuffix, reason.Message);
            action.OnUserInput += () => _work.Enqueue(() =>
            {
                var claims = _untrustedClaimsHandler.UntrustedClaimsToken;
                // A missing reason or a missing untrusted claims token keeps the action open with
                // a prompt to enter a reason.
                if (action.Reason == null || claims == null)
                {
                    action.ErrorMessage = new ErrorMessage(I18NHelper.Localize("Remedy.EnterReason"));
                    _actionCenter.RequestNewInput(action);
                    return;
                }

                // The claim key falls back to "reason" when no suffix is given.
                claims.Claims[string.IsNullOrEmpty(action.ClaimsSuffix) ? "reason" : action.ClaimsSuffix] = action.Reason;
                var claimsToken = _tokenProvider.ClaimsToken;
                if (claimsToken != null)
                {
                    _tokenProvider.ClaimsToken = claimsToken;
                }
                Remove(id, action);
            });
            Track(id, action);
        }

        private void ShowEnterPassword(RemedyEnterPassword enterPassword)
        {
            var id = enterPassword.ActionIdentifier;
            var properties = enterPassword.RemedyProperties;
            // The login handler may supply a specific action; otherwise a credentials action is
            // used. A returned type with no case below is never tracked.
            var action = _loginData?.Handler?.CreateEnterPasswordAction(enterPassword.Message, properties);

            switch (action ?? new EnterPasswordCredentialsAction(enterPassword.Message, properties))
            {
                case EnterPasswordCredentialsAction credentials:
                    credentials.OnUserInput += () => _work.Enqueue(() => Validate(id, credentials,
                        () => ValidatePassword(properties, credentials.Password)));
                    Track(id, credentials);
                    break;
                case EnterPasswordCertificateAction certificate:
                    certificate.OnUserInput += () => _work.Enqueue(() => Validate(id, certificate,
                        () => ValidatePassword(properties, JsonConvert.SerializeObject(certificate.CreateSignedDataFunction()))));
                    Track(id, certificate);
                    break;
                case EnterPasswordSamlAction saml:
                    saml.OnUserInput += () => _work.Enqueue(() => RenewSamlToken(id, saml));
                    Track(id, saml);
                    break;
            }
        }

        private ErrorMessage ValidatePassword(RemedyProperties properties, string password)
        {
            _controllerApi.ValidateEnterPassword(new EnterPasswordInfo(properties, password), out var error);
            return error;
        }

        private void RenewSamlToken(string id, EnterPasswordSamlAction action)
        {
            // Shown as processing while the token renews. The claims token update is validated
            // only after the renewal callback runs.
            action.Processing = true;
            _actionCenter.RequestNewInput(action);
            _loginData.Handler.RenewToken(0, () => _work.Enqueue(() => Validate(id, action, () =>
            {
                _controllerApi.UpdateClaimsToken(_loginData.DeviceInfo, _loginData.IdentityProvider);
                return null;
            })), false);
        }
    }
}
