using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The controller rejected the API version in use; MaxVersion is the highest it accepts.
    /// </summary>
    public class ControllerApiVersionIncompatibleException : Exception
    {
        public int MaxVersion { get; }

        public ControllerApiVersionIncompatibleException(int maxVersion)
            : base($"Controller API version is incompatible. Highest supported version: {maxVersion}.")
        {
            MaxVersion = maxVersion;
        }
    }
}
