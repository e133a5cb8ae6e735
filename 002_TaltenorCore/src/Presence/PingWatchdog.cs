namespace Taltenor.Core.Presence;

/// The count of unanswered pings and the rule that ends them: ticking sends
/// a ping, and hearing from the server resets the count.
public struct PingWatchdog
{
    /// Two unanswered pings and then a reconnect: a half-dead link is
    /// discovered within two intervals rather than never.
    public const int MaximumUnanswered = 2;

    private int _unanswered;

    /// The connection's in-flight pings since the server was last heard from.
    public int Unanswered { get => _unanswered; private set => _unanswered = value; }

    /// What the tick did, so the sender can say what it transmitted.
    public enum Action
    {
        Ping,
        Reconnect,
    }

    /// One heartbeat tick: pings while the server is being heard from,
    /// reconnects once it has stopped answering.
    public Action Tick()
    {
        // With the limit of 2, ticks one and two ping and the third reconnects. The count stays at
        // 2 without growing, so every later tick also reconnects until HeardFromServer resets it.
        if (Unanswered >= MaximumUnanswered) return Action.Reconnect;
        Unanswered += 1;
        return Action.Ping;
    }

    /// Any frame from the server is proof the link is alive.
    public void HeardFromServer() => Unanswered = 0;
}
