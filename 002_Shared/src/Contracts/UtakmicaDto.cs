/*
 * Match record with its clubs, players and officials, plus token, key id and signature fields;
 * CanonicalBuilder copies most of it into the canonical payload. String and collection properties
 * start non-null, as empty strings, new clubs and empty lists.
 */
using System;
using System.Collections.Generic;

namespace Shared.Contracts
{
    public class UtakmicaDto
    {
        public int Id { get; set; }
        public string MatchToken { get; set; } = string.Empty;
        public DateTime IssuedAtUtc { get; set; }
        /// <summary>
        /// Not copied by CanonicalBuilder, so the canonical payload and its JSON do not contain it.
        /// </summary>
        public string Signature { get; set; } = string.Empty;
        public string KeyId { get; set; } = string.Empty;
        public string Sezona { get; set; } = string.Empty;
        public string Kategorija { get; set; } = string.Empty;
        public string TipTakmicenja { get; set; } = string.Empty;
        public int Kolo { get; set; }
        public int RedniBroj { get; set; }
        public DateTime? Datum { get; set; }
        public string Mesto { get; set; } = string.Empty;
        /// <summary>
        /// Also left out of the canonical payload.
        /// </summary>
        public byte LockStatus { get; set; }
        public KlubDto DomacinKlub { get; set; } = new KlubDto();
        public KlubDto GostKlub { get; set; } = new KlubDto();
        /// <summary>
        /// CanonicalBuilder ignores this list, so player changes do not alter the canonical JSON.
        /// </summary>
        public List<UtakmicaIgracDto> Igraci { get; set; } = new List<UtakmicaIgracDto>();
        public List<UtakmicaSluzbenoLiceDto> SluzbenaLica { get; set; } = new List<UtakmicaSluzbenoLiceDto>();
    }
    public class KlubDto
    {
        public int Id { get; set; }
        public string Naziv { get; set; } = string.Empty;
    }

    public class UtakmicaSluzbenoLiceDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable; CanonicalBuilder sorts an official without a club after all officials with one
        /// under the same function id.
        /// </summary>
        public int? UtakmicaKlubId { get; set; }
        public string Ime { get; set; } = string.Empty;
        public string Prezime { get; set; } = string.Empty;
        public string Funkcija { get; set; } = string.Empty;
        public string FunkcijaId { get; set; } = string.Empty;

    }

    public class UtakmicaIgracDto
    {
        public int Id { get; set; }
        public int UtakmicaKlubId { get; set; }
        public string Ime { get; set; } = string.Empty;
        public string Prezime { get; set; } = string.Empty;
        public int Broj { get; set; }
        public bool Kapiten { get; set; }
        public bool Golman { get; set; }
    }

}
