using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// Thrown for the "apiVersionIncompatible" error code. MaxVersion is 1 when the controller
    /// omits it.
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
