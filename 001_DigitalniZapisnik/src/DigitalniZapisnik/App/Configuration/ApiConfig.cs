/*
 * Compile-time constants for the remote service base address and secret key.
 */
namespace DigitalniZapisnik.App.Configuration
{
    public static class ApiConfig
    {
        public const string ApiBaseUrl = "https://api.scoresheet.example";
        public const string ApiSecretKey = "YOUR_API_SECRET_KEY";
    }
}
