/*
 * Import outcomes with explicit values, so stored or compared numbers stay the same even if
 * members are reordered.
 */
namespace DigitalniZapisnik.App.Views
{
    public enum ImportResult
    {
        None = 0,
        Started = 1,
        Success = 2,
        GameLocked = 3,
        NoData = 4,
        InvalidCode = 5,
        UserCancelled = 6,
        Error = 7,
        VecUvezenaSaDogadjajima = 8,
        NemaIgraca = 9
    }
}
