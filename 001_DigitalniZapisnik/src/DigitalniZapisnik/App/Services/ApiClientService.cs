/*
 * Wraps one HttpClient for calls to the match API. The constructor fixes the base address and a
 * secret-key header. CreateRequest builds a request with an optional JSON body, and SendAsync
 * sends it under a per-call timeout. GetUtakmicaAsync chains these to fetch a match by code,
 * turning 404 into null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared.Contracts;

namespace DigitalniZapisnik.App.Services
{
    public sealed class ApiClientService
    {
        private const string SecretKey = "YOUR_SECRET_KEY";
        public HttpClient Client { get; }

        public ApiClientService()
        {
            // Api bazni URL: iz DIGITALNIZAPISNIK_API_URL kada je podešen, inače fiksirani
            string apiBaseUrl = (Environment.GetEnvironmentVariable("DIGITALNIZAPISNIK_API_URL") ?? "https://api.example").Trim();

            if (string.IsNullOrWhiteSpace(apiBaseUrl))
                throw new InvalidOperationException("ApiBaseUrl nije podešen.");

            Client = new HttpClient
            {
                BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/"),
                // Each call sets its own timeout in SendAsync, which may be longer than 15 seconds.
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };

            // The header is added once to the default headers, so every request sent through
            // Client carries it.
            Client.DefaultRequestHeaders.TryAddWithoutValidation("X-Secret-Key", SecretKey);
        }

        public HttpRequestMessage CreateRequest(HttpMethod method, string relativeUrl, object? body = null)
        {
            var req = new HttpRequestMessage(method, relativeUrl);
            if (body != null)
            {
                var json = JsonSerializer.Serialize(body);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            return req;
        }

        // ✅ Timeout po pozivu
        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, int timeoutSeconds, CancellationToken externalCt = default)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
            // The linked source cancels on whichever comes first, the caller's token or the
            // timeout, and either one surfaces as a cancellation exception from Client.SendAsync.
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            return await Client.SendAsync(request, cts.Token);
        }

        // Utakmica po kodu: 404 znači da za kod nema podataka (null); ostale greške nose status i odgovor servera.
        public async Task<UtakmicaDto?> GetUtakmicaAsync(string code)
        {
            // Escaping the code keeps characters such as / or ? inside a single path segment.
            using var request = CreateRequest(HttpMethod.Get, $"api/utakmica/{Uri.EscapeDataString(code)}");
            using var response = await SendAsync(request, 15);

            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;

            if (!response.IsSuccessStatusCode)
            {
                var greska = await response.Content.ReadAsStringAsync();
                throw new Exception($"Greška sa servera ({(int)response.StatusCode}): {greska}");
            }

            return await response.Content.ReadFromJsonAsync<UtakmicaDto>();
        }
    }
}
