/*
 * Immutable records for CAD project uploads, stored cloud files, a project's file head and a
 * file-accept request.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record CadProjectUpload(
    Guid Id,
    Guid ProjectId,
    Guid ModelRevisionId,
    long ModelHeadVersion,
    string FileName,
    long SizeBytes,
    string Sha256,
    string State,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Init-only and outside the constructor, so it stays null unless an object initializer sets
    /// it.
    /// </summary>
    public DateTimeOffset? RetentionUntil { get; init; }
}

public sealed record CadCloudFile(
    Guid Id,
    Guid ProjectId,
    Guid ModelRevisionId,
    long ModelHeadVersion,
    string FileName,
    long SizeBytes,
    string Sha256,
    Guid DocumentId,
    long DocumentRevision,
    string DocumentHash,
    string SourceHash,
    DateTimeOffset CreatedAt)
{
    public DateTimeOffset? RetentionUntil { get; init; }
}

public sealed record CadCloudFileHead(Guid ProjectId, long Version, Guid? FileId, string? FileHash);

/// <summary>
/// The Expected fields pair with the Version, FileId and FileHash of CadCloudFileHead.
/// </summary>
public sealed record CadCloudFileAccept(Guid FileId, long ExpectedVersion, Guid? ExpectedFileId, string? ExpectedFileHash);
