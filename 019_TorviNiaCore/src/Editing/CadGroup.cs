/*
 * Manages a hierarchy of logical groups over a CAD document's objects and edits each group as one
 * unit. CadGroupHierarchy follows parent links to rank groups by depth, to validate the tree, and
 * to map each object to the deepest group that holds it. Validate sets two rules that depth
 * ordering relies on: a child's members are a subset of its parent's, and the groups holding any
 * one object form a single ancestor chain. CadGroupService looks up members, rejects edits to
 * locked groups, passes transforms on to CadSelectionTransformService, and rebuilds the group list
 * after objects are removed or detached. CadMeasurementService is separate and only reads objects.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Editing;

public static class CadGroupHierarchy
{
    /// <summary>
    /// This is the number of levels counting the group itself, so a group may have at most 15
    /// ancestors before Ancestors throws.
    /// </summary>
    public const int MaximumDepth = 16;

    /// <summary>
    /// Looks for a group whose members match the selection exactly: the counts are equal and every
    /// member is selected. If several groups match, the shallowest one wins. Returns null when
    /// nothing matches.
    /// </summary>
    public static CadGroup? FindWholeGroup(CadDocument document, IReadOnlyCollection<Guid> selection)
    {
        HashSet<Guid> selected = selection.ToHashSet();
        Dictionary<Guid, CadGroup> byId = document.Groups.ToDictionary(group => group.Id);
        return document.Groups
            .Where(group => group.MemberObjectIds.Count == selected.Count && group.MemberObjectIds.All(selected.Contains))
            .OrderBy(group => Ancestors(group, byId).Count())
            .FirstOrDefault();
    }

    /// <summary>
    /// Throws InvalidDataException on a cycle, a dangling parent, excess depth, a child holding
    /// objects its parent lacks, or an object shared by groups that are not nested.
    /// </summary>
    public static void Validate(IReadOnlyList<CadGroup> groups)
    {
        Dictionary<Guid, CadGroup> byId = groups.ToDictionary(group => group.Id);
        Dictionary<Guid, HashSet<Guid>> ancestors = groups.ToDictionary(
            group => group.Id,
            group => Ancestors(group, byId).ToHashSet());
        foreach (CadGroup group in groups)
        {
            // byId[parent] cannot miss here, because building the ancestor sets has already thrown
            // for any dangling parent.
            if (group.ParentGroupId is { } parent && group.MemberObjectIds.Any(id => !byId[parent].MemberObjectIds.Contains(id)))
                throw new InvalidDataException("子组成员必须属于父组。");
        }

        var leafGroups = groups
            .SelectMany(group => group.MemberObjectIds.Select(id => (ObjectId: id, GroupId: group.Id)))
            .GroupBy(item => item.ObjectId);
        foreach (var membership in leafGroups)
        {
            // Sorts the object's groups from shallowest to deepest. Each group must then be an
            // ancestor of the next one. Two sibling groups fail this check, and so does a group
            // that lists the object twice, because a group never counts as its own ancestor.
            Guid[] path = membership.Select(item => item.GroupId).OrderBy(id => ancestors[id].Count).ToArray();
            for (int index = 1; index < path.Length; index++)
            {
                if (!ancestors[path[index]].Contains(path[index - 1]))
                    throw new InvalidDataException("同一对象不能属于两个无祖先关系的组合。");
            }
        }
    }

    /// <summary>
    /// Sets groups in order from shallowest to deepest, so deeper groups overwrite earlier entries.
    /// Each object ends up mapped to the innermost group that contains it.
    /// </summary>
    public static Dictionary<Guid, Guid> CreateDirectMembership(CadDocument document)
    {
        Dictionary<Guid, CadGroup> byId = document.Groups.ToDictionary(group => group.Id);
        Dictionary<Guid, Guid> result = [];
        foreach (CadGroup group in document.Groups.OrderBy(group => Ancestors(group, byId).Count()))
            foreach (Guid item in group.MemberObjectIds)
                result[item] = group.Id;
        return result;
    }

    /// <summary>
    /// Grouping needs at least two units, where a unit is a loose object or a whole top-level
    /// group. No selected object, and no locked group touching the selection, may be locked.
    /// </summary>
    public static bool CanGroup(CadDocument document, IReadOnlySet<Guid> selection)
    {
        if (selection.Count < 2 || document.Objects.Any(item => selection.Contains(item.Id) && item.IsLocked) ||
            document.Groups.Any(group => group.IsLocked && group.MemberObjectIds.Any(selection.Contains)))
            return false;
        // These are top-level groups with any selected member. Because child groups are subsets of
        // their parents, this also covers selected objects that sit in nested groups.
        CadGroup[] whollyContained = document.Groups.Where(group => !group.ParentGroupId.HasValue && group.MemberObjectIds.Any(selection.Contains)).ToArray();
        // Grouping is refused unless every touched top-level group is fully selected. Example:
        // selecting 3 objects, 2 of which form one group, gives 3 - 2 + 1 = 2 units, so it is
        // allowed. Selecting exactly that 2-member group gives 2 - 2 + 1 = 1, so it is refused.
        if (whollyContained.All(group => group.MemberObjectIds.All(selection.Contains)))
            return selection.Count - whollyContained.Sum(group => group.MemberObjectIds.Count) + whollyContained.Length >= 2;
        return false;
    }

    /// <summary>
    /// Builds a copy of each retained group whose parent is its nearest retained ancestor in the
    /// original tree, or null if it has none.
    /// </summary>
    public static IReadOnlyList<CadGroup> ReparentRetained(
        IReadOnlyList<CadGroup> original,
        IReadOnlyList<CadGroup> retained)
    {
        Dictionary<Guid, CadGroup> byId = original.ToDictionary(group => group.Id);
        HashSet<Guid> ids = retained.Select(group => group.Id).ToHashSet();
        return retained.Select(group => group with
        {
            ParentGroupId = Ancestors(group, byId).Where(ids.Contains).Select(id => (Guid?)id).FirstOrDefault(),
        }).ToArray();
    }

    /// <summary>
    /// Lazy iterator that yields parent ids, nearest first. Its errors surface only while it is
    /// being enumerated.
    /// </summary>
    private static IEnumerable<Guid> Ancestors(CadGroup group, Dictionary<Guid, CadGroup> byId)
    {
        HashSet<Guid> seen = [group.Id];
        while (group.ParentGroupId.HasValue)
        {
            Guid parent = group.ParentGroupId.Value;
            // seen starts with the group itself, so a revisited id means a cycle. The out argument
            // moves the walk up to the parent.
            if (!seen.Add(parent) || seen.Count > MaximumDepth || !byId.TryGetValue(parent, out group!))
                throw new InvalidDataException("组合存在循环、悬空父级或超过16层。");
            yield return parent;
        }
    }
}

public static class CadGroupService
{
    private const double DegreesToRadians = Math.PI / 180.0;
    private const double RadiansToDegrees = 180.0 / Math.PI;

    /// <summary>
    /// Returns the deepest group holding the object, or null when the object is not in any group.
    /// </summary>
    public static CadGroup? FindGroupForObject(CadDocument document, Guid objectId)
    {
        if (!CadGroupHierarchy.CreateDirectMembership(document).TryGetValue(objectId, out Guid owner))
            return null;
        return document.Groups.Single(group => group.Id == owner);
    }

    /// <summary>
    /// Keeps the group's member order and throws if any member id has no object in the document.
    /// </summary>
    public static CadObject[] GetMembers(CadDocument document, CadGroup group)
    {
        Dictionary<Guid, CadObject> byId = document.Objects.ToDictionary(item => item.Id);
        return group.MemberObjectIds.Select(id =>
            byId.TryGetValue(id, out CadObject? item) ? item : throw new InvalidDataException($"逻辑组“{group.Name}”引用了不存在的对象。"))
            .ToArray();
    }

    public static CadVector3 CalculateCenter(CadDocument document, CadGroup group)
        => CadSelectionTransformService.CalculateCenter(document, group.MemberObjectIds);

    /// <summary>
    /// Each transform checks locks before changing anything, then returns the document produced by
    /// the selection service.
    /// </summary>
    public static CadDocument Translate(CadDocument document, CadGroup group, CadVector3 delta)
    {
        EnsureEditable(document, group);
        return CadSelectionTransformService.Translate(document, group.MemberObjectIds, delta);
    }

    public static CadDocument Rotate(CadDocument document, CadGroup group, CadVector3 deltaDegrees)
    {
        EnsureEditable(document, group);
        return CadSelectionTransformService.Rotate(document, group.MemberObjectIds, deltaDegrees);
    }

    public static CadDocument ScaleUniform(CadDocument document, CadGroup group, double factor)
    {
        EnsureEditable(document, group);
        return CadSelectionTransformService.ScaleUniform(document, group.MemberObjectIds, factor);
    }

    /// <summary>
    /// Removes member ids that no longer exist and drops groups left with fewer than two members.
    /// Example: {a,b,c} becomes {a,b} if c is removed, while {a,c} is dropped.
    /// </summary>
    public static IReadOnlyList<CadGroup> NormalizeAfterObjectRemoval(
        IEnumerable<CadGroup> groups,
        IReadOnlySet<Guid> existingObjectIds)
    {
        CadGroup[] original = groups.ToArray();
        CadGroup[] retained = original
            .Select(group => group with { MemberObjectIds = group.MemberObjectIds.Where(existingObjectIds.Contains).ToArray() })
            .Where(group => group.MemberObjectIds.Count >= 2)
            .ToArray();
        return CadGroupHierarchy.ReparentRetained(original, retained);
    }

    /// <summary>
    /// Works like NormalizeAfterObjectRemoval, except that it removes the given ids instead of
    /// keeping only the existing ones.
    /// </summary>
    public static IReadOnlyList<CadGroup> DetachMembers(IEnumerable<CadGroup> groups, IReadOnlySet<Guid> memberIds)
    {
        CadGroup[] original = groups.ToArray();
        CadGroup[] retained = original
            .Select(group => group with
            {
                MemberObjectIds = group.MemberObjectIds.Where(id => !memberIds.Contains(id)).ToArray(),
            })
            .Where(group => group.MemberObjectIds.Count >= 2)
            .ToArray();
        return CadGroupHierarchy.ReparentRetained(original, retained);
    }

    public static void EnsureEditable(CadDocument document, CadGroup group)
    {
        // The document's copy of the group is checked as well, because the passed instance may
        // carry an older lock flag.
        if (group.IsLocked || document.Groups.Any(candidate => candidate.Id == group.Id && candidate.IsLocked))
            throw new InvalidOperationException($"逻辑组“{group.Name}”已锁定。");
        // This member lookup also throws InvalidDataException if a member is missing.
        if (GetMembers(document, group).Any(item => item.IsLocked))
            throw new InvalidOperationException($"逻辑组“{group.Name}”包含锁定成员。");
    }

    /// <summary>
    /// System.Numerics uses row vectors, so this product applies X, then Y, then Z. Angles are
    /// narrowed to float.
    /// </summary>
    public static System.Numerics.Matrix4x4 CreateRotationMatrix(CadVector3 degrees)
        => System.Numerics.Matrix4x4.CreateRotationX((float)(degrees.X * DegreesToRadians)) *
           System.Numerics.Matrix4x4.CreateRotationY((float)(degrees.Y * DegreesToRadians)) *
           System.Numerics.Matrix4x4.CreateRotationZ((float)(degrees.Z * DegreesToRadians));

    /// <summary>
    /// Inverts CreateRotationMatrix. In that product M13 is -sin(pitch), M12/M11 gives the yaw, and
    /// M23/M33 gives the roll.
    /// </summary>
    public static CadVector3 ExtractEulerDegrees(System.Numerics.Matrix4x4 matrix)
    {
        // Clamping keeps float drift just past ±1 from making Asin return NaN.
        double sy = Math.Clamp(-(double)matrix.M13, -1, 1);
        double pitch = Math.Asin(sy);
        double roll, yaw;
        // When cos(pitch) is near zero the roll and yaw axes line up. In that case yaw is fixed at
        // 0 and the whole rotation is read as roll.
        if (Math.Abs(Math.Cos(pitch)) > 1e-6)
        {
            roll = Math.Atan2(matrix.M23, matrix.M33);
            yaw = Math.Atan2(matrix.M12, matrix.M11);
        }
        else
        {
            yaw = 0;
            roll = sy >= 0 ? Math.Atan2((double)matrix.M21, (double)matrix.M22) : Math.Atan2((double)-matrix.M21, (double)matrix.M22);
        }

        return new CadVector3(
            NormalizeDegrees(roll * RadiansToDegrees),
            NormalizeDegrees(pitch * RadiansToDegrees),
            NormalizeDegrees(yaw * RadiansToDegrees));
    }

    /// <summary>
    /// Maps angles into (-180, 180]. For example, 190 becomes -170, -180 becomes 180, and 1e-8
    /// becomes 0.
    /// </summary>
    private static double NormalizeDegrees(double value)
    {
        double result = value % 360;
        if (result > 180) result -= 360;
        if (result <= -180) result += 360;
        return Math.Abs(result) < 1e-7 ? 0 : result;
    }
}

public static class CadMeasurementService
{
    /// <summary>
    /// Reports the object's size and its position converted into the workplane's local coordinates.
    /// </summary>
    public static CadMeasurement Measure(CadObject item, CadWorkplane workplane)
    {
        ArgumentNullException.ThrowIfNull(item);
        return new CadMeasurement(
            item.Id,
            item.Transform.Size,
            CadWorkplaneService.WorldToLocal(workplane, item.Position));
    }

    /// <summary>
    /// Each vector is target minus reference. For example, a reference minimum X of 0 and a target
    /// minimum X of 5 give 5. Minimum corners, positions and maximum corners are compared
    /// separately.
    /// </summary>
    public static CadPairMeasurement Measure(CadObject reference, CadObject target)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(target);

        return new CadPairMeasurement(
            reference.Id,
            target.Id,
            new CadVector3(
                target.Transform.MinimumX - reference.Transform.MinimumX,
                target.Transform.MinimumY - reference.Transform.MinimumY,
                target.Transform.MinimumZ - reference.Transform.MinimumZ),
            target.Position - reference.Position,
            new CadVector3(
                target.Transform.MaximumX - reference.Transform.MaximumX,
                target.Transform.MaximumY - reference.Transform.MaximumY,
                target.Transform.MaximumZ - reference.Transform.MaximumZ));
    }
}
