/*
 * Records that describe a saved CAD project: its document, an authoring context (coordinate frame,
 * reference workspace, hole evaluation version) and a source version. Factory methods supply two
 * defaults. The legacy compatibility one uses an unspecified frame, a generic workspace and hole
 * evaluation version 0. The new-project one uses a centered build-plate frame and version 1.
 * Source and business metadata on the snapshot are kept out of JSON serialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Models;

public sealed record CadReferenceWorkspaceSnapshot(
    CadReferenceWorkspaceMode Mode,
    string DisplayName,
    double? Width,
    double? Depth,
    double? Height,
    string? SourceId = null,
    string? SourceFingerprint = null)
{
    /// <summary>
    /// True only when all three dimensions are present; for example, width 200, depth 200 and a
    /// null height give false.
    /// </summary>
    public bool IsBounded => Width is not null && Depth is not null && Height is not null;

    public static CadReferenceWorkspaceSnapshot CreateGeneric()
    {
        return new CadReferenceWorkspaceSnapshot(
            CadReferenceWorkspaceMode.Generic,
            "通用工作区",
            Width: null,
            Depth: null,
            Height: null,
            SourceId: null,
            SourceFingerprint: null);
    }
}

public sealed record CadProjectAuthoringContext(
    CadCoordinateFrame CoordinateFrame,
    CadReferenceWorkspaceSnapshot ReferenceWorkspace)
{
    /// <summary>
    /// Stays 1 unless set at construction; of the factories, only CreateLegacyCompatibility sets it
    /// to 0.
    /// </summary>
    public int HoleEvaluationVersion { get; init; } = 1;

    public static CadProjectAuthoringContext CreateLegacyCompatibility()
    {
        return new CadProjectAuthoringContext(
            CadCoordinateFrame.UnspecifiedLegacyV1,
            CadReferenceWorkspaceSnapshot.CreateGeneric())
        {
            HoleEvaluationVersion = 0
        };
    }

    public static CadProjectAuthoringContext CreateNewProject()
    {
        return new CadProjectAuthoringContext(
            CadCoordinateFrame.CenteredBuildPlateV1,
            CadReferenceWorkspaceSnapshot.CreateGeneric());
    }
}

public sealed record CadProjectSnapshot(
    CadDocument Document,
    CadProjectAuthoringContext AuthoringContext,
    int SourceVersion = 0)
{
    /// <summary>
    /// System.Text.Json skips these ignored properties on both write and read, so a deserialized
    /// snapshot has them null or empty.
    /// </summary>
    [JsonIgnore]
    public string? SourceFormatFamily { get; init; }

    [JsonIgnore]
    public string? SourceEncoding { get; init; }

    [JsonIgnore]
    public int? SourceContainerVersion { get; init; }

    [JsonIgnore]
    public CadProjectBusinessMetadata? BusinessMetadata { get; init; }

    [JsonIgnore]
    public string? ReadOnlyReason { get; init; }

    /// <summary>
    /// Wraps a bare document in the legacy context with SourceVersion 0.
    /// </summary>
    public static CadProjectSnapshot CreateCompatibility(CadDocument document)
    {
        return new CadProjectSnapshot(
            document,
            CadProjectAuthoringContext.CreateLegacyCompatibility(),
            SourceVersion: 0);
    }
}

/// <summary>
/// Extensions maps string keys to raw JSON values, or is null when none are given.
/// </summary>
public sealed record CadProjectBusinessMetadata(
    string Name,
    Guid? OriginProjectId,
    IReadOnlyDictionary<string, JsonElement>? Extensions = null);
