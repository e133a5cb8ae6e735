using System.Threading;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.Observation;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Gesehener Zustand eines Bildes, ohne das dekodierte Bild selbst, und der geteilte Speicher, der es aufbewahrt.
///
/// Geteilt, weil Anzeige <i>und</i> Lightbox dasselbe Bild brauchen: voneinander entkoppelt lädt die Lightbox dieselbe Datei noch einmal.
/// </summary>
public sealed class ChatImageStore : ObservableObject
{
    /// <summary>Eine Seite nie über diese Grenze hinaus: ein Bild ohne Grenze kostet Speicher und jede Zelle im Gespräch.</summary>
    public const int MaximumPixelSide = 2000;

    private readonly IChatImageDecoder? _decoder;
    private readonly Dictionary<string, ImageState> _states = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IChatImage> _cache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CancellationTokenSource> _tasks = new(StringComparer.Ordinal);

    public ChatImageStore(IChatImageDecoder? decoder = null)
    {
        _decoder = decoder;
    }

    private IChatImageDecoder Decoder => _decoder ?? ChatImageDecoding.Default;

    /// <summary>Der gesehene Zustand, beobachtbar; das Bild selbst nicht.</summary>
    public IReadOnlyDictionary<string, ImageState> States => _states;

    /// <summary>Der Zustand eines Bildes, oder <c>null</c>, wenn es noch nie zu sehen gewesen ist.</summary>
    public ImageState? State(string attachmentId) =>
        _states.TryGetValue(attachmentId, out var state) ? state : null;

    /// <summary>Das gehaltene Bild, oder <c>null</c>, solange es noch lädt oder nicht geladen werden konnte.</summary>
    public IChatImage? Image(string attachmentId) => _cache.GetValueOrDefault(attachmentId);

    /// <summary>Holt, dekodiert und stellt ein Bild zurück. Idempotent: ein gehaltenes, ladendes oder gescheitertes Bild wird nicht noch einmal geholt.</summary>
    public void Load(ChatAttachment attachment)
    {
        var id = attachment.Id;
        // Failed is final until Clear; a running load is recognised by its entry in the task
        // table.
        if (Image(id) != null || _tasks.ContainsKey(id) || State(id) == ImageState.Failed) return;

        // Set synchronously, so observers see Loading before the task even starts.
        SetState(id, ImageState.Loading);
        var cancellation = new CancellationTokenSource();
        _tasks[id] = cancellation;
        // Not awaited. Attempt catches its own failures and turns them into null.
        _ = Run(attachment, cancellation.Token);
    }

    private async Task Run(ChatAttachment attachment, CancellationToken cancellation)
    {
        // Nie anders als vom Aufrufer aus, auch nicht in einer Ansicht, die gerade aufgebaut wird
        await Task.Yield();

        var id = attachment.Id;
        // At most two attempts in all; a second one only if the first was not cancelled.
        IChatImage? image = await Attempt(attachment, cancellation);
        if (image == null && !cancellation.IsCancellationRequested)
        {
            // Ein einziger Versuch bei einer kurzen Störung verbrennt die einzige Chance, das Bild überhaupt zu sehen.
            image = await Attempt(attachment, cancellation);
        }
        // A cancelled load leaves nothing behind. Clear has already emptied the tables, and if the
        // same id was loaded again since, the newer task's entry must not be removed here.
        if (cancellation.IsCancellationRequested) return;

        if (image != null)
        {
            _cache[id] = image;
            SetState(id, ImageState.Loaded);
        }
        else
        {
            SetState(id, ImageState.Failed);
            Log.Call($"chat image {id} could not be shown");
        }
        // Removed only after the state is set, so a Load in between still sees it as running.
        _tasks.Remove(id);
    }

    /// <summary>Bricht alles Laufende ab. Aufzurufen, wenn der Text gewechselt wird und die alten Anhänge nicht mehr vorkommen.</summary>
    public void Clear()
    {
        foreach (var cancellation in _tasks.Values) cancellation.Cancel();
        _tasks.Clear();
        // Notifies only when there was something to clear.
        if (_states.Count > 0)
        {
            _states.Clear();
            OnPropertyChanged(nameof(States));
        }
        // No notification of its own: the image is never observed, only the states.
        _cache.Clear();
    }

    private async Task<IChatImage?> Attempt(ChatAttachment attachment, CancellationToken cancellation)
    {
        // Without a provider every attempt fails, so each load ends as Failed.
        if (LinkProvider == null) return null;
        try
        {
            var link = await LinkProvider(attachment, cancellation);
            // A null from the decoder counts as a failure and is retried like any other.
            return Decode(await Fetch(link.Url, cancellation), Decoder);
        }
        catch (Exception)
        {
            // Worte, die eine Maschine erzählt - oben, im Dienst, landen sie unverändert auf einer Warnung, die jeder lesen kann
            return null;
        }
    }

    /// <summary>Meldet nur, wenn sich der Zustand wirklich ändert.</summary>
    private void SetState(string id, ImageState state)
    {
        // Same state again: no notification.
        if (_states.TryGetValue(id, out var existing) && existing == state) return;
        _states[id] = state;
        OnPropertyChanged(nameof(States));
    }

    public Func<ChatAttachment, CancellationToken, Task<FileDownloadLink>>? LinkProvider { get; set; }

    /// <summary>
    /// Replaceable, so a test can supply bytes without a network.
    /// </summary>
    public Func<Uri, CancellationToken, Task<byte[]>> Fetch { get; set; } = FetchBytes;

    /// <summary>Dekodiert mit begrenzter Seite, siehe <see cref="MaximumPixelSide"/>.</summary>
    public static IChatImage? Decode(byte[] data, IChatImageDecoder decoder) =>
        decoder.Decode(data, MaximumPixelSide);

    public enum ImageState { Loading, Loaded, Failed }

    /// <exception cref="HttpRequestException">Bei einer Antwort außerhalb von 2xx.</exception>
    internal static async Task<byte[]> FetchBytes(Uri url, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await APIClient.APIClient.SharedSession.SendAsync(request, cancellation);
        var status = (int)response.StatusCode;
        // Anything outside 2xx throws; Attempt turns that into a failed attempt.
        if (status is < 200 or >= 300)
        {
            throw new HttpRequestException("badServerResponse", null, response.StatusCode);
        }
        return await response.Content.ReadAsByteArrayAsync(cancellation);
    }
}

/// <summary>Ein dekodiertes Bild.</summary>
public interface IChatImage
{
    int PixelWidth { get; }
    int PixelHeight { get; }
    /// <summary>Ein GIF, mit mehr als einem Einzelbild: es läuft.</summary>
    bool IsAnimated => false;
}

/// <summary>Dekodiert nichts und zeigt nichts an. Der Standard außerhalb der App, damit Chat ohne Bilddekoder getestet werden kann.</summary>
public sealed class NoChatImageDecoder : IChatImageDecoder
{
    /// <summary>Nichts und zeigt nichts an.</summary>
    public IChatImage? Decode(byte[] data, int maximumPixelSide) => null;

    public static readonly NoChatImageDecoder Instance = new();
}

public static class ChatImageDecoding
{
    /// <summary>Mehr als ein Einzelbild: das Bild läuft.</summary>
    public static bool KeepsFrames(int frameCount) => frameCount > 1;

    /// <summary>Was dekodiert wird, wenn niemand etwas anderes verlangt. Die App setzt ihren eigenen Dekoder, ein Test läuft damit durch ohne ein einziges Gerät.</summary>
    public static IChatImageDecoder Default { get; set; } = NoChatImageDecoder.Instance;
}
