/*
 * Immutable record describing the delivery of a job candidate against a baseline snapshot.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record CadDelivery(
    string? DeliveryId,
    string? JobId,
    string? CandidateId,
    string? CandidateContentHash,
    CadExecutionBinding? ExecutionBinding,
    CadSnapshotIdentity? Baseline,
    string? Policy);
