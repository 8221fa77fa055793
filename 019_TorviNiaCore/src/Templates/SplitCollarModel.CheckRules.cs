/*
 * Gives the check rule number, which is 1 unless a test overrides it for the current async flow.
 */
namespace TorviNia.Core.Templates;

public static class SplitCollarCheckRules
{
    private static readonly AsyncLocal<int?> Override = new();

    public static int Current => Override.Value ?? 1;

    public static IDisposable UseForTests(int rule)
    {
        var before = Override.Value;
        Override.Value = rule;
        // Dispose puts back the earlier value, null included, so Current can fall back to 1.
        return new Restore(() => Override.Value = before);
    }

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
