namespace DigitalniZapisnik.App.Model
{
    public class UtakmicaSluzbenoLice
    {
        public int Id { get; set; } // umesto Game_Official_ID

        // Club_ID i Club_Name nisu obavezni u ovom modelu, već VegaOfOfficer → samo strani ključ
        public int? UtakmicaKlubId { get; set; } // umesto Game_Club_ID
        public int? UtakmicaId { get; set; }     // umesto Game_ID
        public Utakmica? Utakmica { get; set; }

        public string Ime { get; set; } = ""; // umesto Name
        public string Prezime { get; set; } = ""; // umesto Surname
        public string FunkcijaId { get; set; } = ""; // umesto VegaOfOfficer_ID
        public string Funkcija { get; set; } = ""; // umesto VegaOfOfficer_Name
    }
}
