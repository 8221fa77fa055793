/*
 * Holds an immutable record of a local CAD project: a working spec next to a saved spec,
 * timestamps, a dirty reason and optional tokens for saved locations, snapshots and cloud export.
 * The computed members choose which token and file name go to the cloud, build a display name and
 * supply a fallback object count. Only the two cloud members are excluded from JSON serialization.
 */
namespace Brinelor.Desktop.AiCad;

using System.Text.Json.Serialization;

public sealed record AiCadLocalProject(
    string ProjectId,
    string FileName,
    Models.AiCadModelSpec Spec,
    Models.AiCadModelSpec SavedSpec,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SavedAt,
    AiCadDirtyReason Dirty,
    string? DesignId,
    int? FromVersion,
    DateTimeOffset? SaveFailedAt)
{
    public string? SavedLocationToken { get; init; }

    public string? SnapshotToken { get; init; }

    public int? ActualObjectCount { get; init; }

    public Guid? DocumentId { get; init; }

    public string? DraftSnapshotToken { get; init; }

    public string? UndoSnapshotToken { get; init; }

    public string? DraftSnapshotGeneration { get; init; }

    public string? UndoSnapshotGeneration { get; init; }

    public string? OwnerScope { get; init; }

    public AiCadSavedProjectLink? SavedDesignLink { get; init; }

    public TorviNia.AiServer.Contracts.CadCloudFileHead? CloudFileHead { get; init; }

    public DateTimeOffset? LastEditedAt { get; init; }

    public string? CloudExportToken { get; init; }

    public string? CloudExportSha256 { get; init; }

    public string? SavedSha256 { get; init; }

    /// <summary>
    /// The export token wins when present. Otherwise the saved location is used only if it is not a
    /// desktop archive, so a local archive path never serves as the cloud token.
    /// </summary>
    [JsonIgnore]
    public string? CloudFileToken => CloudExportToken ??
                                     (SavedLocationToken is null ||
                                      AiCadProjectStore.IsDesktopArchive(SavedLocationToken)
                                         ? null
                                         : SavedLocationToken);

    /// <summary>
    /// A desktop archive keeps its name but takes the .selritia extension for upload, so "part.x"
    /// becomes "part.selritia".
    /// </summary>
    [JsonIgnore]
    public string CloudFileName => AiCadProjectStore.IsDesktopArchive(FileName)
        ? Path.ChangeExtension(FileName, ".selritia")
        : FileName;

    /// <summary>
    /// Non-archive names lose every ".selritia" occurrence, not only a trailing one.
    /// </summary>
    public string DisplayName => AiCadProjectStore.IsDesktopArchive(FileName)
        ? Path.GetFileNameWithoutExtension(FileName)
        : FileName.Replace(".selritia", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// With no recorded count, an Empty spec counts as 0 objects and any other spec counts as 1.
    /// </summary>
    public int ObjectCount => ActualObjectCount ?? (Spec.Type is Models.AiCadShapeType.Empty ? 0 : 1);
}

/// <summary>
/// Version is nullable, so a link can name a design without pinning a version.
/// </summary>
public sealed record AiCadSavedProjectLink(string DesignId, int? Version);
