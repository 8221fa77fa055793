/*
 * Records the inputs a CAD slice was made from, such as project, items, hashes, pose, output
 * options, target profile and revision, along with optional workspace object bindings. Computed
 * properties read mode flags from the OutputOptions text and merge both binding fields into one id
 * sequence.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record CadSliceSource(
    int Version,
    Guid ProjectId,
    IReadOnlyList<Guid> ItemIds,
    string RelevantSourceSha256,
    string PoseSource,
    string OutputOptions,
    string TargetProfileId,
    string StlSha256,
    long SourceRevision)
{
    public Guid? WorkspaceObjectId { get; init; }
    public IReadOnlyList<Guid> WorkspaceObjectIds { get; init; }
    public IReadOnlyList<string> ItemStlSha256 { get; init; }

    /// <summary>
    /// Ordinal, case-sensitive prefix test, so "Separate;" is not itemized.
    /// </summary>
    public bool IsItemized => OutputOptions.StartsWith("separate;", StringComparison.Ordinal);
    public bool IsAccentSplit => OutputOptions.EndsWith(";accent", StringComparison.Ordinal);

    public IEnumerable<Guid> BoundWorkspaceObjectIds
    {
        get
        {
            // The single id is yielded first and skipped when null or Guid.Empty.
            if (WorkspaceObjectId is { } workspaceObjectId && workspaceObjectId != Guid.Empty)
            {
                yield return workspaceObjectId;
            }

            if (WorkspaceObjectIds is null)
            {
                yield break;
            }

            // Empty ids are skipped but duplicates are kept: single A with list [Empty, A] yields
            // A twice.
            foreach (var id in WorkspaceObjectIds)
            {
                if (id != Guid.Empty)
                {
                    yield return id;
                }
            }
        }
    }
}
