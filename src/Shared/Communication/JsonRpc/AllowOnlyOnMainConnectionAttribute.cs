using System;

namespace Shared.Communication.JsonRpc
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class AllowOnlyOnMainConnectionAttribute : Attribute
    {
        /// <summary>
        /// Checked by SimpleSyncConnection. Passing false has the same effect as having no
        /// attribute.
        /// </summary>
        public AllowOnlyOnMainConnectionAttribute(bool onlyMain)
        {
            OnlyMain = onlyMain;
        }

        public bool OnlyMain { get; }
    }
}
