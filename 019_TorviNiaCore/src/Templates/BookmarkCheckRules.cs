/*
 * Exposes the predicate rule number, which is 1 unless UseForTests has set an override on the
 * current async flow; disposing the returned handle puts the earlier override back.
 */
using System.Threading;

namespace TorviNia.Core.Templates;

/// <summary>Compiled predicate version: a data producer, never a capability switch.</summary>
public static class BookmarkCheckRules
{
    public static int Current => Override.Value ?? 1;

    public static IDisposable UseForTests(int rule)
    {
        var before = Override.Value;
        Override.Value = rule;
        // The prior value is captured, so nested overrides unwind correctly when disposed in
        // reverse order.
        return new Restore(() => Override.Value = before);
    }

    private static readonly AsyncLocal<int?> Override = new();

    private sealed class Restore : IDisposable
    {
        private readonly Action action;
        public Restore(Action action) => this.action = action;
        public void Dispose() => action();
    }
}
