namespace Taltenor.Core.Windows;

using System.Text;
using System.Text.RegularExpressions;
using APIClient;
using App;
using DeepLink;

/// <summary>
/// Drives the picker trip through the user's real browser: the window opens
/// the web app's host page (`/google-picker`) with the given `fragment`,
/// and the page hands its picks back through the scheme this window owns.
///
/// One trip at a time: starting a trip ends the one in flight with nothing.
/// Failing to open the browser settles at once with nothing.
/// </summary>
public sealed partial class GooglePickerBrowserFlow
{
    public const string Host = "google-picked";
    public const int MaximumPicks = 10;

    // A trip left unanswered ends with nothing after this long.
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    private readonly Uri _webBaseUrl;
    private readonly string _scheme;
    private readonly Func<Uri, bool> _openUrl;
    private readonly Action _activateApp;
    private readonly TimeProvider _time;

    private (string Nonce, TaskCompletionSource<IReadOnlyList<GooglePick>?> Source)? _pending;
    private CancellationTokenSource? _timeoutTask;

    public GooglePickerBrowserFlow(
        Uri? webBaseUrl = null,
        string? scheme = null,
        Func<Uri, bool>? openUrl = null,
        Action? activateApp = null,
        TimeProvider? timeProvider = null)
    {
        _webBaseUrl = webBaseUrl ?? AppEnvironment.WebBaseUrl;
        _scheme = scheme ?? AppScheme;
        _openUrl = openUrl ?? OpenInDefaultBrowser;
        _activateApp = activateApp ?? (() => { });
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The first of this build's URL schemes that is taltenor or
    /// taltenor-dev, otherwise taltenor.
    /// </summary>
    public static string AppScheme =>
        App.BuildConfig.UrlSchemes.FirstOrDefault(scheme => scheme is "taltenor" or "taltenor-dev") ?? "taltenor";

    /// <summary>Opens `url` with the platform's default browser.</summary>
    private static bool OpenInDefaultBrowser(Uri url)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri)
            {
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens the picker page for this trip with the given fragment, a fresh
    /// `nonce` and `return` naming this build's scheme. A trip superseding
    /// the one in flight ends that one with nothing. The timeout bounds each
    /// trip alone.
    /// </summary>
    /// <returns>
    /// The picks, or null when the user cancelled, when the finish was
    /// malformed, when the trip timed out, when the page is not https, or
    /// when the browser could not open.
    /// </returns>
    public Task<IReadOnlyList<GooglePick>?> PickAsync(string fragment, string? title)
    {
        // This ends any trip in flight with null and cancels its timeout before the new nonce
        // replaces it.
        Settle(null);
        var nonce = MakeNonce();
        var origin = _webBaseUrl.GetLeftPart(UriPartial.Authority);
        // The fragment is inserted as given, without escaping, ahead of the return and nonce
        // pairs.
        var url = new Uri($"{origin}/google-picker#{fragment}&return={_scheme}&nonce={nonce}");

        var completion = new TaskCompletionSource<IReadOnlyList<GooglePick>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The check runs on the built URL. An http base therefore settles with null without
        // opening the browser or recording a pending trip, although the previous trip has already
        // ended.
        if (url.Scheme != Uri.UriSchemeHttps)
        {
            completion.TrySetResult(null);
            return completion.Task;
        }

        // The trip and its timeout are recorded before the browser opens, so a delivery or failure
        // during the open finds the trip.
        _pending = (nonce, completion);
        var timeoutTask = new CancellationTokenSource();
        _timeoutTask = timeoutTask;
        // This is not awaited. The timer ends either by firing or through cancellation in Settle.
        TimeOutAsync(timeoutTask.Token);

        if (!_openUrl(url))
        {
            // Settling here also cancels the timeout that was just started.
            Settle(null);
        }

        return completion.Task;
    }

    private async Task TimeOutAsync(CancellationToken cancellation)
    {
        try
        {
            await Task.Delay(Timeout, _time, cancellation);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the trip was already settled, so returning keeps an old timer
            // from settling a newer trip.
            return;
        }

        Settle(null);
    }

    /// <summary>
    /// Claims every `taltenor://google-picked` delivery; only one carrying the
    /// pending trip's nonce settles it. Any other host is left unclaimed for
    /// the normal dispatcher.
    /// </summary>
    public bool Receive(Uri url)
    {
        // The host is lowercased before comparing. A URL with no host yields null, so it is left
        // unclaimed.
        if (SwiftUrl.Host(url)?.ToLowerInvariant() != Host)
        {
            return false;
        }

        if (_pending is { } pending)
        {
            var values = Values(SwiftUrl.Fragment(url));
            // A missing or wrong nonce is still claimed but ignored, so the trip and its timeout
            // keep running.
            if (values != null && values.TryGetValue("nonce", out var reported) && reported == pending.Nonce)
            {
                // The presence of the cancel key, whatever its value, settles with null even when
                // picks are also present.
                var finishPicks = values.ContainsKey("cancel")
                    ? null
                    : Picks(values.TryGetValue("picks", out var raw) ? raw : null);
                Settle(finishPicks);
                // The app is activated only when a delivery actually settles the pending trip.
                _activateApp();
            }
        }
        return true;
    }

    private void Settle(IReadOnlyList<GooglePick>? picks)
    {
        // The timeout is cancelled first so its task returns instead of settling a later trip.
        _timeoutTask?.Cancel();
        _timeoutTask = null;
        var pending = _pending;
        _pending = null;
        if (pending is { } current)
        {
            current.Source.TrySetResult(picks);
        }
    }

    /// <summary>Unpadded URL-safe base64, 32 characters from 192 random bits.</summary>
    public static string MakeNonce() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))
            .Replace('+', '-')
            .Replace('/', '_')
            .Replace("=", "");

    /// <summary>
    /// An id must be 10 to 200 characters long, using only letters, digits, underscore and hyphen.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{10,200}$")]
    private static partial Regex PickIdPattern();

    /// <summary>
    /// The finish's JSON `picks` value: at most the ceiling, in the user's
    /// pick order, with entries whose id is missing or fails the shape
    /// dropped. Null when the value is missing or cannot be decoded, when
    /// any entry is null, or when no entry survives.
    /// </summary>
    public static IReadOnlyList<GooglePick>? Picks(string? raw)
    {
        if (raw == null)
        {
            return null;
        }

        ValueList<GooglePick?> list;
        try
        {
            // The value arrives already percent-decoded by Values and is decoded here from its
            // UTF-8 bytes.
            list = WireJson.Decode<ValueList<GooglePick?>>(System.Text.Encoding.UTF8.GetBytes(raw), WireJson.Plain);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            return null;
        }

        // A null entry is present-but-malformed and rejects the whole value.
        if (list is null || list.Any(pick => pick is null))
        {
            return null;
        }

        // The ceiling is applied before filtering. With 12 entries whose first 10 ids are invalid,
        // the result is null even if the last two are valid.
        var picks = list.Take(MaximumPicks)
            .Where(pick => pick.Id is { } id && PickIdPattern().IsMatch(id))
            .ToList();

        return picks.Count == 0 ? null : picks;
    }

    /// <summary>
    /// The fragment's name/value pairs, first of a repeated key wins.
    /// Names and values are percent-decoded; one that fails to decode is
    /// kept literally.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? Values(string? fragment)
    {
        if (fragment == null)
        {
            return null;
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // An empty fragment yields an empty dictionary rather than null, so no nonce is found.
        if (fragment.Length == 0)
        {
            return values;
        }

        foreach (var pair in fragment.Split('&'))
        {
            // The split is at the first '=' only, so "a=b=c" maps a to "b=c". A pair without '='
            // maps to "", so a bare "cancel" still counts as a cancel.
            var split = pair.IndexOf('=');
            var rawName = split < 0 ? pair : pair[..split];
            var rawValue = split < 0 ? "" : pair[(split + 1)..];
            var name = PercentEncoding.Decode(rawName) ?? rawName;
            var value = PercentEncoding.Decode(rawValue) ?? rawValue;

            // TryAdd keeps the first value when a key repeats.
            values.TryAdd(name, value);
        }
        return values;
    }
}
