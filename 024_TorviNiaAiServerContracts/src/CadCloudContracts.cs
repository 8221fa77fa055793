/*
 * Immutable records describing CAD cloud projects and their revisions, where each revision links
 * to a project and an optional parent revision by Guid.
 */
using System.Text.Json;

namespace TorviNia.AiServer.Contracts;

public sealed record CadCloudRevisionRequest(Guid RevisionId, Guid JobId, Guid? ParentRevisionId);

public sealed record CadCloudProject(Guid Id, long Version, Guid? HeadRevisionId, string HeadHash, DateTimeOffset CreatedAt)
{
    public Guid? LifecycleId { get; init; }

    public DateTimeOffset? RetentionUntil { get; init; }

    public string LifecycleState { get; init; }
}

/// <summary>
/// Graph and Manifest hold raw JSON as JsonElement values, which is why System.Text.Json is
/// imported.
/// </summary>
public sealed record CadCloudRevision(
    Guid ProjectId,
    Guid Id,
    Guid JobId,
    Guid? ParentRevisionId,
    string SourceHash,
    string RevisionHash,
    JsonElement Graph,
    JsonElement Manifest,
    DateTimeOffset CreatedAt);

/// <summary>
/// Same fields as CadCloudRevision, minus ProjectId, Graph and Manifest.
/// </summary>
public sealed record CadCloudRevisionSummary(
    Guid Id,
    Guid JobId,
    Guid? ParentRevisionId,
    string SourceHash,
    string RevisionHash,
    DateTimeOffset CreatedAt);

/// <summary>
/// The expected fields match the types of CadCloudProject's Version, HeadRevisionId and HeadHash.
/// </summary>
public sealed record CadCloudHeadRequest(Guid RevisionId, long ExpectedVersion, Guid? ExpectedHeadRevisionId, string ExpectedHeadHash);
