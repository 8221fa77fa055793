/*
 * Immutable record pairing a phase name and rejection condition text with a memory pressure level
 * and byte counts; the nullable counts may be left unset.
 */
namespace Brinelor.Desktop.Resources;

public sealed record ResourceBudgetDiagnostic(
    string Phase,
    MemoryPressureLevel Pressure,
    long OrdinaryAvailableBytes,
    long? ReservedBytes,
    long? InteractiveReservedBytes,
    long AvailablePhysicalBytes,
    long ReclaimablePhysicalBytes,
    long GroupUsedBytes,
    long? AvailableCommitBytes,
    long? ProcessLimitAvailableBytes,
    string RejectionCondition);
