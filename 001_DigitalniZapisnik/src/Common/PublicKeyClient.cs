/*
 * Downloads the server's public key with one GET to a relative path, resolved against the injected
 * client's base address. It checks the status, then deserializes the JSON case-insensitively into
 * a key id and PEM pair.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Common
{
    [Obfuscation(Exclude = false, ApplyToMembers = true)]
    public sealed class PublicKeyClient
    {
        private readonly HttpClient _http;

        public PublicKeyClient(HttpClient http)
        {
            _http = http;
        }

        public async Task<(string keyId, string publicKeyPem)> FetchPublicKeyAsync(CancellationToken ct)
        {
            var response = await _http.GetAsync("api/crypto/public-key", ct);
            // A non-success status code throws HttpRequestException instead of returning empty
            // values.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(ct);

            var opts = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var payload = JsonSerializer.Deserialize<PublicKeyResponse>(json, opts)
                          ?? throw new Exception("Invalid public-key response");

            // Missing properties come back as empty strings rather than null. A JSON null body
            // throws above, and FetchedAtUtc is read but not returned.
            return (payload.KeyId ?? "", payload.PublicPem ?? "");
        }

        private sealed class PublicKeyResponse
        {
            public string PublicPem { get; set; } = "";
            public string KeyId { get; set; } = "";
            public DateTime FetchedAtUtc { get; set; }
        }
    }
}
