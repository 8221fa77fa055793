/*
 * Immutable state of one transfer spanning several upload items.
 */
namespace PriraFen.Core.Transfers;

/// <summary>
/// Starts Prepared, epoch zero, OwnerStopped true; record equality compares ItemIds by array
/// reference.
/// </summary>
public sealed record TransferOperation(Guid Id, Guid[] ItemIds, string Purpose, string BusinessKey,
                                       UploadPhase Phase = UploadPhase.Prepared, string? Executor = null, string? SystemTaskId = null,
                                       long OwnerEpoch = 0, bool OwnerStopped = true, DateTimeOffset? DispatchedAt = null,
                                       DateTimeOffset? Deadline = null, string? Receipt = null, string? Error = null);
