/*
 * Plain carrier for a match player: club link, first and last name, cap number, and captain and
 * goalkeeper flags.
 */
namespace DigitalniZapisnik.App.DataModel
{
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
