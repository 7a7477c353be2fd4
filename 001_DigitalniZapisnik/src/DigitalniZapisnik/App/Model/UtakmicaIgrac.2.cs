using System;

namespace DigitalniZapisnik.App.Model
{
    public class UtakmicaIgrac
    {
        public int Id { get; set; } // umesto Game_Player_ID
        public int UtakmicaKlubId { get; set; } // umesto Game_Club_ID

        public int Broj { get; set; } // umesto Number
        public string Ime { get; set; } = ""; // umesto Name
        public string Prezime { get; set; } = ""; // umesto Surname
        public DateTime? DatumRodjenja { get; set; } // umesto Date_Of_Birth
        public bool Kapiten { get; set; } // umesto Captain
        public bool Golman { get; set; } // umesto Goalkeeper
        public Utakmica? Utakmica { get; set; }
    }
}
