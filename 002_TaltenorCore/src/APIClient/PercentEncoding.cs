using System.Text;

namespace Taltenor.Core.APIClient;

/// <summary>Foundation's `CharacterSet.url…Allowed` sets: the ASCII characters left as they are.</summary>
public sealed class UrlCharacterSet
{
    private const string Alphanumerics = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    public static readonly UrlCharacterSet UrlPathAllowed = new(Alphanumerics + "!$&'()*+,-./:;=@_~");
    public static readonly UrlCharacterSet UrlPathSegmentAllowed = UrlPathAllowed.Removing("/");
    public static readonly UrlCharacterSet UrlQueryAllowed = new(Alphanumerics + "!$&'()*+,-./:;=?@_~");
    public static readonly UrlCharacterSet UrlQueryValueAllowed = UrlQueryAllowed.Removing("&=+#");

    private readonly string _allowed;

    private UrlCharacterSet(string allowed)
    {
        _allowed = allowed;
    }

    public bool Contains(char c) => _allowed.Contains(c);

    /// <summary>This set less the given characters.</summary>
    public UrlCharacterSet Removing(string characters) =>
        new(new string(_allowed.Where(c => !characters.Contains(c)).ToArray()));
}

/// <summary>`addingPercentEncoding(withAllowedCharacters:)` and `removingPercentEncoding`.</summary>
public static class PercentEncoding
{
    /// <summary>Every UTF-8 byte outside the set as `%XX`; null for text that is not valid Unicode.</summary>
    public static string? Encode(string text, UrlCharacterSet allowed)
    {
        byte[] bytes;
        try { bytes = new UTF8Encoding(false, true).GetBytes(text); }
        catch (EncoderFallbackException) { return null; }
        var encoded = new StringBuilder(bytes.Length);
        foreach (var b in bytes)
        {
            if (b < 0x80 && allowed.Contains((char)b)) encoded.Append((char)b);
            else encoded.Append('%').Append(b.ToString("X2"));
        }
        return encoded.ToString();
    }

    /// <summary>`%XX` sequences back to text; null when one is malformed or the bytes are not UTF-8.</summary>
    public static string? Decode(string text)
    {
        if (!text.Contains('%')) return text;
        var bytes = new List<byte>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '%')
            {
                int run = text.IndexOf('%', i) is var next && next < 0 ? text.Length : next;
                bytes.AddRange(Encoding.UTF8.GetBytes(text[i..run]));
                i = run - 1;
                continue;
            }
            if (i + 2 >= text.Length || !Uri.IsHexDigit(text[i + 1]) || !Uri.IsHexDigit(text[i + 2])) return null;
            bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
            i += 2;
        }
        try { return new UTF8Encoding(false, true).GetString(bytes.ToArray()); }
        catch (DecoderFallbackException) { return null; }
    }
}

/// <summary>A `multipart/form-data` body of text fields and files.</summary>
public sealed class MultipartFormData
{
    private readonly MemoryStream _body = new();

    public string Boundary { get; }

    public MultipartFormData(string? boundary)
    {
        Boundary = boundary ?? "Boundary-" + Guid.NewGuid().ToString("N");
    }

    public string ContentType => "multipart/form-data; boundary=" + Boundary;

    /// <summary>The parts written so far, closed by the final boundary.</summary>
    public byte[] Body
    {
        get
        {
            var closing = Encoding.UTF8.GetBytes("--" + Boundary + "--\r\n");
            return [.. _body.ToArray(), .. closing];
        }
    }

    public void AddField(string name, string value)
    {
        Write($"--{Boundary}\r\nContent-Disposition: form-data; name=\"{Quoted(name)}\"\r\n\r\n");
        Write(value);
        Write("\r\n");
    }

    public void AddFile(string name, string fileName, string mimeType, byte[] data)
    {
        Write($"--{Boundary}\r\nContent-Disposition: form-data; name=\"{Quoted(name)}\"; filename=\"{Quoted(fileName)}\"\r\n");
        Write($"Content-Type: {mimeType}\r\n\r\n");
        _body.Write(data);
        Write("\r\n");
    }

    private void Write(string text) => _body.Write(Encoding.UTF8.GetBytes(text));

    private static string Quoted(string text) =>
        text.Replace("\r", "").Replace("\n", "").Replace("\"", "%22");
}
