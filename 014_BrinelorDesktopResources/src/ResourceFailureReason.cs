namespace Brinelor.Desktop.Resources;

/// <summary>Why a resource budget check or a budgeted worker failed.</summary>
public enum ResourceFailureReason
{
    None,
    Unknown,
    MemoryBudgetExceeded,
    ProbeUnavailable,
    BelowMinimumMemory,
    DiskBudgetUnavailable,
    HandleLimitExceeded,
    LaunchFailure,
}
