/*
 * Immutable record of memory figures whose pressure level and reclaimable bytes are set only by
 * initializers; IsUnderPressure reads and writes that same level.
 */
namespace Brinelor.Desktop.Resources;

public sealed record ResourceBudgetSnapshot(
    long InstalledBytes,
    long AvailablePhysicalBytes,
    long GroupUsedBytes,
    long? AvailableCommitBytes = null,
    long? ProcessLimitAvailableBytes = null)
{
    public bool IsUnderPressure
    {
        get => MemoryPressure != MemoryPressureLevel.Normal;
        // True stores Elevated and false stores Normal; both properties write MemoryPressure, so
        // whichever initializer runs later wins.
        init => MemoryPressure = value ? MemoryPressureLevel.Elevated : MemoryPressureLevel.Normal;
    }

    public MemoryPressureLevel MemoryPressure { get; init; }

    public long ReclaimablePhysicalBytes { get; init; }

    public bool UsesVirtualMemoryAdmission { get; init; }
}
