/*
 * Outcome of an import, raised by ImportGame through ImportFinished; Message is shown to the user
 * when it is set.
 */
namespace DigitalniZapisnik.App.Views
{
    public sealed class ImportFinishedEventArgs : EventArgs
    {
        public ImportFinishedEventArgs(ImportResult result, string? message)
        {
            Result = result;
            Message = message;
        }

        public ImportResult Result { get; }
        public string? Message { get; }
    }
}
