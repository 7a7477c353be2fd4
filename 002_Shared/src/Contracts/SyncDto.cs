/*
 * Pairs a match id with a list of event records, empty by default.
 */
namespace Shared.Contracts;

public sealed class SyncDto
{
    public int UtakmicaId { get; set; }
    public List<DogadjajDto> DogadjajiDto { get; set; } = new();
}
