using Taltenor.Core.CallKitCore;

using System.Net;
using System.Text.Json.Serialization;

namespace Taltenor.Core.APIClient;

/// <summary>
/// sum types for Figma routes
/// </summary>
[JsonConverter(typeof(ResolvedFigmaLinkConverter))]
public abstract record ResolvedFigmaLink
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so the converter's cases
    /// cover every kind of link.
    /// </summary>
    private ResolvedFigmaLink() { }

    /// <summary>
    /// access was resolved using a known title
    /// </summary>
    public sealed record Ok(string Title) : ResolvedFigmaLink;

    /// <summary>
    /// no access was given to the document
    /// </summary>
    public sealed record NoAccess : ResolvedFigmaLink;
    /// <summary>
    /// busy with optional end date
    /// </summary>
    public sealed record Busy(FigmaBusyReason Reason, DateTimeOffset? Until) : ResolvedFigmaLink;
    /// <summary>
    /// not yet connected
    /// </summary>
    public sealed record NotConnected : ResolvedFigmaLink;
}

/// <summary>
/// Converter that reads the "state" field into the matching ResolvedFigmaLink case
/// </summary>
internal sealed class ResolvedFigmaLinkConverter : JsonConverter<ResolvedFigmaLink>
{
    public override ResolvedFigmaLink Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options
    )
    {
        var container = KeyedContainer.Read(ref reader, options);
        var state = container.Decode<string>("state");
        switch (state)
        {
            // This case leaves the switch so the title is read below, and a missing title becomes
            // an empty string.
            case "ok":
                break;
            case "no-access":
                return new ResolvedFigmaLink.NoAccess();
            case "not-connected":
                return new ResolvedFigmaLink.NotConnected();
            // Any other state, including a missing one, reads as Busy, and a reason that maps to
            // no known value falls back to FigmaBusyReason.Busy.
            default:
                // write to busy
                var reason = WireEnum.FromRawValue<FigmaBusyReason>(
                    container.TryDecodeIfPresent<string>("reason")
                ) ?? FigmaBusyReason.Busy;
                // Until stays null when the field is absent.
                var until = container.TryDecodeValueIfPresent<DateTimeOffset>("until");
                return new ResolvedFigmaLink.Busy(reason, until);
        }

        var title = container.TryDecodeIfPresent<string>("title") ?? "";
        return new ResolvedFigmaLink.Ok(title);
    }

    /// <summary>
    /// Writing always throws, so this type can be read from JSON but never written to it.
    /// </summary>
    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        ResolvedFigmaLink value,
        System.Text.Json.JsonSerializerOptions options
    ) => throw new NotSupportedException("ResolvedFigmaLink is Decodable only, as on the Mac.");
}

/// <summary>
/// POST /figma/resolve request accepting a single link
/// </summary>
public sealed record ResolveFigmaLinkRequest(string Url);

/// <summary>
/// POST /figma/resolve-links request accepting multiple links
/// </summary>
public sealed record PostFigmaLinksRequest(ValueList<string> Links, LinkLayout Layout);


/// <summary>
/// a download link that expires at a given time
/// </summary>
public sealed record FileDownloadLink
{
    public required Uri Url { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>
/// A URLSessionTaskDelegate/URLSessionDataDelegate shim so the HTTP
/// pipeline can report how many bytes have been sent during a file upload and
/// the user can see a real progress line instead of a static "Uploading…" label.
/// </summary>
public sealed class UploadProgressDelegate
{
    readonly Action<long, long> _onProgress;
    readonly SynchronizationContext? _context;

    public UploadProgressDelegate(Action<long, long> onProgress)
    {
        _onProgress = onProgress;
        // This captures the constructing thread's context so progress can be reported back on that
        // thread.
        _context = SynchronizationContext.Current;
    }

    public void DidSendBodyData(long totalBytesSent, long totalBytesExpectedToSend)
    {
        if (_context is null)
        {
            // With no context, the callback runs inline on whichever thread is sending.
            _onProgress(totalBytesSent, totalBytesExpectedToSend);
            return;
        }

        _context.Post(_ => _onProgress(totalBytesSent, totalBytesExpectedToSend), null);
    }
}

/// <summary>
/// Streams a known byte array to the network in fixed-size chunks and fires
/// a delegate after each chunk — same role as Mac's URLSession delegate, but
/// working with the .NET HttpClient API.
/// </summary>
internal sealed class ProgressContent : HttpContent
{
    const int ChunkBytes = 64 * 1024;
    readonly byte[] _body;
    readonly UploadProgressDelegate? _delegate;

    public ProgressContent(byte[] body, UploadProgressDelegate? progressDelegate)
    {
        _body = body;
        _delegate = progressDelegate;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        int sent = 0;
        while (sent < _body.Length)
        {
            // The last chunk takes the remainder, so 150,000 bytes go out as 65,536, 65,536 and
            // 18,928.
            var count = Math.Min(ChunkBytes, _body.Length - sent);
            await stream.WriteAsync(_body.AsMemory(sent, count));
            sent += count;
            // The count is cumulative and reported after each write, so an empty body never
            // reports at all.
            _delegate?.DidSendBodyData(sent, _body.Length);
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        // Reporting a known length lets HttpClient send a Content-Length header.
        length = _body.Length;
        return true;
    }
}

/// <summary>
/// Request body for POST /rooms/{id}/attach-files.
/// </summary>
public sealed record AttachFilesRequest(ValueList<string> FileIds)
{
    /// <summary>
    /// Maximum number of files attached in one request.
    /// </summary>
    public const int MaximumCount = 10;
}
