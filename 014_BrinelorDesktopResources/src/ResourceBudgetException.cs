namespace Brinelor.Desktop.Resources;

/// <summary>
/// Raised when a stage cannot get the memory or other resources it needs. The byte figures and the
/// diagnostic stay null when the failure was not a measured budget check.
/// </summary>
public sealed class ResourceBudgetException : InvalidOperationException
{
    public ResourceBudgetException(
        ResourceFailureReason reason,
        string stage,
        long? requiredBytes = null,
        long? availableBytes = null,
        ResourceBudgetDiagnostic? diagnostic = null,
        Exception? innerException = null)
        : base($"Resource budget failure in {stage}: {reason}.", innerException)
    {
        Reason = reason;
        Stage = stage;
        RequiredBytes = requiredBytes;
        AvailableBytes = availableBytes;
        Diagnostic = diagnostic;
    }

    public ResourceFailureReason Reason { get; }

    public string Stage { get; }

    public long? RequiredBytes { get; }

    public long? AvailableBytes { get; }

    /// <summary>The figures seen by the check that rejected the request, taken at that moment.</summary>
    public ResourceBudgetDiagnostic? Diagnostic { get; }
}
