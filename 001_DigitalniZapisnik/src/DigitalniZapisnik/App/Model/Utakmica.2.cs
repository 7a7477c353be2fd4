using System;
using System.Collections.Generic;

namespace DigitalniZapisnik.App.Model
{
    public class Utakmica
    {
        public int Id { get; set; }
        public string Sezona { get; set; } = string.Empty;   // umesto Season_ID
        public string Kategorija { get; set; } = string.Empty; // umesto CompetitionCategory_ID
        public string TipTakmicenja { get; set; } = string.Empty; // umesto Competition_ID

        public int Kolo { get; set; }                         // umesto Round_ID
        public int RedniBroj { get; set; }                    // umesto Order_No

        public int DomacinKlubId { get; set; }                // umesto Home_Club_ID
        public int GostKlubId { get; set; }                   // umesto Away_Club_ID

        public string DomacinKlubNaziv { get; set; } = "";   // The_Home_Team
        public string GostKlubNaziv { get; set; } = "";       // The_Away_Team

        public DateTime? Datum { get; set; }                  // umesto Game_Date
        public string Mesto { get; set; } = "";               // umesto Place

        public bool IsFinished { get; set; } = false;         // umesto Game_Status ("Zavrsena")
        public bool IsFinishedSynced { get; set; } = true;

        public List<UtakmicaIgrac> Igraci { get; set; } = new();
        public List<UtakmicaSluzbenoLice> SluzbenaLica { get; set; } = new();
        public List<Dogadjaj> Dogadjaji { get; set; } = new();
    }
}
