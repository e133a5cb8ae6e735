namespace Taltenor.Core.Presence;

/// Remembers what was handled, in arrival order, for a streaming channel
/// that re-delivers its buffer on every reconnect. The bound is eviction:
/// a key older than the last <c>limit</c> keys is admitted again.
public sealed class SeenOnce<TKey>(int limit = 200) where TKey : notnull
{
    private readonly int _limit = limit;
    private readonly HashSet<TKey> _seen = [];
    private readonly List<TKey> _order = [];

    /// Lets a failed handling try again on the next delivery instead of
    /// swallowing the only chance to record it.
    public void Forget(TKey key)
    {
        if (!_seen.Remove(key)) return;
        // A key sits in _order at most once, because Admit appends only when _seen.Add succeeded.
        _order.RemoveAll(item => EqualityComparer<TKey>.Default.Equals(item, key));
    }

    /// True once per key. Keys that fall out of the limit are forgotten, so a
    /// key older than the last <c>limit</c> admits again — bounded memory in
    /// place of a watermark, which does not survive a reconnect that replayed
    /// the buffer out of order.
    public bool Admit(TKey key)
    {
        if (!_seen.Add(key)) return false;

        _order.Add(key);
        if (_order.Count > _limit)
        {
            // The oldest key is evicted first. With limit 200, the 201st new key drops the first
            // one, which then admits again. A limit of 0 evicts each key as soon as it is added.
            _seen.Remove(_order[0]);
            _order.RemoveAt(0);
        }

        return true;
    }
}
