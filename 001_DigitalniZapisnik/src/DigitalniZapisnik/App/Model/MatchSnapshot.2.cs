using System;
using System.ComponentModel.DataAnnotations;

namespace DigitalniZapisnik.App.Model
{
    public class MatchSnapshot
    {
        public int Id { get; set; } = 1; // always row 1
        public int UtakmicaId { get; set; }
        public string MatchToken { get; set; } = string.Empty;
        public DateTime IssuedAtUtc { get; set; }

        public string Signature { get; set; } = string.Empty;
        public string KeyId { get; set; } = string.Empty;

        public string CanonicalJson { get; set; } = string.Empty;
        public string CanonicalSha256 { get; set; } = string.Empty;

        public DateTime SavedAtUtc { get; set; }
    }
}
