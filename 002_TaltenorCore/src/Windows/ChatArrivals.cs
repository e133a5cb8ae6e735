namespace Taltenor.Core.Windows;

/// <summary>
/// Remembers which message rows a thread has already shown, and decides which ones are arriving now,
/// so the renderer only animates what is new. A whole history loading, or a real message with a
/// file replacing the pending copy that just left, settles in silently.
/// </summary>
public sealed class ChatArrivals
{
    private readonly List<(string Author, DateTimeOffset At)> _settled = [];
    private HashSet<string>? _seen;
    private Dictionary<string, string> _lastAuthors = new(StringComparer.Ordinal);

    /// <summary>The row ids that are new since the last call, in list order.</summary>
    public IReadOnlyList<string> Next(IReadOnlyList<ChatThreadRow> rows, DateTimeOffset now)
    {
        var ids = rows.Select(row => row.Id).ToList();
        var seen = _seen;
        // A null set means no call has happened yet. An empty thread on the first call still
        // leaves an empty, non-null set, so rows added later do animate.
        if (seen is null)
        {
            _seen = new HashSet<string>(ids, StringComparer.Ordinal);
            return []; // nothing was shown before this one - the whole thread settles in silently
        }

        var arriving = new HashSet<string>(ids, StringComparer.Ordinal);

        // A pending row that was on screen and is now gone: remember who it was, so the real
        // message replacing it within a second does not arrive a second time.
        _settled.RemoveAll(entry => (now - entry.At).TotalSeconds > 1.0);
        // Only ids from the previous call are walked, with authors recorded by that same call, so
        // a pending row that appears and vanishes between two calls leaves no entry.
        foreach (var id in seen)
        {
            if (!arriving.Contains(id) && IsPendingId(id) && _lastAuthors.TryGetValue(id, out var author))
            {
                _settled.Add((author, now));
            }
        }

        var appended = new List<string>();
        foreach (var row in rows)
        {
            if (seen.Contains(row.Id))
            {
                continue;
            }

            var hasFile = row.Message.Attachment is not null || row.Message.Attachments is not null;
            if (!row.IsPending && hasFile)
            {
                // Matching goes by author alone and takes the oldest entry for that author. Each
                // arriving row uses up at most one entry.
                var match = _settled.FindIndex(entry => entry.Author == row.Message.AuthorIdentity);
                if (match >= 0)
                {
                    _settled.RemoveAt(match); // the promised message arrived - do not re-animate
                    continue;
                }
            }

            appended.Add(row.Id);
        }

        // The set is replaced, not merged, so an id that drops out and later returns counts as
        // arriving again.
        _seen = arriving;
        _lastAuthors = PendingAuthors(rows);
        return appended;
    }

    private static Dictionary<string, string> PendingAuthors(IReadOnlyList<ChatThreadRow> rows)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows.Where(row => row.IsPending))
        {
            result.TryAdd(row.Id, row.Message.AuthorIdentity);
        }

        return result;
    }

    private static bool IsPendingId(string id) =>
        id.StartsWith("local-", StringComparison.Ordinal) || id.StartsWith("temp-", StringComparison.Ordinal);
}
