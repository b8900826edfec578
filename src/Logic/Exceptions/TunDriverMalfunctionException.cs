/*
 * Exception type that carries only a message, with no inner exception.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class TunDriverMalfunctionException : Exception
    {
        public TunDriverMalfunctionException(string message) : base(message)
        {
        }
    }
}
