using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// Keeps the HTTP error as the inner exception and the RADIUS error text separately.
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
