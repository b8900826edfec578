/*
 * Holds a global error, a local error and extra text, and picks one of the two errors by
 * preference; each picker falls back to the other error even when that one is null or empty.
 */
namespace Shared.Client.Logic.Components.Ui.Types
{
    public class UiError
    {
        public ErrorMessage GlobalError { get; set; }
        public ErrorMessage LocalError { get; set; }
        public string ExtraMessage { get; set; }

        public ErrorMessage IfLocalOtherwiseGlobalError()
        {
            return ErrorMessage.HasError(LocalError) ? LocalError : GlobalError;
        }

        public ErrorMessage IfGlobalOtherwiseLocalError()
        {
            return ErrorMessage.HasError(GlobalError) ? GlobalError : LocalError;
        }
    }
}
