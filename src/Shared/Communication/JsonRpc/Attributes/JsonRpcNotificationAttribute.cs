using System;

namespace Shared.Communication.JsonRpc.Attributes
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class JsonRpcNotificationAttribute : Attribute
    {
        /// <summary>
        /// Maps an incoming method name to this method. This name takes precedence over the
        /// method's own name.
        /// </summary>
        public JsonRpcNotificationAttribute(string method)
        {
            Method = method;
        }

        public string Method { get; }
    }
}
