/*
 * Builds an AccessToken from a three-segment, dot-separated string by base64url-decoding the
 * middle segment and reading its JSON claims. The first and last segments are not inspected. A bad
 * structure, failed decoding, invalid JSON, or a missing string "sub" or numeric "exp" yields null
 * instead of an exception. ExpiresWithin then checks the parsed expiry against a clock the caller
 * passes in.
 */
using System.Text;
using System.Text.Json;

namespace Taltenor.Core.APIClient;

public sealed record AccessToken
{
    public required string Raw { get; init; }
    public required string Subject { get; init; }
    public required string Email { get; init; }
    public required int TokenVersion { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }

    public static AccessToken? Parse(string? raw)
    {
        if (raw is null)
        {
            return null;
        }
        var segments = raw.Split('.');
        if (segments.Length != 3)
        {
            return null;
        }
        var payloadData = DecodeBase64Url(segments[1]);
        if (payloadData is null)
        {
            return null;
        }
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(payloadData);
            // Clone keeps the root usable after the using block disposes the JsonDocument that
            // owns its memory.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
        if (root.ValueKind is not JsonValueKind.Object)
        {
            return null;
        }
        if (!root.TryGetProperty("sub", out var subClaim)
            || subClaim.ValueKind is not JsonValueKind.String)
        {
            return null;
        }
        if (!root.TryGetProperty("exp", out var expClaim)
            || expClaim.ValueKind is not JsonValueKind.Number)
        {
            return null;
        }
        var expSeconds = expClaim.GetDouble();
        if (!double.IsFinite(expSeconds))
        {
            return null;
        }
        // Optional claims fall back instead of failing. A missing or non-string email becomes
        // empty. A missing, non-numeric or non-Int32 tv (for example 2.5) becomes 0.
        var user = root.TryGetProperty("email", out var emailClaim)
            && emailClaim.ValueKind is JsonValueKind.String
            ? emailClaim.GetString()!
            : "";
        var tokenVersion = root.TryGetProperty("tv", out var tvClaim)
            && tvClaim.ValueKind is JsonValueKind.Number
            && tvClaim.TryGetInt32(out var tv)
            ? tv
            : 0;
        // Seconds are scaled to 100 ns ticks and rounded, so an exp of 1.5 gives 15,000,000 ticks
        // added to the Unix epoch.
        var ticks = Math.Round(expSeconds * 10_000_000, MidpointRounding.AwayFromZero);
        return new AccessToken
        {
            Raw = raw,
            Subject = subClaim.GetString()!,
            Email = user,
            TokenVersion = tokenVersion,
            ExpiresAt = DateTimeOffset.UnixEpoch.AddTicks((long)ticks),
        };
    }

    /// <summary>
    /// Also true for already-expired tokens, because the difference is negative. With a 10 s
    /// leeway, 8 s left gives true and exactly 10 s gives false.
    /// </summary>
    public bool ExpiresWithin(TimeSpan leeway, DateTimeOffset now)
        => ExpiresAt - now < leeway;

    private static byte[]? DecodeBase64Url(string value)
    {
        // Normalise the URL alphabet and pad back to a multiple of 4 before decoding.
        var base64 = value.Replace('-', '+').Replace('_', '/');
        var remainder = base64.Length % 4;
        if (remainder > 0)
        {
            // A 22-character segment has remainder 2, so "==" is appended.
            base64 += new string('=', 4 - remainder);
        }
        var buffer = new byte[base64.Length];
        if (!Convert.TryFromBase64String(base64, buffer, out var written))
        {
            return null;
        }
        return buffer[..written];
    }
}
