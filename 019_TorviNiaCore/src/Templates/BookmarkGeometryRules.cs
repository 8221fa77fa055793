/*
 * Reports the current geometry rule, the set of known rules and an epoch derived from both.
 * Without a test override the rule is 1, only 1 is known and the epoch is 0. UseForTests installs
 * a table on the current async flow and returns a handle that restores the previous table.
 */
using System.Threading;

namespace TorviNia.Core.Templates;

/// <summary>Compiled geometry rules and the declaration-file epoch.</summary>
public static class BookmarkGeometryRules
{
    public static int Current => Override.Value?.Current ?? 1;

    public static bool IsKnown(int rule) =>
        Override.Value is { } table ? table.Known.Contains(rule) : rule == 1;

    /// <summary>
    /// Sorting the known rules first makes the epoch independent of set order; for example, current
    /// 2 with known {3,2} hashes 2 and "2,3". HashCode.Combine is seeded per process, so the value
    /// is not stable across runs.
    /// </summary>
    public static int Epoch => Override.Value is not { } table
        ? 0
        : HashCode.Combine(
            table.Current,
            string.Join(',', table.Known.Order()));

    public static IDisposable UseForTests(int current, IReadOnlyList<int> known)
    {
        ArgumentNullException.ThrowIfNull(known);
        var before = Override.Value;
        // Current is appended so it always counts as known, and the set drops duplicates.
        Override.Value = new Table(current, known.Append(current).ToHashSet());
        return new Restore(() => Override.Value = before);
    }

    private static readonly AsyncLocal<Table?> Override = new();

    private sealed record Table(int Current, IReadOnlySet<int> Known);
    private sealed class Restore : IDisposable
    {
        private readonly Action action;
        public Restore(Action action) => this.action = action;
        public void Dispose() => action();
    }
}
