/*
 * Exception that carries a LocalDbKljucRazlog, so callers such as GetKeyState can branch on why
 * the key cannot be used. The message is picked from the reason: Nedostaje gets one text and every
 * other value gets the other.
 */
using System;

namespace App.Logging
{
    [System.Reflection.Obfuscation(Exclude=false,ApplyToMembers=true)]
    public sealed class LocalDbKeyException : Exception
    {
        private readonly DigitalniZapisnik.App.Security.LocalDbKljucRazlog reason;
        public DigitalniZapisnik.App.Security.LocalDbKljucRazlog Reason()
        {
            return this.reason;
        }
        public LocalDbKeyException(DigitalniZapisnik.App.Security.LocalDbKljucRazlog reason, Exception inner = null) : base(reason == DigitalniZapisnik.App.Security.LocalDbKljucRazlog.Nedostaje ? "Ključ lokalne baze ne postoji." : "Ključ lokalne baze ne može da se dešifruje.", inner)
        {
            this.reason = reason;
        }
    }
}
