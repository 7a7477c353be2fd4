/*
 * Carries a club's identifier and name as a plain data object.
 */
namespace DigitalniZapisnik.App.DataModel
{
    public class KlubDto
    {
        public int Id { get; set; }

        public string Naziv { get; set; } = string.Empty;
    }
}
