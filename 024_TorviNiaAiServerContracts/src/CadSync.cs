/*
 * Records for a client's CAD receipt submission and the stored receipt linked to a job.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record CadClientReceiptRequest(
    Guid ReceiptId,
    string Kind,
    Guid LocalProjectId,
    long LocalRevision,
    string DocumentHash,
    string SourceHash,
    string FileHash);

public sealed record CadClientReceipt(Guid Id, Guid JobId, string Kind, DateTimeOffset RecordedAt);
