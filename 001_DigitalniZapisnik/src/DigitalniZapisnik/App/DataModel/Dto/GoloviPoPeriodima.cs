/*
 * Holds two fixed five-slot goal arrays, one per team; the slots can be written, but the arrays
 * cannot be replaced.
 */
namespace DigitalniZapisnik.App.DataModel.Dto
{
    // Golovi po periodima za domaću i gostujuću ekipu.
    public sealed class GoloviPoPeriodima
    {
        public int[] Domaci { get; } = new int[5];
        public int[] Gosti { get; } = new int[5];
    }
}
