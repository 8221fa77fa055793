/*
 * Immutable records for CAD design library items, pages, associations, edits and storage figures;
 * they hold data only.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record CadDesignLibraryItem(
    string Id,
    Guid? ProjectId,
    Guid? SessionId,
    Guid? TaskId,
    Guid? JobId,
    string Title,
    string State,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? ExpiresAt,
    Guid? FileId,
    bool AcceptedFile,
    bool Partial,
    string ThumbnailHash,
    bool Active);

public sealed record CadDesignLibraryPage(
    IReadOnlyList<CadDesignLibraryItem> Items,
    string? Next);

/// <summary>
/// Item is nullable, so an association can carry a State without an item.
/// </summary>
public sealed record CadDesignLibraryAssociation(
    string State,
    CadDesignLibraryItem? Item);

/// <summary>
/// Both members default to null, so an edit can set either, both or neither.
/// </summary>
public sealed record CadDesignLibraryEdit(
    string? Title = null,
    bool? Hidden = null);

public sealed record CadDesignStorage(
    long UsedBytes,
    long PendingBytes,
    long ReclaimingBytes,
    long? LimitBytes,
    long MaximumFileBytes,
    int RetentionDays)
{
    /// <summary>
    /// These init-only properties sit outside the positional constructor, so they are set by object
    /// initializer and default to zero or null when omitted.
    /// </summary>
    public int ProjectCount { get; init; }
    public int ReservedProjectCount { get; init; }
    public int? MaxProjects { get; init; }
    public DateTimeOffset? NextExpiryAt { get; init; }
    public int PolicyVersion { get; init; }
}
