using System;
using Shared.Debug;

namespace Shared.Utility.Thread
{
    public static class LongThread
    {
        /// <summary>
        /// Runs on a named background thread. An exception is logged instead of ending the process.
        /// </summary>
        public static void Run(Action action, string name)
        {
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Log.Error($"Unhandled exception in thread '{name}': {e}");
                }
            });
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
