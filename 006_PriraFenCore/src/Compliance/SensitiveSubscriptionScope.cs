/*
 * Holds keyed subscriptions that live only while a cancellation token is uncancelled. Cancelling
 * the token or disposing the scope disposes all of them. A lock guards the dictionary and the
 * closed flag.
 */
namespace PriraFen.Core.Compliance;

public sealed class SensitiveSubscriptionScope : IDisposable
{
    private readonly CancellationToken token;
    private readonly CancellationTokenRegistration registration;
    private bool closed;
    private readonly object sync = new();
    private readonly Dictionary<string, IDisposable> subscriptions = new();

    public SensitiveSubscriptionScope(CancellationToken token)
    {
        this.token = token;
        // If the token is already cancelled, Register runs Dispose at once, so the scope starts
        // closed.
        registration = token.Register(Dispose);
    }

    public bool IsActive { get { lock (sync) return !closed && !token.IsCancellationRequested; } }

    public bool Replace(string key, Func<IDisposable>? create)
    {
        lock (sync)
        {
            if (closed || token.IsCancellationRequested) return false;
            // The old subscription for the key is disposed first. A null create just removes the
            // key.
            if (subscriptions.Remove(key, out var old)) old.Dispose();
            if (create == null) return true;
            var replacement = create();
            // The token may cancel while create runs, and this check disposes a replacement that
            // would otherwise outlive the scope.
            if (closed || token.IsCancellationRequested) { replacement.Dispose(); return false; }
            subscriptions[key] = replacement;
            return true;
        }
    }

    public void Dispose()
    {
        IDisposable[] old;
        lock (sync)
        {
            // Later calls return at once, so dispose work happens only once.
            if (closed) return;
            closed = true;
            old = subscriptions.Values.ToArray();
            subscriptions.Clear();
        }
        // Subscriptions are disposed outside the lock. Failures are collected so each one is still
        // disposed, and they are then thrown together.
        registration.Unregister();
        List<Exception>? errors = null;
        foreach (var subscription in old)
        {
            try { subscription.Dispose(); } catch (Exception e) { (errors ??= []).Add(e); }
        }
        if (errors != null) throw new AggregateException(errors);
    }
}
