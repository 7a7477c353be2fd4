namespace DigitalniZapisnik.App.DataModel
{
    public class UtakmicaSluzbenoLiceDto
    {
        public int Id { get; set; }
        public int? UtakmicaKlubId { get; set; }
        public string Ime { get; set; } = string.Empty;
        public string Prezime { get; set; } = string.Empty;
        public string Funkcija { get; set; } = string.Empty;
        public string FunkcijaId { get; set; } = string.Empty;
    }
}
