namespace TorviNia.Core.Templates;

// One place owns the geometry rule that signatures are stamped with.
// Change the rule here, stamps from now on and the Manager's validation
// follow it, while every rule stamped on a production door stays reconstructible.
public static class HandStampGeometryRules
{
    private static readonly AsyncLocal<Table?> Override = new();

    /// <summary>
    /// Without a test override, rule 3 is both current and the only known rule.
    /// </summary>
    public static int Current => Override.Value?.Current ?? 3;

    public static bool IsKnown(int rule)
    {
        Table? table = Override.Value;
        return table is null ? rule == 3 : table.Known.Contains(rule);
    }

    // Lets a long loop notice the seam changing under it.
    public static int Epoch
    {
        get
        {
            Table? table = Override.Value;
            // Known is ordered before joining, so equal sets always give the same epoch.
            return table is null
                ? 0
                : HashCode.Combine(table.Current, string.Join(',', table.Known.Order()));
        }
    }

    // The one door the test drives the rule through.
    public static IDisposable UseForTests(int current, IReadOnlyList<int> known)
    {
        ArgumentNullException.ThrowIfNull(known);
        Table? before = Override.Value;
        // Later rules are always added to the known set, so the rule a test makes current always
        // passes IsKnown.
        Override.Value = new Table(current, known.Append(current).ToHashSet());
        // Disposing restores the override seen before this call, so nested scopes unwind in
        // reverse order; AsyncLocal keeps the override inside the current async flow.
        return new Restore(() => Override.Value = before);
    }

    private sealed record Table(int Current, IReadOnlySet<int> Known);

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
