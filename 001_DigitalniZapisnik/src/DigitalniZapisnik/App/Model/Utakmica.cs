/*
 * Entity for one match: round and sequence numbers, both clubs by id and stored name, season,
 * category, place, competition type and optional date. It owns the player, official and event
 * lists, each starting empty so a new instance never holds null collections. Finish state, its
 * sync flag, end time, match code and export time are kept as separate fields.
 */
namespace DigitalniZapisnik.App.Model
{
    public class Utakmica
    {
        public int Id { get; set; }
        public int Kolo { get; set; }
        public int RedniBroj { get; set; }
        public int DomacinKlubId { get; set; }
        public int GostKlubId { get; set; }
        public string Sezona { get; set; } = string.Empty;
        public string Kategorija { get; set; } = string.Empty;
        public string DomacinKlubNaziv { get; set; } = "";
        public string GostKlubNaziv { get; set; } = "";
        public string Mesto { get; set; } = "";
        public string TipTakmicenja { get; set; } = string.Empty;
        public DateTime? Datum { get; set; }
        public List<UtakmicaIgrac> Igraci { get; set; } = new();
        public List<UtakmicaSluzbenoLice> SluzbenaLica { get; set; } = new();
        public List<Dogadjaj> Dogadjaji { get; set; } = new();
        public bool IsFinished { get; set; }
        public bool IsFinishedSynced { get; set; }
        public DateTime? KrajUtakmice { get; set; }
        public string? CodeUtakmice { get; set; }
        public DateTime? IzvezenoAt { get; set; }
    }
}
