using System;

namespace Shared.Communication.JsonRpc.Attributes
{
    /// <summary>
    /// Marks the method that receives JSON-RPC error objects the peer sends.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class JsonRpcErrorAttribute : Attribute
    {
    }
}
