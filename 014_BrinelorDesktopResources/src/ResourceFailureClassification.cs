namespace Brinelor.Desktop.Resources;

/// <summary>What <see cref="ResourceFailurePolicy.Classify"/> found: the budget reason (None when the
/// failure was no budget failure) and whether one more try may succeed.</summary>
public sealed record ResourceFailureClassification(
    ResourceOperation Operation,
    ResourceFailureReason Reason,
    bool IsRetryable);
