/*
 * Keeps idle music as mp3 files in a local folder and downloads each named track from the web
 * server on request. FetchAsync rejects unsafe names and answers true at once when the file is
 * present. Otherwise it shares one download per name through the in-flight map, and Finish drops
 * that entry when the download ends, so a failed name can be fetched again. Each download streams
 * into a hidden partial file, which is renamed only after its size passes the limits, so IsCached
 * and Load see finished files only.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using Taltenor.Core.App;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;

namespace Taltenor.Media.Audio;

/// <summary>
/// Idle music tracks fetched from the web server and cached as mp3 files. A missing track is
/// not cached as empty, and playback only ever sees a complete file within the size limits.
/// </summary>
public sealed class RemoteIdleMusicTracks : IRemoteTracks
{
    public const long MinimumBytes = 100_000;
    public const long MaximumBytes = 10_000_000;

    private static readonly HttpClient s_http = new(new SocketsHttpHandler { UseCookies = false, Credentials = null }) { Timeout = TimeSpan.FromMinutes(2) };
    private readonly Uri _baseUrl;
    private readonly string _folder;
    /// <summary>
    /// The task is wrapped in Lazy so that only the stored Lazy's DownloadAsync is started, even if
    /// GetOrAdd runs its factory twice in a race.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<bool>>> _inFlight = new(StringComparer.Ordinal);

    /// <summary>Optional observability. Logs outcome and byte count, never the cache path.</summary>
    public static Action<string>? Log { get; set; }
    public RemoteIdleMusicTracks(Uri? baseUrl = null, string? folder = null)
    {
        _baseUrl = baseUrl ?? AppEnvironment.WebBaseUrl;
        _folder = folder ?? Path.Combine(AppDataFolder.Root, "IdleMusic");
    }

    public bool IsCached(string name) => IsSafe(name) && File.Exists(PathOf(name));

    public ISoundClip? Load(string name)
    {
        if (!IsCached(name)) return null;
        return new WindowsSoundClip(PathOf(name));
    }

    public Task<bool> FetchAsync(string name)
    {
        if (!IsSafe(name)) return Task.FromResult(false);
        if (IsCached(name)) return Task.FromResult(true);
        var fetch = _inFlight.GetOrAdd(name, key => new Lazy<Task<bool>>(() => DownloadAsync(key)));
        return Finish(name, fetch);
    }

    public void Prune(IReadOnlyCollection<string> names)
    {
        // Matching ignores case, so a kept name "Intro" also keeps a file named intro.mp3; any
        // other file in the folder is a deletion candidate.
        var keep = names.Select(name => name + ".mp3").ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!Directory.Exists(_folder)) return;
            foreach (var file in Directory.EnumerateFiles(_folder))
                if (!keep.Contains(Path.GetFileName(file))) TryDelete(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Only the entry paired with this exact Lazy is removed, so a newer fetch stored under the
    /// same name stays in place.
    /// </summary>
    private async Task<bool> Finish(string name, Lazy<Task<bool>> fetch)
    {
        try { return await fetch.Value.ConfigureAwait(false); }
        finally { _inFlight.TryRemove(new KeyValuePair<string, Lazy<Task<bool>>>(name, fetch)); }
    }

    private string PathOf(string name) => Path.Combine(_folder, name + ".mp3");
    /// <summary>
    /// Rejects empty names, characters not allowed in a file name (path separators among them) and
    /// any "..".
    /// </summary>
    private static bool IsSafe(string name) => name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !name.Contains("..", StringComparison.Ordinal);

    private async Task<bool> DownloadAsync(string name)
    {
        // The dot prefix and the .partial suffix keep the file from matching name.mp3 while it is
        // being written.
        string partial = Path.Combine(_folder, "." + name + ".partial");
        try
        {
            Directory.CreateDirectory(_folder);
            var endpoint = new Uri(_baseUrl, "/sounds/" + name + ".mp3");
            using var response = await s_http.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // A declared length over the maximum is refused before reading starts. A missing
            // length passes this check and is bounded by the copy loop instead.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentType?.MediaType != "audio/mpeg" || response.Content.Headers.ContentLength is > MaximumBytes)
            {
                Log?.Invoke($"idle music: {name} not downloaded ({(int)response.StatusCode}, {response.Content.Headers.ContentType?.MediaType ?? "no type"})");
                return false;
            }

            long written = 0;
            await using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            await using (var output = File.Create(partial))
            {
                var buffer = new byte[81_920];
                int read;
                while ((read = await input.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    written += read;
                    // The chunk that crosses the limit is not written, and written stays above
                    // MaximumBytes, so the check below discards the file.
                    if (written > MaximumBytes) break;
                    await output.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                }
            }

            // For example, a 60,000-byte body is under MinimumBytes (100,000), so it is deleted
            // rather than kept.
            if (written is < MinimumBytes or > MaximumBytes)
            {
                Log?.Invoke($"idle music: {name} not kept ({written} bytes)");
                TryDelete(partial);
                return false;
            }
            // The rename happens only after the output stream has been closed, and overwrite
            // replaces any copy already in place.
            File.Move(partial, PathOf(name), overwrite: true);
            return true;
        }
        catch (Exception error)
        {
            // Any failure, timeouts included, ends as false with the partial file removed, and
            // only the exception type is logged.
            Log?.Invoke($"idle music: {name} not downloaded ({error.GetType().Name})");
            TryDelete(partial);
            return false;
        }
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { } }
}
