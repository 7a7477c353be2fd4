/*
 * Entity for a match official; both the club and match links are optional, and the function is
 * stored as an identifier plus text.
 */
namespace DigitalniZapisnik.App.Model
{
    public class UtakmicaSluzbenoLice
    {
        public int Id { get; set; }
        public int? UtakmicaKlubId { get; set; }
        public int? UtakmicaId { get; set; }
        public string Ime { get; set; } = "";
        public string Prezime { get; set; } = "";
        public string FunkcijaId { get; set; } = "";
        public string Funkcija { get; set; } = "";
        public Utakmica? Utakmica { get; set; } // Navigaciono svojstvo
    }
}
