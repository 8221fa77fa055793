namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// Test-only seam for the evaluator: while a failure is requested in the current async flow, every
/// evaluation throws it at its start (so the evaluator's internal-error path runs) and no result is
/// cached. Disposing the returned value restores the previous request.
/// </summary>
public static class CookieCutterTestFixtures
{
    private static readonly AsyncLocal<Exception?> Failure = new();

    public static IDisposable FailEvaluation(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var before = Failure.Value;
        Failure.Value = failure;
        return new Restore(() => Failure.Value = before);
    }

    public static bool HasOverride => Failure.Value is not null;

    public static void ThrowIfRequested()
    {
        if (Failure.Value is { } failure) throw failure;
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        private Action? _restore = restore;
        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }
}
