/*
 * Tracks whether sensitive capabilities may run and hands out tokens that cancel when the state
 * changes. Publish swaps the state and token source under the lock, then cancels the old source
 * and raises Changed outside it.
 */
namespace PriraFen.Core.Compliance;

public sealed record SensitiveCapabilityState(bool Initialized, bool Consent, bool Visitor, bool LoginPending)
{
    public bool IsAllowed => Initialized && Consent && !Visitor && !LoginPending;
}

public sealed class SensitiveCapabilityPolicy : ISensitiveCapabilityPolicy
{
    private bool enforce;
    private readonly object sync = new();
    private SensitiveCapabilityState state = new(false, false, false, false);
    private CancellationTokenSource generation = new();
    public SensitiveCapabilityPolicy(bool enforce) { this.enforce = enforce; }
    public event Action? Changed;
    public bool IsAllowed { get { lock (sync) return !enforce || state.IsAllowed; } }
    /// <summary>
    /// When enforcing but not allowed, the token comes already cancelled, and without enforcement
    /// it never cancels.
    /// </summary>
    public CancellationToken CaptureToken() { lock (sync) return !enforce ? CancellationToken.None : state.IsAllowed ? generation.Token : new CancellationToken(true); }
    public void Publish(SensitiveCapabilityState next)
    {
        CancellationTokenSource old;
        lock (sync)
        {
            // Record equality skips identical states, so tokens survive a repeat publish.
            if (state == next) return;
            state = next;
            old = generation;
            generation = new CancellationTokenSource();
        }
        try { old.Cancel(); } catch (AggregateException) { }
        // Handlers run one by one, so one that throws does not stop the rest.
        foreach (var handler in Changed?.GetInvocationList() ?? Array.Empty<Delegate>())
            try { ((Action)handler)(); } catch { }
    }
}
