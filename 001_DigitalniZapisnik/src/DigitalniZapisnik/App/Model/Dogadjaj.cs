/*
 * Entity for one recorded match event, keyed by a Guid and linked to a match and an event type.
 * DogadjajRepository assigns the Id and timestamps on insert, keeps canceled events as flagged
 * rows, and clears IsSynced on update so the change goes to the server.
 */
namespace DigitalniZapisnik.App.Model
{
    public class Dogadjaj
    {
        // Ključ je Guid
        public Guid Id { get; set; }
        public int UtakmicaId { get; set; }
        public int Team { get; set; }
        public string TipDogadjajaId { get; set; } = "";
        public int ActorType { get; set; }
        public int? ActorId { get; set; }
        public int Period { get; set; }
        public int Vreme { get; set; }
        public bool IsSynced { get; set; }
        public bool IsCanceled { get; set; }

        // UTC vreme unosa događaja
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // UTC vreme zadnje izmene
        public DateTime? UpdatedAt { get; set; }

        // Navigaciono svojstvo
        public TipDogadjaja? TipDogadjaja { get; set; }
    }
}
