/*
 * Event type entity with a string key and a display name.
 */
namespace DigitalniZapisnik.App.Model
{
    public class TipDogadjaja
    {
        public string Id { get; set; } = "";
        public string Naziv { get; set; } = "";
    }
}
