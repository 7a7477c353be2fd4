namespace DigitalniZapisnik.App.DataModel.Dto
{
    /// <summary>
    /// Broj golova za dati tim po periodima:
    /// [0] 1-i poluvreme, [1] 2-i poluvreme,
    /// [2] prvo produžetak, [3] drugo produžetak,
    /// [4] šut-aut
    /// </summary>
    public sealed class GoloviPoPeriodima
    {
        public int[] Domaci { get; } = new int[5];
        public int[] Gosti { get; } = new int[5];
    }
}
