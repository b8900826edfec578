using System;
using System.Globalization;

namespace Shared.Debug
{
    /// <summary>
    /// Writes timestamped lines to standard error. Messages below Level are dropped before any
    /// formatting.
    /// </summary>
    public static class Log
    {
        private static readonly object WriteLock = new object();
        /// <summary>
        /// Volatile, so a level set on one thread is seen by writers on other threads.
        /// </summary>
        private static volatile LogLevel _level = LogLevel.Info;

        public static LogLevel Level
        {
            get
            {
                return _level;
            }
            set
            {
                _level = value;
            }
        }

        public static void Trace(string message)
        {
            Write(LogLevel.Trace, message);
        }

        public static void Debug(string message)
        {
            Write(LogLevel.Debug, message);
        }

        public static void Info(string message)
        {
            Write(LogLevel.Info, message);
        }

        public static void Warn(string message)
        {
            Write(LogLevel.Warn, message);
        }

        public static void Error(string message)
        {
            Write(LogLevel.Error, message);
        }

        private static void Write(LogLevel level, string message)
        {
            // Relies on LogLevel declaration order, from Trace lowest to Error highest.
            if (level < _level)
            {
                return;
            }

            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                       + " " + level.ToString().ToUpperInvariant() + " " + message;
            // The lock keeps lines from concurrent threads whole on the stream.
            lock (WriteLock)
            {
                Console.Error.WriteLine(line);
            }
        }
    }
}
