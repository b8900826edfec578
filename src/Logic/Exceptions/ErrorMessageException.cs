/*
 * Exception that carries its message as a UiError. The message goes into the local slot when
 * isLocal is true and into the global slot otherwise, and the other slot is left null.
 */
using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    public class ErrorMessageException : Exception
    {
        public readonly UiError UiError;

        public ErrorMessageException(string message, bool isLocal = false) : base(message)
        {
            var errorMessage = new ErrorMessage(message);
            UiError = new UiError
            {
                GlobalError = isLocal ? null : errorMessage,
                LocalError = isLocal ? errorMessage : null
            };
        }

        /// <summary>
        /// The first constructor runs first, so UiError already exists when the extra text is set.
        /// </summary>
        public ErrorMessageException(string message, string extraMessage, bool isLocal = false) : this(message, isLocal)
        {
            UiError.ExtraMessage = extraMessage;
        }
    }
}
