namespace DigitalniZapisnik.App.Model
{
    public class TipDogadjaja
    {
        public string Id { get; set; } = ""; // Npr. "Gol", "Zuti karton"
        public string Naziv { get; set; } = ""; // Npr. "Gol", "Žuti karton"
    }
}
