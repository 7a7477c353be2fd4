/*
 * Holds one match event as exchanged in a sync; through IDogadjajForHash it feeds DogadjajHash,
 * which reads every field but CreatedAt and UpdatedAt, so those two never change the hash.
 */
using Shared.Helper;

namespace Shared.Contracts;

public sealed class DogadjajDto : DogadjajHash.IDogadjajForHash
{
    public Guid Id { get; set; }
    public int UtakmicaId { get; set; }
    public int Team { get; set; }
    public int ActorType { get; set; }
    public int? ActorId { get; set; }
    public string TipDogadjajaId { get; set; } = "";
    public int Period { get; set; }
    public int Vreme { get; set; }
    public bool IsCanceled { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
