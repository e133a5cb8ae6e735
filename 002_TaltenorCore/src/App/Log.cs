using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Taltenor.Core.App;

/// <summary>
/// Taltenor's own log, shared by every platform.
/// </summary>
public static class Log
{
    /// <summary>What an observable problem is <i>about</i>. Contributor facing, and a closed set.</summary>
    public enum Category
    {
        App, Call, Auth, Presence, Audio, Share, Link
    }

    /// <summary>
    /// Something observers <b>subscribe</b> to instead of <c>Core</c> depending on them.
    /// </summary>
    public static Action<Category, string>? Observer { get; set; }

    public static void App(string message) => Write(Category.App, message);
    public static void Call(string message) => Write(Category.Call, message);
    public static void Auth(string message) => Write(Category.Auth, message);
    public static void Presence(string message) => Write(Category.Presence, message);
    public static void Audio(string message) => Write(Category.Audio, message);
    public static void Share(string message) => Write(Category.Share, message);
    public static void Link(string message) => Write(Category.Link, message);

    /// <summary>
    /// Scrubs the message, hands it to the observer and queues it for the log file.
    /// </summary>
    public static void Write(Category category, string message)
    {
        // Scrub before anything else, so neither the observer nor the file ever receives the
        // unmasked message.
        var redacted = Redaction.Scrub(message);
        Observer?.Invoke(category, redacted);
        // Only queues the line; the disk write happens later, so callers never wait on I/O.
        File.Append(category, redacted);
    }

    /// <summary>The lower case first field every log line carries, forever.</summary>
    public static string RawValue(Category category) => category switch
    {
        Category.App => "app",
        Category.Call => "call",
        Category.Auth => "auth",
        Category.Presence => "presence",
        Category.Audio => "audio",
        Category.Share => "share",
        Category.Link => "link",
        _ => throw new ArgumentOutOfRangeException(nameof(category)),
    };

    public static string Directory => LogFile.Directory;
    /// <summary>
    /// Takes the file name from the current file, so after UseDebugFile this reports the debug
    /// file's name.
    /// </summary>
    public static string FilePath => Path.Combine(LogFile.Directory, Path.GetFileName(File.CurrentPath));

    public static Task FlushAsync() => File.FlushAsync();

    /// <summary>
    /// Switches to the separate debug log file.
    /// </summary>
    public static void UseDebugFile() => File = new LogFile(LogFile.Directory, name: "taltenor-debug");

    // MARK: Writing

    /// <summary>Writes at once, after waiting briefly for pending writes, so the line lands before the process dies.</summary>
    public static void Fatal(Category category, string message)
    {
        var redacted = Redaction.Scrub(message);
        Observer?.Invoke(category, redacted);
        // Unlike Write, this does not go through the queue. The line is on disk when the call
        // returns.
        File.AppendNow(category, redacted);
    }

    /// <summary>
    /// The exception's type and HRESULT <i>and its place</i>, followed by up to three inner exceptions.
    /// </summary>
    public static string Describe(Exception error)
    {
        // X8 prints the HRESULT as eight hex digits in two's complement, so -2147024894 becomes
        // 0x80070002.
        var builder = new StringBuilder(error.GetType().Name).Append(
            CultureInfo.InvariantCulture, $" (0x{error.HResult:X8})");
        builder.Append(FailurePlace(error));
        var inner = error.InnerException;
        // At most three inner exceptions are described; anything deeper is silently left out.
        for (var depth = 0; inner != null && depth < 3; depth++, inner = inner.InnerException)
        {
            builder.Append(CultureInfo.InvariantCulture,
                $"; inner {inner.GetType().Name} (0x{inner.HResult:X8}){FailurePlace(inner)}");
        }
        return builder.ToString();
    }

    /// <summary>
    /// The first method names of the stack trace, callee &lt; caller, with the file path after
    /// <c> in </c> dropped.
    /// </summary>
    public static string FailurePlace(Exception error, int frames = 6)
    {
        // An exception that was never thrown has no stack trace, so this yields no frames and an
        // empty place.
        var trace = error.StackTrace ?? "";
        var names = trace.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.StartsWith("at ", StringComparison.Ordinal))
            .Select(line => line[3..].Split(" in ", 2)[0]).Take(frames).ToArray();
        // The leading space lets callers append the result straight after the HRESULT.
        return names.Length == 0 ? "" : " at " + string.Join(" < ", names);
    }

    // MARK: File

    /// <summary>The single destination every write goes to — swap it in tests and for diagnostics.</summary>
    private static LogFile File = new(LogFile.Directory);

    /// <summary><see cref="File"/> points somewhere else <b>only while the returned value lives</b>.</summary>
    internal static IDisposable RedirectFileForTests(string directory)
    {
        // The previous file is captured at redirect time, so nested redirects must be disposed in
        // reverse order to restore correctly.
        var real = File;
        File = new LogFile(directory);
        return new Restore(() => File = real);
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
