namespace DigitalniZapisnik.App.DataModel
{
    public class UtakmicaIgracDto
    {
        public int Id { get; set; }
        public int UtakmicaKlubId { get; set; }
        public int Broj { get; set; }
        public string Ime { get; set; } = string.Empty;
        public string Prezime { get; set; } = string.Empty;
        public bool Kapiten { get; set; }
        public bool Golman { get; set; }
    }
}
