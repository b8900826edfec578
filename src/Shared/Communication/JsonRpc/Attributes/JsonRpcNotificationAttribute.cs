using System;

namespace Shared.Communication.JsonRpc.Attributes
{
    /// <summary>
    /// Marks the method that handles the JSON-RPC notification with the given method name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class JsonRpcNotificationAttribute : Attribute
    {
        public JsonRpcNotificationAttribute(string method)
        {
            Method = method;
        }

        public string Method { get; }
    }
}
