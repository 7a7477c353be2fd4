/*
 * Lists the states that synchronization with the remote service can report.
 */
namespace DigitalniZapisnik.App.Services
{
    public enum SyncState
    {
        UpToDate,
        Syncing,
        Offline,
        Error
    }
}
