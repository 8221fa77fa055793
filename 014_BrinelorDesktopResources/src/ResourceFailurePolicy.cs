namespace Brinelor.Desktop.Resources;

/// <summary>Finds and classifies resource budget failures for presentation and retries.</summary>
public static class ResourceFailurePolicy
{
    /// <summary>The first budget failure in the exception or its inner chain, or null.</summary>
    public static ResourceBudgetException? FindResourceFailure(Exception? exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is ResourceBudgetException resource)
            {
                return resource;
            }
            if (current is AggregateException { InnerExceptions.Count: > 1 } aggregate)
            {
                return aggregate.InnerExceptions.Select(FindResourceFailure).FirstOrDefault(found => found is not null);
            }
        }
        return null;
    }

    /// <summary>
    /// Only a rejected memory budget is worth one more try: other reservations may have been
    /// released meanwhile. Probe, disk, handle and launch failures do not go away by waiting.
    /// </summary>
    public static bool CanRetry(Exception? exception) =>
        FindResourceFailure(exception)?.Reason == ResourceFailureReason.MemoryBudgetExceeded;

    /// <summary>
    /// Names what a memory failure is charged to: "MemoryPressure" when the system was under
    /// pressure at rejection, "MemoryExceeded" when the request was measured against a known
    /// remainder, otherwise "BudgetUnavailable".
    /// </summary>
    public static string MemoryAttribution(ResourceBudgetException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (exception.Diagnostic is { Pressure: not MemoryPressureLevel.Normal })
        {
            return "MemoryPressure";
        }
        return exception.RequiredBytes is not null && exception.AvailableBytes is not null
            ? "MemoryExceeded"
            : "BudgetUnavailable";
    }
}
