/*
 * Wraps one error text, where null or empty text means no error. HasError is the shared test used
 * by actions and UiError, and the list helpers keep only entries that carry text.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class ErrorMessage
    {
        public ErrorMessage(string message = "")
        {
            Message = message;
        }

        public string Message { get; }

        public static bool HasError(ErrorMessage errorMessage)
        {
            return !string.IsNullOrEmpty(errorMessage?.Message);
        }

        public static List<ErrorMessage> CreateErrorMessagesList(ErrorMessage errorMessage1,
            ErrorMessage errorMessage2)
        {
            return CreateErrorMessagesList(new List<ErrorMessage> { errorMessage1, errorMessage2 });
        }

        public static List<ErrorMessage> CreateErrorMessagesList(List<ErrorMessage> errors)
        {
            // A null list gives null, not an empty list; null entries and empty messages are
            // filtered out.
            return errors?.Where(HasError).ToList();
        }

        public override string ToString()
        {
            // Never returns null, so callers can embed the result directly.
            return string.IsNullOrEmpty(Message) ? "" : Message;
        }
    }
}
