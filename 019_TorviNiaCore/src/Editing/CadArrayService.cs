/*
 * Builds linear, circular and grid arrays of chosen CAD objects as a new document, leaving the
 * input document as it was. Each public entry point checks its arguments, resolves the sources
 * through GetSources and checks the 10000-object ceiling through EnsureCapacity. It then hands
 * CreateCopies a factory that takes a copy-set index starting at 1 and returns a per-object
 * transform. CreateCopies builds one copy set per index with fresh ids, duplicates wholly selected
 * groups and matching BREP source records, appends everything and validates the result. The
 * originals count as instance 0, so a count of N yields N-1 copy sets.
 */
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;

namespace TorviNia.Core.Editing;

public static class CadArrayService
{
    public const int SoftObjectCount = 100;
    /// <summary>
    /// Copy set k is shifted by spacing*k along the axis; e.g. count 4 with spacing 2.5 adds copies
    /// offset by 2.5, 5 and 7.5 beside the unmoved sources, and a negative spacing runs the other
    /// way.
    /// </summary>
    public static CadArrayResult CreateLinear(CadDocument document, IEnumerable<Guid> sourceIds, TransformAxis axis, int count, double spacing)
    {
        var sources = GetSources(document, sourceIds);
        EnsureInstanceCount(count, nameof(count));
        EnsureFinite(spacing, nameof(spacing));
        EnsureCapacity(document, sources.Length, count - 1);
        return CreateCopies(document, sources, count - 1, instanceIndex =>
            item => item with
            {
                Transform = item.Transform with { Position = AddAlongAxis(item.Position, axis, spacing * instanceIndex) }
            });
    }

    /// <summary>
    /// Copy set k turns every source about center by angleDegrees*k around the axis, moving its
    /// position and composing its own orientation with the same rotation; count 4 with 90 degrees
    /// gives copies at 90, 180 and 270.
    /// </summary>
    public static CadArrayResult CreateCircular(CadDocument document, IEnumerable<Guid> sourceIds, TransformAxis axis, int count, double angleDegrees, CadVector3 center)
    {
        var sources = GetSources(document, sourceIds);
        EnsureInstanceCount(count, nameof(count));
        EnsureFinite(angleDegrees, nameof(angleDegrees));
        EnsureFinite(center, nameof(center));
        EnsureCapacity(document, sources.Length, count - 1);
        return CreateCopies(document, sources, count - 1, instanceIndex =>
        {
            var degrees = angleDegrees * instanceIndex;
            // The matrix is built once per copy set and shared by every object in that set.
            var rotation = CreateAxisRotation(axis, degrees);
            return item =>
            {
                // The position is taken relative to center, rotated in single precision, then
                // shifted back by center below, so the float round trip keeps only about seven
                // significant digits.
                var rotatedPosition = Vector3.Transform(ToVector3(item.Position - center), rotation);
                // The object's own Euler rotation becomes a matrix, is multiplied by the array
                // rotation, and is turned back into Euler degrees.
                var rotatedEulerDegrees = CadGroupService.ExtractEulerDegrees(CadGroupService.CreateRotationMatrix(item.Transform.RotationDegrees) * rotation);
                return item with
                {
                    Transform = item.Transform with
                    {
                        Position = center + ToCadVector3(rotatedPosition),
                        RotationDegrees = rotatedEulerDegrees
                    }
                };
            };
        });
    }

    /// <summary>
    /// Instance (column, row) is offset by (spacingX*column, spacingY*row, 0) in the XY plane; the
    /// total count, not each side, must lie between 2 and 10000, so a 1x2 grid is valid.
    /// </summary>
    public static CadArrayResult CreateGrid(CadDocument document, IEnumerable<Guid> sourceIds, int countX, int countY, double spacingX, double spacingY)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentOutOfRangeException.ThrowIfLessThan(countX, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(countY, 1);
        // Multiplying as long under checked keeps countX*countY from wrapping before the range
        // checks.
        var totalInstances = checked((long)countX * countY);
        if (totalInstances < 2) throw new ArgumentOutOfRangeException(nameof(countX), "网格阵列总实例数至少为 2。");
        if (totalInstances > 10000) throw new ArgumentOutOfRangeException(nameof(countX), "网格阵列实例数超过 10000 个硬上限。");
        EnsureFinite(spacingX, nameof(spacingX));
        EnsureFinite(spacingY, nameof(spacingY));
        // Unlike the linear and circular paths, sources are resolved only after the counts pass,
        // so a bad count fails before a missing id does.
        var sources = GetSources(document, sourceIds);
        EnsureCapacity(document, sources.Length, checked((int)totalInstances - 1));
        // Offsets are listed row by row; a 3x2 grid with spacings 10 and 5 yields (10,0), (20,0),
        // (0,5), (10,5), (20,5), which is five copy sets.
        var offsets = new List<CadVector3>(checked((int)totalInstances - 1));
        for (var row = 0; row < countY; row++)
        {
            for (var column = 0; column < countX; column++)
            {
                if (column == 0 && row == 0) continue; // source is instance 0 and stays untouched
                offsets.Add(new CadVector3(spacingX * column, spacingY * row, 0));
            }
        }
        // The factory ignores its index and reads offsets through this captured counter, which
        // works because CreateCopies calls it exactly once per set, in ascending order.
        var offsetIndex = 0;
        return CreateCopies(document, sources, offsets.Count, _ =>
        {
            var offset = offsets[offsetIndex++];
            return item => item with
            {
                Transform = item.Transform with { Position = item.Position + offset }
            };
        });
    }

    /// <summary>
    /// Returns the object count after sourceCount objects are added per extra instance; e.g. 50
    /// existing objects, 3 sources and 4 instances give 50 + 3*3 = 59, and a total past
    /// int.MaxValue throws.
    /// </summary>
    public static int CalculateProjectedObjectCount(CadDocument document, int sourceCount, long instanceCount)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceCount, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(instanceCount, 2);
        var projected = checked(document.Objects.Count + (long)sourceCount * (instanceCount - 1));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(projected, int.MaxValue, nameof(instanceCount));
        return (int)projected;
    }

    private static CadArrayResult CreateCopies(CadDocument document, CadObject[] sources, int copySetCount, Func<int, Func<CadObject, CadObject>> transformFactory)
    {
        var sourceIds = sources.Select(item => item.Id).ToArray();
        var sourceIdSet = sourceIds.ToHashSet();
        // BREP records tied to the chosen objects; a document without BREP data has none.
        var sourceBrepObjects = document.Brep?.Sources.Where(x => sourceIdSet.Contains(x.ObjectId)).ToArray() ?? Array.Empty<CadBrepObjectSource>();
        // The limit counts existing BREP records plus every record the copies would add; 10
        // existing, 3 selected and 20 sets give 70, which throws before anything is built.
        if ((long)sourceBrepObjects.Length * copySetCount + (document.Brep?.Sources.Count ?? 0) > 64)
            throw new InvalidOperationException("BREP_SOURCE_COUNT_LIMIT");
        var copiedBrepSources = new List<CadBrepObjectSource>();
        // Only groups that have members, all of them sources, are copied. A group that also holds objects
        // outside the selection gets no copy, so its array copies come out ungrouped.
        var sourceGroups = document.Groups.Where(group => group.MemberObjectIds.Any() && group.MemberObjectIds.All(sourceIdSet.Contains)).ToArray();
        var newObjects = new List<CadObject>(checked(sources.Length * copySetCount));
        var newGroups = new List<CadGroup>(checked(sourceGroups.Length * copySetCount));
        for (var setIndex = 1; setIndex <= copySetCount; setIndex++)
        {
            var transform = transformFactory(setIndex);
            var idMap = new Dictionary<Guid, Guid>(sources.Length);
            // Fresh ids are made for the whole set first, so BREP records and group member lists
            // in the same set can be remapped to them.
            foreach (var source in sources) idMap[source.Id] = Guid.NewGuid();
            // Each copied record keeps its item id but points at the new object id.
            copiedBrepSources.AddRange(sourceBrepObjects.Select(x => CadBrepIdentity.Copy(x, document.ProjectId, x.ItemId, idMap[x.ObjectId])));
            foreach (var source in sources)
            {
                // The transform always starts from the original source, not the previous copy, so
                // each set's placement comes from its index alone.
                var copied = transform(source);
                newObjects.Add(copied with { Id = idMap[source.Id], Name = $"{source.Name} 阵列 {setIndex}", IsLocked = false });
            }
            // A copied group's parent is remapped only when that parent is itself a copied group;
            // otherwise the copy becomes top-level.
            var groupMap = sourceGroups.ToDictionary(group => group.Id, _ => Guid.NewGuid());
            foreach (var group in sourceGroups)
            {
                newGroups.Add(group with
                {
                    Id = groupMap[group.Id],
                    ParentGroupId = group.ParentGroupId is { } parentId && groupMap.TryGetValue(parentId, out var copiedParent) ? copiedParent : null,
                    Name = $"{group.Name} 阵列 {setIndex}",
                    MemberObjectIds = group.MemberObjectIds.Select(id => idMap[id]).ToArray(),
                    IsLocked = false
                });
            }
        }
        var topLevel = newObjects.Select(item => item.Id).ToArray();
        // The new selection is the sources plus every copy and replaces whatever was selected
        // before.
        var selected = sourceIds.Concat(topLevel).ToHashSet();
        var result = document with
        {
            Objects = [.. document.Objects, .. newObjects],
            Groups = [.. document.Groups, .. newGroups],
            Brep = document.Brep is null ? null : document.Brep with { Sources = [.. document.Brep.Sources, .. copiedBrepSources] },
            SelectedObjectIds = selected
        };
        // If validation throws, no result is returned and the caller keeps the unchanged input
        // document.
        CadDocumentValidator.Validate(result);
        return new CadArrayResult(result, topLevel, topLevel.Length);
    }
    private static CadObject[] GetSources(CadDocument document, IEnumerable<Guid> sourceIds)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sourceIds);
        // Repeated ids collapse to one, so passing an id twice copies it once; first-appearance
        // order sets the copy order.
        var ids = sourceIds.Distinct().ToArray();
        if (ids.Length == 0) throw new ArgumentException("阵列至少需要一个源对象。", nameof(sourceIds));
        var byId = document.Objects.ToDictionary(item => item.Id);
        var sources = new CadObject[ids.Length];
        for (var index = 0; index < ids.Length; index++)
        {
            if (!byId.TryGetValue(ids[index], out var source)) throw new KeyNotFoundException($"找不到阵列源对象：{ids[index]}");
            // An unlocked object inside a locked group is rejected too.
            if (source.IsLocked || CadGroupService.FindGroupForObject(document, source.Id)?.IsLocked == true)
                throw new InvalidOperationException("锁定对象或锁定组不能创建阵列。");
            sources[index] = source;
        }
        return sources;
    }
    private static void EnsureCapacity(CadDocument document, int sourceCount, int copySetCount)
    {
        // Adding 1L turns copy sets back into an instance count, in long so it cannot overflow.
        var projected = CalculateProjectedObjectCount(document, sourceCount, copySetCount + 1L);
        // E.g. 9990 objects and 6 sources in a 3-instance array give 10002, which throws.
        if (projected > 10000) throw new InvalidOperationException($"阵列将使项目达到 {projected} 个对象，超过 10000 个硬上限。");
    }
    private static void EnsureInstanceCount(int count, string parameterName)
    {
        if (count < 2) throw new ArgumentOutOfRangeException(parameterName, "阵列实例数至少为 2。");
        if (count > 10000) throw new ArgumentOutOfRangeException(parameterName, "阵列实例数超过 10000 个硬上限。");
    }
    private static void EnsureFinite(double value, string parameterName)
    {
        // NaN and both infinities are rejected.
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(parameterName, "阵列数值必须是有限数。");
    }

    private static void EnsureFinite(CadVector3 value, string parameterName)
    {
        if (!double.IsFinite(value.X) || !double.IsFinite(value.Y) || !double.IsFinite(value.Z))
            throw new ArgumentOutOfRangeException(parameterName, "阵列中心必须使用有限数值。");
    }

    /// <summary>
    /// Only X, Y and Z are accepted; any other axis value throws.
    /// </summary>
    private static CadVector3 AddAlongAxis(CadVector3 value, TransformAxis axis, double delta) => axis switch
    {
        TransformAxis.X => value with { X = value.X + delta },
        TransformAxis.Y => value with { Y = value.Y + delta },
        TransformAxis.Z => value with { Z = value.Z + delta },
        _ => throw new ArgumentOutOfRangeException(nameof(axis))
    };

    private static Matrix4x4 CreateAxisRotation(TransformAxis axis, double degrees)
    {
        // Degrees become radians and are narrowed to float for the System.Numerics rotation
        // builders.
        var radians = (float)(degrees * Math.PI / 180.0);
        return axis switch
        {
            TransformAxis.X => Matrix4x4.CreateRotationX(radians),
            TransformAxis.Y => Matrix4x4.CreateRotationY(radians),
            TransformAxis.Z => Matrix4x4.CreateRotationZ(radians),
            _ => throw new ArgumentOutOfRangeException(nameof(axis))
        };
    }

    private static Vector3 ToVector3(CadVector3 value) => new((float)value.X, (float)value.Y, (float)value.Z);

    private static CadVector3 ToCadVector3(Vector3 value) => new(value.X, value.Y, value.Z);
}
