using System;

namespace Shared.Communication.JsonRpc.Attributes
{
    /// <summary>
    /// Marks the service method that gets peer errors matching no pending request. The first marked
    /// method wins.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class JsonRpcErrorAttribute : Attribute
    {
    }
}
