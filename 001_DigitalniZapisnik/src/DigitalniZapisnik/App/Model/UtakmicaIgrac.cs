/*
 * Entity for a player listed on a match, holding name, number, optional birth date, captain and
 * goalkeeper flags, and a navigation to the match.
 */
namespace DigitalniZapisnik.App.Model
{
    public class UtakmicaIgrac
    {
        public int Id { get; set; }
        public int UtakmicaKlubId { get; set; }
        public string Ime { get; set; } = "";
        public string Prezime { get; set; } = "";
        public int Broj { get; set; }
        public DateTime? DatumRodjenja { get; set; }
        public bool Kapiten { get; set; }
        public bool Golman { get; set; }

        // Navigaciono svojstvo
        public Utakmica? Utakmica { get; set; }
    }
}
