using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Taltenor.Core.App;

namespace Taltenor.Core.APIClient;

/// <summary>
/// The Taltenor HTTP API: a path under <see cref="BaseUrl"/>, a JSON body, the
/// bearer and the client header. A 401 hands the rejected bearer to
/// <see cref="TokenAfterRejection"/> and retries once with the token it gives
/// back. A non-2xx answer is thrown as <see cref="APIError"/>; a request that
/// gets no answer throws what the HTTP stack threw, for the caller to read with
/// <see cref="APIError.Transport"/>.
/// </summary>
public sealed class APIClient
{
    /// <summary>One connection pool for the app; uploads and Google imports stream for minutes, so the cap is long.</summary>
    public static readonly HttpClient SharedSession = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static JsonSerializerOptions JsonDecoder => WireJson.ApiDecoder;

    /// <summary>`X-Taltenor-Client`: the platform and the build's version.</summary>
    public static string ClientHeaderValue =>
        "windows/" + (BuildConfig.MarketingVersion is { Length: > 0 } version ? version : "0")
        + (BuildConfig.BuildNumber is { Length: > 0 } build ? " (" + build + ")" : "");

    public Uri BaseUrl { get; init; } = AppEnvironment.ApiBaseUrl;

    public HttpMessageInvoker Session { get; init; } = SharedSession;

    /// <summary>Given the bearer a 401 refused, the one to retry with; null surfaces the 401.</summary>
    public Func<string?, Task<string?>>? TokenAfterRejection { get; set; }

    /// <summary>The path appended to the base URL, whose own path stays as its prefix.</summary>
    public static Uri? Url(string path, Uri baseUrl) =>
        Uri.TryCreate(baseUrl.AbsoluteUri.TrimEnd('/') + (path.StartsWith('/') ? path : "/" + path),
            UriKind.Absolute, out var url) ? url : null;

    public async Task<T> Send<T>(string method, string path, object? body = null, string? bearer = null,
        IReadOnlyDictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        var data = await SendReturningData(method, path, body, bearer, headers, cancellationToken);
        // An empty body can't be decoded as JSON, so a caller expecting EmptyResponse gets a new
        // one instead.
        if (data.Length == 0 && typeof(T) == typeof(EmptyResponse)) return (T)(object)new EmptyResponse();
        return WireJson.Decode<T>(data, JsonDecoder);
    }

    /// <summary>A body already encoded as bytes is sent as it is; any other is encoded as JSON.</summary>
    public Task<byte[]> SendReturningData(string method, string path, object? body = null, string? bearer = null,
        IReadOnlyDictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        // A null body sends no content at all, while a byte array skips JSON encoding.
        var json = body switch { null => null, byte[] raw => raw, _ => WireJson.Encode(body, JsonDecoder) };
        return ExchangeAsync(method, path, () => Content(json, "application/json", null), bearer, headers, cancellationToken);
    }

    /// <summary>A POST whose body is already encoded (multipart), reporting bytes as they go out.</summary>
    public Task<byte[]> UploadAsync(string path, byte[] body, string contentType, string bearer,
        UploadProgressDelegate? progress = null, CancellationToken cancellationToken = default) =>
        ExchangeAsync("POST", path, () => Content(body, contentType, progress), bearer, null, cancellationToken);

    /// <summary>After a 401 with <paramref name="bearer"/>, the fresh bearer to retry once with, if any.</summary>
    public async Task<string?> RetryBearerAsync(int status, string bearer)
    {
        if (status != 401 || TokenAfterRejection is not { } tokenAfterRejection) return null;
        var fresh = await tokenAfterRejection(bearer);
        // A bearer that is empty or the same as the rejected one gives no retry, since it would
        // only be refused again.
        return fresh is { Length: > 0 } && fresh != bearer ? fresh : null;
    }

    private static HttpContent? Content(byte[]? body, string contentType, UploadProgressDelegate? progress)
    {
        if (body is null) return null;
        HttpContent content = progress is null ? new ByteArrayContent(body) : new ProgressContent(body, progress);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        return content;
    }

    private async Task<byte[]> ExchangeAsync(string method, string path, Func<HttpContent?> content, string? bearer,
        IReadOnlyDictionary<string, string>? headers, CancellationToken cancellationToken)
    {
        // Status 0 marks a request that never reached the server.
        var url = Url(path, BaseUrl) ?? throw new APIError(0, "Malformed path");
        // The content is built by a factory because disposing the request also disposes its
        // content, so a retry needs a fresh copy of the body.
        var (status, data) = await SendOnceAsync(method, url, content(), bearer, headers, cancellationToken);
        // The retry happens only when a bearer was sent, and only once; a second 401 is thrown
        // like any other non-2xx answer.
        if (bearer is not null && await RetryBearerAsync(status, bearer) is { } fresh)
            (status, data) = await SendOnceAsync(method, url, content(), fresh, headers, cancellationToken);
        if (status is < 200 or >= 300) throw APIError.Decode(status, data);
        return data;
    }

    private async Task<(int Status, byte[] Data)> SendOnceAsync(string method, Uri url, HttpContent? content,
        string? bearer, IReadOnlyDictionary<string, string>? headers, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), url) { Content = content };
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        request.Headers.TryAddWithoutValidation("X-Taltenor-Client", ClientHeaderValue);
        if (bearer is not null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
        // These go after the defaults, so a header with the same name is added as a further value
        // rather than replacing one.
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);

        using var response = await Session.SendAsync(request, cancellationToken);
        // The body is read whatever the status, so an error answer can still be decoded into an
        // APIError.
        return ((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync(cancellationToken));
    }
}
