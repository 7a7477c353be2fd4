using System;

namespace DigitalniZapisnik.App.Model
{
    public class Dogadjaj
    {
        public Guid Id { get; set; }
        public int UtakmicaId { get; set; }
        public int Team { get; set; }
        public string TipDogadjajaId { get; set; } = "";
        public int ActorType { get; set; }
        public int? ActorId { get; set; }
        public int Period { get; set; }
        public int Vreme { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public bool IsSynced { get; set; } = false;

        public bool IsCanceled { get; set; } = false;

        public DateTime? UpdatedAt { get; set; } = null;
        public TipDogadjaja TipDogadjaja { get; set; }
    }
}
