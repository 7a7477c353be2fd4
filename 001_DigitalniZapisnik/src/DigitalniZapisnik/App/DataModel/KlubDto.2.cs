namespace DigitalniZapisnik.App.DataModel
{
    public class KlubDto
    {
        public int Id { get; set; }
        public string Naziv { get; set; } = string.Empty;
    }
}
