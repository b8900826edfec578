using System.Reflection;

namespace Shared.Utility.Version
{
    public class ApplicationVersion
    {
        private static ApplicationVersion _current;

        public ApplicationVersion(string version)
        {
            Version = version;
        }

        public string Version { get; }

        /// <summary>
        /// Computed once and cached. Concurrent first calls may each build one, with equal values.
        /// </summary>
        public static ApplicationVersion Current()
        {
            if (_current == null)
            {
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                _current = new ApplicationVersion(assembly.GetName().Version?.ToString() ?? "0.0.0.0");
            }

            return _current;
        }
    }
}
