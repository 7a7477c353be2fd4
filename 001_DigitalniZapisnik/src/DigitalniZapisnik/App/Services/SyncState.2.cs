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
