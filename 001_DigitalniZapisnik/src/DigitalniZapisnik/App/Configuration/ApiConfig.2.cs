namespace DigitalniZapisnik.App.Configuration
{
    public static class ApiConfig
    {
        public const string ApiBaseUrl = "https://api.scoresheet.example";
    }
    public static class ApiConfig_Git
    {
        public const string ApiBaseUrl = "https://xxx.xxx.rs";
    }
}
