using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Taltenor.Core.App;

/// <summary>
/// The log file in the app's <c>Logs</c> folder, rolled once into a previous generation when it grows
/// too large. Writes are appended in order and share the file for reading and writing.
/// </summary>
internal sealed class LogFile
{
    public static readonly string Directory = Path.Combine(AppDataFolder.Root, "Logs");

    /// <summary>
    /// Rolls at about 2 MB, enough to capture a bad start without letting a crashing machine fill the disk.
    /// </summary>
    public const int MaximumBytes = 2_097_152;

    public const string CurrentName = "taltenor.log";
    public const string PreviousName = "taltenor.1.log";
    public const string DebugName = "taltenor-debug";

    private readonly System.Threading.Lock _gate = new();
    private readonly string _directory;
    private readonly string _current;
    private readonly string _previous;
    private readonly Func<DateTime> _now;
    private Task _tail = Task.CompletedTask;

    public LogFile(string directory, Func<DateTime>? now = null, string? name = null)
    {
        _directory = directory;
        // A custom name gets ".log" appended, and ".1.log" for its rolled copy. For example,
        // "taltenor-debug" becomes "taltenor-debug.log".
        _current = Path.Combine(directory, name == null ? CurrentName : name + ".log");
        _previous = Path.Combine(directory, name == null ? PreviousName : name + ".1.log");
        // The clock is injectable so tests can pin timestamps; by default it uses UTC.
        _now = now ?? (() => DateTime.UtcNow);
    }

    public string CurrentPath => _current;

    /// <summary>
    /// <c>yyyy-MM-dd HH:mm:ss.fffZ [category] message</c> — UTC, because the whole point is matching the server clock.
    /// </summary>
    public static string Line(Log.Category category, string message, DateTime utc) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{utc:yyyy-MM-dd HH:mm:ss.fff}Z [{Log.RawValue(category)}] {message}\n");

    /// <summary>Appends one entry.</summary>
    /// <remarks>
    /// Ordered onto the previous write and detached, so the caller never blocks on the disk.
    /// </remarks>
    public void Append(Log.Category category, string message)
    {
        // The timestamp is taken at the call, not when the queued write runs, so lines show when
        // they were logged.
        var line = Line(category, message, _now());
        using (_gate.EnterScope())
        {
            // ContinueWith runs whatever the previous task's outcome, so one failed write does not
            // stop later ones. The gate keeps the chain in call order.
            _tail = _tail.ContinueWith(_ => WriteLine(line), TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Completes once every write queued so far has finished.
    /// </summary>
    public Task FlushAsync()
    {
        // This covers only writes queued before the call; later appends are not awaited.
        using (_gate.EnterScope()) return _tail;
    }

    /// <summary>
    /// Writes the entry synchronously, after giving queued writes a bounded chance to finish first.
    /// </summary>
    public void AppendNow(Log.Category category, string message)
    {
        // The time is taken before the bounded wait, so a slow queue does not shift this line's
        // timestamp.
        var line = Line(category, message, _now());
        Task tail;
        using (_gate.EnterScope()) tail = _tail;
        // Bounded: a wedged write must not stop this line from being written.
        try { tail.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
        using (_gate.EnterScope()) WriteLine(line);
    }

    private void WriteLine(string line)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(line);
            System.IO.Directory.CreateDirectory(_directory);
            var current = new FileInfo(_current);
            // Rolling happens when the next line would overflow. A 2,097,100-byte file plus a
            // 60-byte line makes 2,097,160, which exceeds 2,097,152 and rolls.
            if (current.Exists && current.Length + bytes.Length > MaximumBytes)
            {
                // Only one previous generation is kept, and its older content is lost. It is
                // deleted first because File.Move throws if the target exists.
                File.Delete(_previous);
                File.Move(_current, _previous);
            }
            using var handle = new FileStream(
                _current, new FileStreamOptions
                {
                    Mode = FileMode.Append,
                    Access = FileAccess.Write,
                    Share = FileShare.ReadWrite,
                });
            handle.Write(bytes);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Recognised and dropped: the thread that delivers log writes must survive the disk filling.
        }
    }
}
