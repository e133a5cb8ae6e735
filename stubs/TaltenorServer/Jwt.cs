// Stands in for the Taltenor server: HS256 JSON Web Tokens written and checked by hand.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltenor.StandIn.Server;

public sealed class Jwt(byte[] key)
{
    public byte[] Key { get; } = key;

    public string Sign(JsonObject claims)
    {
        var header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var payload = Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        var signed = header + "." + payload;
        return signed + "." + Base64Url(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(signed)));
    }

    /// <summary>The claims of a well-signed token that has not expired, else null.</summary>
    public JsonObject? Verify(string? token, DateTimeOffset now)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        var expected = HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
        byte[] given;
        try { given = FromBase64Url(parts[2]); }
        catch (FormatException) { return null; }
        if (!CryptographicOperations.FixedTimeEquals(expected, given)) return null;
        try
        {
            var claims = JsonNode.Parse(FromBase64Url(parts[1])) as JsonObject;
            var exp = claims?["exp"]?.GetValue<long>();
            if (claims is null || exp is null || exp <= now.ToUnixTimeSeconds()) return null;
            return claims;
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException) { return null; }
    }

    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
