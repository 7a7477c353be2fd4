/*
 * Serializes the canonical payload to compact JSON through one shared, unindented options
 * instance.
 */
using System.Text.Json;

namespace Shared.Canonical;

public static class CanonicalJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false
    };

    public static string Serialize(CanonicalMatchPayload payload)
        => JsonSerializer.Serialize(payload, Options);
}
