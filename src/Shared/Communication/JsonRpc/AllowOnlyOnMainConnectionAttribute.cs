using System;

namespace Shared.Communication.JsonRpc
{
    /// <summary>
    /// Marks an RPC method that only the main connection may call.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class AllowOnlyOnMainConnectionAttribute : Attribute
    {
        public AllowOnlyOnMainConnectionAttribute(bool onlyMain)
        {
            OnlyMain = onlyMain;
        }

        public bool OnlyMain { get; }
    }
}
