using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc.Attributes;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.Rpc;
using Shared.Communication.Rpc.Interfaces;
using Shared.Debug;

namespace Shared.Communication.JsonRpc
{
    /// <summary>
    /// JSON-RPC 2.0 over a text channel. Both sides may send requests, and incoming calls are
    /// dispatched to the service by reflection.
    /// </summary>
    public class JsonRpcConnection : IRpcCommunication
    {
        /// <summary>
        /// Reserved JSON-RPC error codes: method not found and generic server error.
        /// </summary>
        private const long MethodNotFound = -32601;
        private const long ServerError = -32000;

        private readonly IJsonRpcService _service;
        private readonly ITextMessageCommunication _communication;
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JToken>> _pending =
            new ConcurrentDictionary<long, TaskCompletionSource<JToken>>();
        private long _lastId;
        /// <summary>
        /// 0 while connected and 1 once Disconnected has run. It is set only through
        /// Interlocked.Exchange.
        /// </summary>
        private int _disconnected;

        public event Action OnDisconnected;

        public JsonRpcConnection(IJsonRpcService service, ITextMessageCommunication communication)
        {
            _service = service;
            _communication = communication;
        }

        protected IJsonRpcService Service => _service;

        /// <summary>
        /// Blocks the calling thread until the channel returns null or throws. It then fails every
        /// pending request.
        /// </summary>
        public void Start()
        {
            while (true)
            {
                string text;
                try
                {
                    // Replies are read on this same thread, so a service method must not block on
                    // a Request to the peer.
                    text = _communication.ReceiveAsync().GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Log.Debug("Receive failed: " + e.Message);
                    text = null;
                }

                if (text == null)
                {
                    break;
                }

                HandleMessage(text);
            }

            Disconnected();
        }

        public T Request<T>(string method)
        {
            return RequestWithObject<T>(method);
        }

        public T RequestWithObject<T>(string method, object parameters = null)
        {
            return RequestWithObjectTask<T>(method, parameters).GetAwaiter().GetResult();
        }

        public Task<T> RequestWithObjectTask<T>(string method, object parameters)
        {
            // Ids start at 1 and never repeat within one connection.
            var id = Interlocked.Increment(ref _lastId);
            // Continuations run asynchronously, so completing a request never runs the caller's
            // code on the receive loop.
            var completion = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The request is registered before the flag check. If Disconnected runs in between, it
            // either fails this entry or the check below sees the flag, so no request is left
            // waiting.
            _pending[id] = completion;
            if (_disconnected != 0)
            {
                _pending.TryRemove(id, out _);
                throw new IOException("The connection is closed.");
            }

            var message = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
            var jsonParameters = ToParameters(parameters);
            if (jsonParameters != null)
            {
                message["params"] = jsonParameters;
            }

            try
            {
                Send(message);
            }
            catch
            {
                // A failed send leaves no pending entry behind.
                _pending.TryRemove(id, out _);
                throw;
            }

            return ConvertResult<T>(completion.Task);
        }

        protected void Notify(string method, JToken parameters)
        {
            var message = new JObject { ["jsonrpc"] = "2.0", ["method"] = method };
            if (parameters != null)
            {
                message["params"] = parameters;
            }

            Send(message);
        }

        protected virtual bool TryHandleInternal(string method, JToken parameters)
        {
            return false;
        }

        protected virtual void CheckAllowed(MethodInfo method)
        {
        }

        private static async Task<T> ConvertResult<T>(Task<JToken> task)
        {
            var token = await task.ConfigureAwait(false);
            // A missing or JSON-null result becomes default(T).
            if (token == null || token.Type == JTokenType.Null)
            {
                return default(T);
            }

            return token.ToObject<T>();
        }

        private static JToken ToParameters(object parameters)
        {
            switch (parameters)
            {
                case null:
                    return null;
                case JToken token:
                    return token;
                // Strings are IEnumerable, so they are handled first. This sends "ab" as ["ab"]
                // rather than as a character array.
                case string _:
                    return new JArray(parameters);
                case IEnumerable _:
                    return JArray.FromObject(parameters);
            }

            // Scalars become a one-element positional array, so 5 is sent as [5]. Other objects
            // become named parameters.
            return parameters.GetType().IsPrimitive || parameters is decimal || parameters is Guid
                ? new JArray(parameters)
                : JObject.FromObject(parameters);
        }

        private void Send(JObject message)
        {
            if (_disconnected != 0)
            {
                throw new IOException("The connection is closed.");
            }

            _communication.SendAsync(message.ToString(Formatting.None)).GetAwaiter().GetResult();
        }

        private void HandleMessage(string text)
        {
            JObject message;
            try
            {
                message = JObject.Parse(text);
            }
            catch (JsonException e)
            {
                Log.Warn("Dropping a message that is not JSON: " + e.Message);
                return;
            }

            // Anything with a method member is an incoming call. Everything else is treated as a
            // response.
            if (message["method"] != null)
            {
                HandleRequest(message);
                return;
            }

            TaskCompletionSource<JToken> completion = null;
            var idToken = message["id"];
            // The entry is removed for errors as well, so each pending request completes at most
            // once.
            if (idToken != null && long.TryParse(idToken.ToString(), out var id))
            {
                _pending.TryRemove(id, out completion);
            }

            if (message["error"] is JObject error)
            {
                // A missing code reads as 0.
                var rpcError = new RpcError(error["code"]?.Value<long>() ?? 0, (string) error["message"]);
                if (completion != null)
                {
                    completion.TrySetException(new RpcException(rpcError));
                }
                else
                {
                    // Errors whose id matches no pending request go to the service's error
                    // handler.
                    HandleUnansweredError(rpcError);
                }

                return;
            }

            // Responses with an unknown or missing id are dropped.
            completion?.TrySetResult(message["result"]);
        }

        private void HandleRequest(JObject message)
        {
            var method = (string) message["method"];
            var id = message["id"];
            // A missing or null id marks a notification, which gets no reply.
            var isRequest = id != null && id.Type != JTokenType.Null;
            var parameters = message["params"];
            try
            {
                // Internal methods bypass reflection and CheckAllowed.
                if (TryHandleInternal(method, parameters))
                {
                    Reply(isRequest, id, null);
                    return;
                }

                var methodInfo = FindMethod(method);
                if (methodInfo == null)
                {
                    throw new RpcException(new RpcError(MethodNotFound, "Method not found: " + method));
                }

                CheckAllowed(methodInfo);
                var result = methodInfo.Invoke(_service, BindParameters(methodInfo, parameters));
                Reply(isRequest, id, result);
            }
            catch (Exception e)
            {
                // Reflection wraps the service's exception. The inner exception supplies the
                // message that is sent back.
                var cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Log.Debug($"Request '{method}' failed: {cause.Message}");
                if (isRequest && _disconnected == 0)
                {
                    // Only RpcException keeps its own code. Any other failure is reported as
                    // -32000 with its message.
                    var code = cause is RpcException rpcException ? rpcException.RpcError.Code : ServerError;
                    SendQuietly(new JObject
                    {
                        ["jsonrpc"] = "2.0", ["id"] = id,
                        ["error"] = new JObject { ["code"] = code, ["message"] = cause.Message }
                    });
                }
            }
        }

        private void Reply(bool isRequest, JToken id, object result)
        {
            if (!isRequest)
            {
                return;
            }

            // A void or null result is sent as JSON null, so the reply still has a result member.
            var token = result == null ? JValue.CreateNull() : JToken.FromObject(result);
            SendQuietly(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = token });
        }

        private void SendQuietly(JObject message)
        {
            try
            {
                Send(message);
            }
            catch (IOException e)
            {
                Log.Debug("Reply not sent: " + e.Message);
            }
        }

        private MethodInfo FindMethod(string name)
        {
            // Property accessors and object's own methods are excluded, so the peer cannot call
            // them by name.
            var methods = _service.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => !m.IsSpecialName && m.DeclaringType != typeof(object)).ToList();
            // A match on the attribute name wins over a plain name match. With overloads, the
            // first one found is used.
            return methods.FirstOrDefault(m => m.GetCustomAttribute<JsonRpcNotificationAttribute>()?.Method == name)
                   ?? methods.FirstOrDefault(m => m.Name == name);
        }

        private static object[] BindParameters(MethodInfo method, JToken parameters)
        {
            var parameterInfos = method.GetParameters();
            var arguments = new object[parameterInfos.Length];
            for (var i = 0; i < parameterInfos.Length; i++)
            {
                JToken token = null;
                if (parameters is JObject named)
                {
                    // Named parameters match by C# parameter name.
                    token = named[parameterInfos[i].Name];
                }
                else if (parameters is JArray positional && i < positional.Count)
                {
                    token = positional[i];
                }

                // Missing arguments get the declared default or the type's default. Extra array
                // items are ignored.
                arguments[i] = token == null
                    ? DefaultValue(parameterInfos[i])
                    : ConvertToken(token, parameterInfos[i].ParameterType);
            }

            return arguments;
        }

        private static object DefaultValue(ParameterInfo parameter)
        {
            if (parameter.HasDefaultValue)
            {
                return parameter.DefaultValue;
            }

            // Value types get their zero value, such as 0 for int, so Invoke never receives null
            // for them.
            return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
        }

        private static object ConvertToken(JToken token, Type type)
        {
            if (typeof(JToken).IsAssignableFrom(type))
            {
                // A JToken parameter of a different kind, such as a JObject given an array,
                // receives null.
                return type.IsInstanceOfType(token) ? token : null;
            }

            if (type == typeof(object))
            {
                // An object parameter gets the raw CLR value for a scalar, and the JToken itself
                // otherwise.
                return token is JValue value ? value.Value : token;
            }

            return token.ToObject(type);
        }

        private void HandleUnansweredError(RpcError error)
        {
            var handler = _service.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.GetCustomAttribute<JsonRpcErrorAttribute>() != null);
            if (handler == null)
            {
                Log.Error($"Error '{error.Code}' from peer: {error.Message}");
                return;
            }

            // Passed positionally as (code, message).
            var parameters = new JArray(error.Code, error.Message);
            handler.Invoke(_service, BindParameters(handler, parameters));
        }

        private void Disconnected()
        {
            // Runs only once, for whichever of Start or Dispose gets here first.
            if (Interlocked.Exchange(ref _disconnected, 1) != 0)
            {
                return;
            }

            // Enumerating a ConcurrentDictionary while removing entries does not throw.
            foreach (var id in _pending.Keys)
            {
                if (_pending.TryRemove(id, out var completion))
                {
                    completion.TrySetException(new IOException("The connection was closed."));
                }
            }

            OnDisconnected?.Invoke();
        }

        public virtual void Dispose()
        {
            // With the WebSocket channel, disposing makes a blocked ReceiveAsync return null.
            // Start then ends, and its own call to Disconnected returns early.
            _communication.Dispose();
            Disconnected();
        }
    }
}
