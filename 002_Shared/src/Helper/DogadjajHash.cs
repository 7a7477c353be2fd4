/*
 * Computes a lowercase SHA-256 hex digest of a set of match events that does not depend on their
 * input order. Events are sorted on every key down to Id, written as pipe-separated lines by
 * CanonLine, joined with newlines and streamed into the hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Shared.Helper;

public static class DogadjajHash
{
    public interface IDogadjajForHash
    {
        Guid Id { get; }
        int UtakmicaId { get; }
        int Team { get; }
        int ActorType { get; }
        int? ActorId { get; }
        string TipDogadjajaId { get; }
        int Period { get; }
        int Vreme { get; }
        bool IsCanceled { get; }
    }

    public static string ComputeHex(IEnumerable<IDogadjajForHash>? items)
    {
        // Null gives an empty string; an empty sequence gives the digest of zero bytes.
        if (items is null)
            return "";

        // Id is the last key, so events equal on all others still sort the same each time.
        var ord = items
            .OrderBy(x => x.Period)
            .ThenBy(x => x.Vreme)
            .ThenBy(x => (x.TipDogadjajaId ?? "").Trim().ToUpperInvariant())
            .ThenBy(x => x.Team)
            .ThenBy(x => x.ActorType)
            .ThenBy(x => x.ActorId ?? -1)
            .ThenBy(x => x.Id);

        using var sha = SHA256.Create();
        var first = true;
        foreach (var x in ord)
        {
            var line = CanonLine(x.Id, x.UtakmicaId, x.Team, x.ActorType, x.ActorId, x.TipDogadjajaId, x.Period, x.Vreme, x.IsCanceled);
            // A newline goes before each line but the first, leaving no trailing separator.
            if (!first)
                line = "\n" + line;
            first = false;
            var bytes = Encoding.UTF8.GetBytes(line);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }

        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    private static string CanonLine(
        Guid id,
        int utakmicaId,
        int team,
        int actorType,
        int? actorId,
        string tipDogadjajaId,
        int period,
        int vreme,
        bool isCanceled)
    {
        var tip = (tipDogadjajaId ?? "").Trim().ToUpperInvariant();
        // Example: type " gol ", no actor, period 2, time 615, not canceled ends in
        // "|-1|GOL|2|615|0".
        var aid = actorId ?? -1;
        var can = isCanceled ? 1 : 0;
        // Invariant, so a missing actor's -1 is not written with a culture's own minus sign.
        return string.Create(CultureInfo.InvariantCulture,
            $"{id:N}|{utakmicaId}|{team}|{actorType}|{aid}|{tip}|{period}|{vreme}|{can}");
    }
}
