/*
 * Entity storing one signed match snapshot: the match id, token, signature, key identifier, the
 * canonical JSON with its hash, and issue and save times in UTC. Id defaults to 1, so every new
 * instance uses that same key unless it is set.
 */
using System;

namespace DigitalniZapisnik.App.Model
{
    public class MatchSnapshot
    {
        public int Id { get; set; } = 1;

        public int UtakmicaId { get; set; }

        public string MatchToken { get; set; } = string.Empty;

        public string Signature { get; set; } = string.Empty;

        public string KeyId { get; set; } = string.Empty;

        public string CanonicalJson { get; set; } = string.Empty;

        // SHA-256 hash od CanonicalJson
        public string CanonicalSha256 { get; set; } = string.Empty;

        // Vreme kada je snapshot izdat
        public DateTime IssuedAtUtc { get; set; }

        // Vreme kada je snapshot sačuvan
        public DateTime SavedAtUtc { get; set; }
    }
}
