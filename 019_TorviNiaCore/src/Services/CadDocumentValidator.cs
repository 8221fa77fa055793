/*
 * Checks a whole CadDocument for structural consistency and throws InvalidDataException at the
 * first problem. Cheap collection-level checks run first: required lists, counts and null entries.
 * Assembly validation follows, then ID uniqueness and selection references, then per-object
 * checks, then groups. Last come the group hierarchy, the design items and the optional CadQuery,
 * operations and B-rep sources, each validated against the whole document. A document passes only
 * if no step throws.
 */
using TorviNia.Core.Models;
using System.IO;

namespace TorviNia.Core.Services;

public static class CadDocumentValidator
{
    /// <summary>
    /// Exactly 10000 objects is allowed; 10001 fails.
    /// </summary>
    public const int MaximumObjectCount = 10000;

    private const int MaximumGroupCount = 5000;
    public const int MaximumObjectNameLength = 200;
    public const int MaximumGroupNameLength = 200;

    public static void Validate(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.ProjectId == Guid.Empty) throw new InvalidDataException("项目缺少稳定项目 ID。");
        if (document.Objects == null) throw new InvalidDataException("项目缺少对象列表。");
        if (document.SelectedObjectIds == null) throw new InvalidDataException("项目缺少选择列表。");
        if (document.Groups == null) throw new InvalidDataException("项目缺少逻辑组列表。");
        // Counts are checked before any per-item loop, which bounds the work done below.
        if (document.Objects.Count > MaximumObjectCount)
            throw new InvalidDataException("项目对象数量超过 10000 个安全上限。");
        if (document.Groups.Count > MaximumGroupCount)
            throw new InvalidDataException("项目逻辑组数量超过 5000 个安全上限。");
        if (document.Objects.Any(item => item == null)) throw new InvalidDataException("项目对象列表包含空对象。");
        if (document.Groups.Any(group => group == null)) throw new InvalidDataException("项目逻辑组列表包含空组。");
        // Assembly validation runs before the per-object ID checks below.
        Editing.CadAssemblyService.Validate(document);

        var ids = document.Objects.Select(item => item.Id).ToArray();
        // Duplicates show up as a shorter distinct count; for example, IDs [a, b, a] give 2
        // distinct against 3.
        if (ids.Distinct().Count() != ids.Length) throw new InvalidDataException("项目包含重复对象 ID。");
        var knownIds = ids.ToHashSet();
        // The selection may be empty, but every selected ID must name an object in this document.
        if (document.SelectedObjectIds.Any(id => !knownIds.Contains(id)))
            throw new InvalidDataException("项目选择列表包含不存在的对象 ID。");

        foreach (var item in document.Objects)
        {
            if (item == null) throw new InvalidDataException("项目对象列表包含空对象。");
            if (item.Id == Guid.Empty) throw new InvalidDataException("项目包含空对象 ID。");
            if (string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > MaximumObjectNameLength)
                throw new InvalidDataException("项目包含无效对象名称。");
            // Shape definition IDs must be 1 to 128 characters of ASCII letters, digits, '.', '-'
            // or '_'.
            if (string.IsNullOrWhiteSpace(item.ShapeDefinitionId)
                || item.ShapeDefinitionId.Length > 128
                || item.ShapeDefinitionId.Any(character =>
                    !char.IsAsciiLetterOrDigit(character) && character != '.' && character != '-' && character != '_'))
                throw new InvalidDataException("项目包含无效形状目录 ID。");

            try
            {
                item.Transform.Validate();
                // Combined objects must carry a persisted mesh.
                if (item.ShapeKind is CadShapeKind.Combined && item.MeshData is null)
                    throw new InvalidDataException("组合对象缺少持久化网格。");
                item.MeshData?.Validate();
                if (item.Appearance is null) throw new InvalidDataException("项目对象缺少外观。");
                item.Appearance.Validate();
                CadShapeParameterValidator.Validate(item);
                CadGeneratedSourceValidator.Validate(item);
                // A baked source replaces live generation, so the object must be Combined and keep
                // neither a generated source nor primitive parameters.
                if (item.BakedSource is { } bakedSource)
                {
                    bakedSource.Validate();
                    if (item.ShapeKind != CadShapeKind.Combined || item.GeneratedSource is not null || item.PrimitiveParameters is not null)
                        throw new InvalidDataException("烘焙网格仍带有活动生成形体。");
                }
            }
            catch (InvalidDataException)
            {
                // Validation failures already carry their own message and pass through unchanged.
                throw;
            }
            catch (Exception error) when (error is ArgumentException or ArithmeticException)
            {
                // Argument and arithmetic errors from the nested validators are wrapped with the
                // object's name; other exception types propagate as they are.
                throw new InvalidDataException($"对象“{item.Name}”包含无效变换或网格。", error);
            }
        }

        var groupIds = document.Groups.Select(group => group.Id).ToArray();
        if (groupIds.Distinct().Count() != groupIds.Length) throw new InvalidDataException("项目包含重复逻辑组 ID。");
        foreach (var group in document.Groups)
        {
            if (group == null) throw new InvalidDataException("项目逻辑组列表包含空组。");
            if (group.Id == Guid.Empty) throw new InvalidDataException("项目包含空逻辑组 ID。");
            if (string.IsNullOrWhiteSpace(group.Name) || group.Name.Length > MaximumGroupNameLength)
                throw new InvalidDataException("项目包含无效逻辑组名称。");
            // Each group needs at least two distinct members, and every member must be an existing
            // object.
            if (group.MemberObjectIds == null || group.MemberObjectIds.Count < 2)
                throw new InvalidDataException("逻辑组至少需要两个成员。");
            if (group.MemberObjectIds.Distinct().Count() != group.MemberObjectIds.Count)
                throw new InvalidDataException("逻辑组包含重复成员。");
            foreach (var member in group.MemberObjectIds)
            {
                if (!knownIds.Contains(member)) throw new InvalidDataException("逻辑组引用了不存在的对象。");
            }
        }
        // Hierarchy checks run only after every group has passed its own checks.
        Editing.CadGroupHierarchy.Validate(document.Groups);
        Editing.CadDesignItemService.Validate(document);
        // These sources are validated only when present.
        document.CadQuery?.Validate(document);
        document.OperationsSource?.Validate(document);
        document.Brep?.Validate(document);
    }
}
