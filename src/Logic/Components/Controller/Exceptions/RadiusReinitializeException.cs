using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The RADIUS challenge must start over. RadiusError is the controller's message, or null.
    /// </summary>
    public class RadiusReinitializeException : Exception
    {
        public string RadiusError { get; }

        public RadiusReinitializeException(HttpException inner, string radiusError)
            : base("RADIUS challenge must be reinitialized.", inner)
        {
            RadiusError = radiusError;
        }
    }
}
