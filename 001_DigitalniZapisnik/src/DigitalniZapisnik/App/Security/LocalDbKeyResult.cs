/*
 * Lists the states of the local database key (present, missing, not decryptable) and, separately,
 * the reasons it cannot be used.
 */
namespace DigitalniZapisnik.App.Security
{
    public enum LocalDbKljucStanje
    {
        Postoji,
        Nedostaje,
        NeMozeDaSeDesifruje
    }

    public enum LocalDbKljucRazlog
    {
        Nedostaje,
        NeMozeDaSeDesifruje
    }
}
