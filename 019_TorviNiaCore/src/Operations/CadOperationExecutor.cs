/*
 * Supports a static partial executor that runs CAD operations: result and executor-configuration
 * records, plus helpers that place new objects on a workplane, move selected objects, map
 * operation reference names to object ids and track changed objects. The reference dictionary is
 * shared state: ResolveTargets reads it and AddReference writes it. Moves are committed as a
 * whole-document snapshot. Only objects that existed beforehand are counted as modified.
 */
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Operations;

public sealed record CadOperationExecutionResult(
    CadDocument Document,
    int CreatedCount,
    int ModifiedCount)
{
    /// <summary>
    /// Defaults to an empty ordinal dictionary, so reference names that differ only in case stay
    /// distinct.
    /// </summary>
    public IReadOnlyDictionary<string, Guid> ObjectReferences { get; init; }
        = new Dictionary<string, Guid>(StringComparer.Ordinal);

    public CadWorkplane Workplane { get; init; } = CadWorkplane.BuildPlate;
}

public sealed record CadNativeGeometryExecutors(
    CadOperationCancelableBooleanExecutor? Boolean = null,
    CadOperationCancelableProfileExecutor? Profile = null,
    CadOperationAdvancedExecutor? Advanced = null)
{
    public Func<CadAdvancedGeometryDefinition, CadObject, CancellationToken, CadOperationFailure?>?
        SupportDomain { get; init; }

    public CadNativeBrepExecutor? Brep { get; init; }

    public CadNativeBrepStageExecutor? BrepStages { get; init; }
}

/// <summary>
/// Executes typed AI operations while preserving stable CAD object identity.
/// </summary>
public static partial class CadOperationExecutor
{
    private static CadTransform CreateDefaultTransform(
        CadVector3 size,
        CadWorkplane workplane)
    {
        // Raises the position by half of size.Z (for example 5 for a height of 10), with no
        // rotation.
        var localOffset = new CadTransform(
            new CadVector3(0, 0, size.Z / 2),
            CadVector3.Zero,
            size);
        if (workplane == CadWorkplane.BuildPlate)
        {
            return localOffset;
        }

        // For other workplanes, the same local offset is mapped to world space and the workplane's
        // rotation is applied. Size is unchanged.
        return localOffset with
        {
            Position = CadWorkplaneService.LocalToWorld(
                workplane,
                new CadVector3(0, 0, size.Z / 2)),
            RotationDegrees = CadWorkplaneService.GetObjectRotationDegrees(workplane)
        };
    }
    private static void TranslateSelection(
        CadEditor editor,
        IReadOnlyCollection<Guid> targets,
        CadVector3 delta)
    {
        // The set collapses duplicate targets, so each object moves by delta only once.
        var ids = targets.ToHashSet();
        // All objects are replaced in one snapshot commit. Unselected objects pass through
        // unchanged.
        editor.CommitDocumentSnapshot(editor.Document.ReplaceObjects(
            editor.Document.Objects.Select(item => ids.Contains(item.Id)
                ? item with { Transform = item.Transform with { Position = item.Position + delta } }
                : item)));
    }

    private static Guid[] ResolveTargets(
        CadOperation operation,
        Dictionary<string, Guid> references)
    {
        return operation.TargetRefs.Select(reference =>
        {
            // One unknown or stale reference throws and aborts resolving the whole operation.
            if (!references.TryGetValue(reference, out var id))
                throw new InvalidDataException(
                    "操作 " + operation.Id + " 引用了不存在或已失效的对象：" + reference);

            return id;
        }).ToArray();
    }

    private static void AddReference(
        string reference,
        Guid id,
        IDictionary<string, Guid> references)
    {
        // A name that is already bound is rejected, even when it is bound to the same id.
        if (!references.TryAdd(reference, id))
            throw new InvalidDataException("结果引用重复：" + reference);
    }

    private static void MarkModified(
        IEnumerable<Guid> targets,
        HashSet<Guid> originalIds,
        HashSet<Guid> modifiedIds)
    {
        // Ids created during execution are not in originalIds, so they are never counted as
        // modified.
        foreach (var id in targets)
            if (originalIds.Contains(id)) modifiedIds.Add(id);
    }
}
