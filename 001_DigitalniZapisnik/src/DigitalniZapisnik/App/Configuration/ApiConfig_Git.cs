/*
 * Holds the remote service base address and secret key as compile-time constants.
 */
namespace DigitalniZapisnik.App.Configuration
{
    public static class ApiConfig_Git
    {
        public const string ApiBaseUrl = "https://xxx.xxx.rs";
        public const string ApiSecretKey = "";
    }
}
