/*
 * Checks modelling operations before they are run. ValidateProgram enforces the list size and
 * unique ids, calling Validate on each operation in order and stopping at the first failure.
 * Validate first checks the id and references that every kind shares. It then switches on Kind to
 * enforce per-kind target counts, whether a result reference is required or forbidden, and the
 * kind's own fields. An InvalidDataException from the per-kind part whose message lacks the
 * operation id is rethrown with a prefix naming that id. Some checks instead throw diagnostics
 * built by CadCompilationDiagnostics.InvalidOperationFields, which name a field path.
 */
namespace TorviNia.Core.Operations;

public static class CadOperationValidator
{
    /// <summary>
    /// Upper bound on the number of operations, and also on the length of a SetTransforms list.
    /// </summary>
    public const int MaximumOperationCount = 1000;

    /// <summary>
    /// An empty list is rejected even when unmeteredLocalTask is true; that flag only lifts the
    /// 1000 cap. A duplicate id is reported only after the operation carrying it has passed
    /// Validate.
    /// </summary>
    public static void ValidateProgram(IReadOnlyList<CadOperation> operations, bool unmeteredLocalTask = false)
    {
        ArgumentNullException.ThrowIfNull(operations);
        if (operations.Count < 1 || (!unmeteredLocalTask && operations.Count > MaximumOperationCount))
            throw new InvalidDataException("受控建模操作数量必须位于 1 到 1000 之间。");
        // Ordinal comparison, so ids that differ only in case count as distinct.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (CadOperation operation in operations)
        {
            Validate(operation);
            if (!ids.Add(operation.Id))
                throw new InvalidDataException("操作 ID 重复：" + operation.Id);
        }
    }

    public static void Validate(CadOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // These common checks sit outside the try below, so their messages are not wrapped. The id
        // must be 1 to 64 characters and not whitespace-only.
        if (string.IsNullOrWhiteSpace(operation.Id) || operation.Id.Length > 64)
            throw new InvalidDataException("操作 ID 必须为 1 到 64 个字符。");
        // Kind must be a defined enum value. Each target reference must be non-blank and at most
        // 64 characters, and no two may be equal ordinally. For example, ["a","a"] gives a
        // Distinct count of 1 against 2 and is rejected.
        if (!Enum.IsDefined(operation.Kind) || operation.TargetRefs.Any(static reference => string.IsNullOrWhiteSpace(reference) || reference.Length > 64)
            || operation.TargetRefs.Distinct(StringComparer.Ordinal).Count() != operation.TargetRefs.Count)
            throw new InvalidDataException("操作 " + operation.Id + " 的类型或目标引用无效。");
        // A null ResultRef passes here; the per-kind RequireResult or RequireNoResult decides
        // whether one is needed.
        if (operation.ResultRef is { } result && (string.IsNullOrWhiteSpace(result) || result.Length > 64))
            throw new InvalidDataException("操作 " + operation.Id + " 的结果引用无效。");
        // Only the per-kind checks are covered, so only their InvalidDataException messages gain
        // the operation prefix.
        try
        {
            switch (operation.Kind)
            {
                case CadOperationKind.AdvancedGeometry:
                    var advanced = operation.AdvancedGeometry ?? throw new InvalidDataException("缺少高级几何参数。");
                    if (!Enum.IsDefined(advanced.Kind)) throw new InvalidDataException("未知高级算子。");
                    // Selection bindings are checked before the kind-specific mesh and target
                    // rules.
                    advanced.ValidateSelectionBindings();
                    // An appearance mesh is required exactly when the kind is AppearanceMesh, and
                    // that kind must have no sections and no path. Every other kind must leave the
                    // mesh null.
                    if (advanced.Kind == CadAdvancedGeometryKind.AppearanceMesh)
                    {
                        (advanced.AppearanceMesh ?? throw new InvalidDataException("CAD_APPEARANCE_MESH_REQUIRED"))
                            .Validate();
                        if (advanced.Sections.Count is not 0 || advanced.Path is not null)
                            throw new InvalidDataException("CAD_APPEARANCE_MESH_UNEXPECTED_INPUT");
                    }
                    else if (advanced.AppearanceMesh is not null)
                    {
                        throw new InvalidDataException("CAD_APPEARANCE_MESH_UNEXPECTED_INPUT");
                    }
                    switch (advanced.Kind)
                    {
                        // These kinds build a new named object, so they take no target and give a
                        // result (the registry's generative advanced commands).
                        case CadAdvancedGeometryKind.Sweep
                        or CadAdvancedGeometryKind.Loft
                        or CadAdvancedGeometryKind.Extrude
                        or CadAdvancedGeometryKind.Revolve
                        or CadAdvancedGeometryKind.AppearanceMesh
                        or CadAdvancedGeometryKind.TaperedCapsule
                        or CadAdvancedGeometryKind.RoundedCube
                        or CadAdvancedGeometryKind.CappedCone
                        or CadAdvancedGeometryKind.Wedge
                        or CadAdvancedGeometryKind.PolygonPrism:
                            RequireTargets(operation, 0);
                            RequireResult(operation);
                            if (string.IsNullOrWhiteSpace(operation.Name) || operation.Name.Length > 200)
                                throw new InvalidDataException("高级生成对象名称无效。");
                            break;
                        // Modifying kinds act in place on exactly one target, so they take no
                        // result reference.
                        case CadAdvancedGeometryKind.ExactFillet or CadAdvancedGeometryKind.Shell
                        or CadAdvancedGeometryKind.Chamfer or CadAdvancedGeometryKind.Fillet
                        or CadAdvancedGeometryKind.Subdivide or CadAdvancedGeometryKind.Bend
                        or CadAdvancedGeometryKind.Twist or CadAdvancedGeometryKind.Taper:
                            RequireTargets(operation, 1);
                            RequireNoResult(operation);
                            break;
                        // Reached by an enum value that is defined but not listed in either group
                        // above.
                        default:
                            throw new InvalidDataException("未知高级算子。");
                    }
                    // Checked after the kind switch, so a missing target or result is reported
                    // before a stray transform.
                    if (operation.Transform is not null) throw new InvalidDataException("高级几何使用显式坐标架，不接受另一个隐式变换。");
                    break;
                case CadOperationKind.AddShape:
                    RequireTargets(operation, 0);
                    // First gate: the shape kind is present and not Combined, and the name is
                    // non-blank and at most 200 characters.
                    if (operation.ShapeKind is not { } shapeKind || operation.ShapeKind == TorviNia.Core.Models.CadShapeKind.Combined ||
                        string.IsNullOrWhiteSpace(operation.Name) || operation.Name.Length > 200)
                        throw new InvalidDataException("操作 " + operation.Id + " 缺少受控形状字段。");
                    RequireResult(operation);
                    // Second gate: the catalog id and primitive parameters must be present. It
                    // reports a diagnostic pointing at the shape fields rather than a plain
                    // message.
                    if (operation.ShapeKind is not { } actualShapeKind || string.IsNullOrWhiteSpace(operation.ShapeDefinitionId) ||
                        string.IsNullOrWhiteSpace(operation.Name) || operation.PrimitiveParameters is null)
                        throw CadCompilationDiagnostics.InvalidOperationFields(
                            "操作 " + operation.Id + " 缺少受控形状字段。", operation.Id, "operations[].shapeFields");
                    var definition = TorviNia.Core.Models.CadShapeCatalog.Get(operation.ShapeDefinitionId);
                    // The catalog entry must describe the same shape kind the operation states.
                    if (definition.ShapeKind != actualShapeKind)
                        throw new InvalidDataException("操作 " + operation.Id + " 的形状目录身份不匹配。");
                    // With no transform, the shape is centred at the origin in X and Y and raised
                    // by half its default height so its base sits on Z = 0. For example, a
                    // DefaultSize.Z of 20 gives position (0, 0, 10), with zero rotation and the
                    // default size.
                    var addTransform = operation.Transform ?? new TorviNia.Core.Models.CadTransform(
                        new TorviNia.Core.Models.CadVector3(0, 0, definition.DefaultSize.Z / 2), TorviNia.Core.Models.CadVector3.Zero, definition.DefaultSize);
                    // An ArgumentException from the transform check is turned into a diagnostic
                    // tied to the transform field path.
                    try { addTransform.Validate(); }
                    catch (ArgumentException error)
                    {
                        throw CadCompilationDiagnostics.InvalidOperationFields(
                            "操作 " + operation.Id + " 的变换无效；size 各轴必须为有限正数，位置/旋转必须有限：" + error.Message,
                            operation.Id, "operations[].transform");
                    }
                    // A temporary object is built only so the parameter validator can check the
                    // parameters against this kind and transform; it is not kept.
                    var generatedAddShape = TorviNia.Core.Models.CadObject.Create(actualShapeKind, operation.Name) with
                    {
                        ShapeDefinitionId = operation.ShapeDefinitionId,
                        Transform = addTransform,
                        PrimitiveParameters = operation.PrimitiveParameters
                    };
                    try { TorviNia.Core.Services.CadShapeParameterValidator.Validate(generatedAddShape); }
                    catch (InvalidDataException error)
                    {
                        throw CadCompilationDiagnostics.InvalidOperationFields(
                            "操作 " + operation.Id + " 的基础形状参数无效：" + error.Message, operation.Id,
                            "operations[].primitiveParameters");
                    }
                    // Text shapes also need 1 to 32 characters of text.
                    if (shapeKind == TorviNia.Core.Models.CadShapeKind.Text && (string.IsNullOrWhiteSpace(operation.Text) || operation.Text.Length > 32))
                        throw new InvalidDataException("操作 " + operation.Id + " 的文字字段无效。");
                    break;
                case CadOperationKind.SetTransform:
                    RequireTargets(operation, 1); RequireNoResult(operation);
                    (operation.Transform ?? throw new InvalidDataException("操作 " + operation.Id + " 缺少变换。")).Validate();
                    break;
                case CadOperationKind.SetRole:
                    // A zero-target SetRole is reported as a diagnostic with a template field path
                    // before the general count check below.
                    if (operation.TargetRefs.Count == 0)
                        throw CadCompilationDiagnostics.InvalidOperationFields(
                            "操作 " + operation.Id + " 的目标数量不足。", operation.Id,
                            "nodes[].blocks[].template.targetRefs");
                    RequireAtLeastTargets(operation, 1); RequireNoResult(operation);
                    if (operation.Role is not { } role || !Enum.IsDefined(role))
                        throw CadCompilationDiagnostics.InvalidOperationFields(
                            "操作 " + operation.Id + " 的角色无效。", operation.Id,
                            "nodes[].blocks[].template.role");
                    break;
                case CadOperationKind.Duplicate:
                    // The copy's transform is optional but is validated when given.
                    RequireTargets(operation, 1); RequireResult(operation); operation.Transform?.Validate();
                    break;
                case CadOperationKind.Align:
                    RequireAtLeastTargets(operation, 2); RequireNoResult(operation); RequireAxis(operation);
                    if (operation.Alignment is not { } alignment || !Enum.IsDefined(alignment))
                        throw new InvalidDataException("操作 " + operation.Id + " 的对齐方式无效。");
                    break;
                case CadOperationKind.Mirror:
                    RequireAtLeastTargets(operation, 1); RequireNoResult(operation); RequireAxis(operation);
                    break;
                // Each of these kinds takes an optional delta, validated only when it is present.
                case CadOperationKind.MoveToPlate or CadOperationKind.SnapBelow or CadOperationKind.Ungroup or CadOperationKind.DuplicateSelection:
                    RequireAtLeastTargets(operation, 1); RequireNoResult(operation); operation.TransformDelta?.Validate();
                    break;
                case CadOperationKind.ApplyTransformDelta:
                    RequireAtLeastTargets(operation, 1); RequireNoResult(operation);
                    (operation.TransformDelta ?? throw new InvalidDataException("CAD_TRANSFORM_DELTA_REQUIRED")).Validate();
                    break;
                case CadOperationKind.SetTransforms:
                    RequireAtLeastTargets(operation, 1); RequireNoResult(operation);
                    // There must be one transform per target, with no nulls and no more than the
                    // operation cap; every entry is validated after this check.
                    if (operation.Transforms is null || operation.Transforms.Count != operation.TargetRefs.Count
                        || operation.Transforms.Count > MaximumOperationCount
                        || operation.Transforms.Any(static transform => transform is null))
                        throw new InvalidDataException("CAD_TRANSFORMS_REQUIRE_EXACT_TARGETS");
                    foreach (var transform in operation.Transforms) transform.Validate();
                    break;
                case CadOperationKind.RenameGroup:
                    RequireAtLeastTargets(operation, 1);
                    RequireNoResult(operation);
                    if (string.IsNullOrWhiteSpace(operation.Name)) throw new InvalidDataException("CAD_GROUP_NAME_REQUIRED");
                    break;
                case CadOperationKind.SetGroupBooleanEnabled:
                    RequireAtLeastTargets(operation, 2);
                    RequireNoResult(operation);
                    // The group id must be set and non-empty, and the enabled flag must be
                    // explicitly true or false.
                    if (operation.GroupId is not { } enabledGroup || enabledGroup == Guid.Empty || operation.GroupBooleanEnabled is null)
                        throw new InvalidDataException("CAD_GROUP_BOOLEAN_STATE_REQUIRED");
                    break;
                case CadOperationKind.DetachGroupInput:
                    RequireAtLeastTargets(operation, 2);
                    RequireNoResult(operation);
                    if (operation.GroupId is not { } detachGroup || detachGroup == Guid.Empty
                        || operation.GroupInputId is not { } detachInput || detachInput == Guid.Empty)
                        throw new InvalidDataException("CAD_GROUP_INPUT_REQUIRED");
                    break;
                case CadOperationKind.CenterSelection:
                    RequireAtLeastTargets(operation, 1);
                    RequireNoResult(operation);
                    // The centre must be finite and have Z equal to 0, because only an XY position
                    // is accepted.
                    ValidateFinite(operation.Center, operation.Id);
                    if (operation.Center.Z != 0) throw new InvalidDataException("CAD_PLATFORM_CENTER_REQUIRES_XY");
                    break;
                case CadOperationKind.Boolean:
                    RequireAtLeastTargets(operation, 2); RequireResult(operation);
                    if (operation.BooleanOperation is not { } boolean || !Enum.IsDefined(boolean)) throw new InvalidDataException("操作 " + operation.Id + " 的布尔类型无效。");
                    break;
                case CadOperationKind.Group:
                    RequireAtLeastTargets(operation, 2); RequireNoResult(operation); break;
                case CadOperationKind.SetPrimitiveParameters:
                    RequireTargets(operation, 1); RequireNoResult(operation);
                    // The two null tests are equal when both are null or both are set, so exactly
                    // one of full parameters or patch must be given.
                    if ((operation.PrimitiveParameters is null) == (operation.PrimitiveParameterPatch is null))
                        throw CadCompilationDiagnostics.InvalidOperationFields(
                            "操作 " + operation.Id + " 必须在完整参数与稀疏 patch 中二选一。", operation.Id,
                            "nodes[].blocks[].template.primitiveParameters|primitiveParameterPatch");
                    break;
                case CadOperationKind.SetAppearance:
                    RequireTargets(operation, 1); RequireNoResult(operation);
                    if ((operation.Appearance is null) == (operation.AppearancePatch is null))
                        throw new InvalidDataException("操作 " + operation.Id + " 必须在完整外观与稀疏 patch 中二选一。");
                    // Only a full appearance is validated here; a patch passes without further
                    // checks.
                    operation.Appearance?.Validate();
                    break;
                case CadOperationKind.CreateLinearArray:
                    // The count must be 2 to 10000 and the spacing finite, so zero or negative
                    // spacing passes.
                    RequireAtLeastTargets(operation, 1); RequireNoResult(operation); RequireAxis(operation); ValidateArray(operation.Count, operation.Spacing, operation.Id);
                    break;
                case CadOperationKind.CreateCircularArray:
                    // The total angle must be finite, and so must the rotation centre.
                    RequireAtLeastTargets(operation, 1); RequireNoResult(operation); RequireAxis(operation); ValidateArray(operation.Count, operation.AngleDegrees, operation.Id); ValidateFinite(operation.Center, operation.Id);
                    break;
                case CadOperationKind.CreateGridArray:
                    RequireAtLeastTargets(operation, 1); RequireNoResult(operation);
                    // Each axis count must be 1 to 100 and their product at least 2, so 1×1 is
                    // rejected while 1×5 and 100×100 pass. Both spacings must be finite.
                    if (operation.Count is < 1 or > 100 || operation.CountY is < 1 or > 100 || ((long)operation.Count * operation.CountY) is < 2 or > 10000 ||
                        !double.IsFinite(operation.Spacing) || !double.IsFinite(operation.SpacingY))
                        throw new InvalidDataException("操作 " + operation.Id + " 的网格阵列参数无效。");
                    break;
                case CadOperationKind.SetText:
                    RequireTargets(operation, 1); RequireNoResult(operation);
                    if (string.IsNullOrWhiteSpace(operation.Text) || operation.Text.Length > 32 || !Enum.IsDefined(operation.TextFontFamily))
                        throw new InvalidDataException("操作 " + operation.Id + " 的文字字段无效。");
                    break;
                case CadOperationKind.Rename:
                    // The result of Normalize is discarded, so only its exceptions affect
                    // validation and the stored name is not changed.
                    RequireTargets(operation, 1); RequireNoResult(operation); CadObjectNameRules.Normalize(operation.Name);
                    break;
                case CadOperationKind.Delete:
                    RequireAtLeastTargets(operation, 1); RequireNoResult(operation);
                    // A single delete takes 1 to 16 targets.
                    if (operation.TargetRefs.Count > 16) throw new InvalidDataException("操作 " + operation.Id + " 一次最多删除 16 个对象。");
                    break;
                case CadOperationKind.ExtrudeProfile:
                    RequireTargets(operation, 0); RequireResult(operation);
                    // Needs a name of 1 to 200 characters, 1 to 8 outer paths, at most 16 hole
                    // paths, and no blank path. Width, height and thickness must each lie in (0,
                    // 1000].
                    if (string.IsNullOrWhiteSpace(operation.Name) || operation.Name.Length > 200 || operation.Profile is null ||
                        operation.Profile.OuterPaths.Count is < 1 or > 8 || operation.Profile.HolePaths.Count > 16 ||
                        operation.Profile.OuterPaths.Concat(operation.Profile.HolePaths).Any(string.IsNullOrWhiteSpace) ||
                        !IsProfileDimension(operation.Profile.TargetWidthMm) || !IsProfileDimension(operation.Profile.TargetHeightMm) || !IsProfileDimension(operation.Profile.ThicknessMm))
                        throw new InvalidDataException("操作 " + operation.Id + " 的轮廓挤出字段无效。");
                    operation.Transform?.Validate();
                    break;
                case CadOperationKind.SetWorkplane:
                    RequireTargets(operation, 0); RequireNoResult(operation);
                    if (operation.WorkplaneOrigin is not { } origin || operation.WorkplaneNormal is not { } normal)
                        throw new InvalidDataException("操作 " + operation.Id + " 缺少工作面字段。");
                    // The workplane is built only to run its checks; the result is discarded.
                    TorviNia.Core.Editing.CadWorkplaneService.Create(origin, normal); break;
                case CadOperationKind.ResetWorkplane:
                    RequireTargets(operation, 0); RequireNoResult(operation); break;
                default:
                    throw new InvalidDataException($"未知受控建模操作：{operation.Kind}");
            }
        }
        catch (InvalidDataException error) when (!error.Message.Contains(operation.Id, StringComparison.Ordinal))
        {
            // The original exception is kept as the inner exception, so FromException-style
            // unwrapping can still reach its message.
            throw new InvalidDataException("操作 " + operation.Id + " 校验失败：" + error.Message, error);
        }
    }

    private static void ValidateArray(int count, double value, string id)
    {
        // Shared by linear and circular arrays: count 2 to 10000 and a finite spacing or angle.
        if (count is < 2 or > 10000 || !double.IsFinite(value)) throw new InvalidDataException("操作 " + id + " 的阵列参数无效。");
    }

    private static void ValidateFinite(TorviNia.Core.Models.CadVector3 value, string id)
    {
        if (!double.IsFinite(value.X) || !double.IsFinite(value.Y) || !double.IsFinite(value.Z))
            throw new InvalidDataException("操作 " + id + " 的中心坐标无效。");
    }

    /// <summary>
    /// True only for finite values greater than 0 and at most 1000.
    /// </summary>
    private static bool IsProfileDimension(double value) =>
        double.IsFinite(value) && value > 0 && value <= 1000;

    private static void RequireAxis(CadOperation operation)
    {
        // The axis must be present and a defined enum value.
        if (operation.Axis is not { } axis || !Enum.IsDefined(axis))
            throw new InvalidDataException("操作 " + operation.Id + " 的轴无效。");
    }
    private static void RequireTargets(CadOperation operation, int count)
    {
        // Requires an exact count, so RequireTargets(operation, 0) forbids any target.
        if (operation.TargetRefs.Count != count)
            throw new InvalidDataException("操作 " + operation.Id + " 的目标数量无效。");
    }
    private static void RequireAtLeastTargets(CadOperation operation, int count)
    {
        if (operation.TargetRefs.Count < count)
            throw new InvalidDataException("操作 " + operation.Id + " 的目标数量不足。");
    }
    private static void RequireResult(CadOperation operation)
    {
        // A whitespace-only ResultRef counts as missing.
        if (string.IsNullOrWhiteSpace(operation.ResultRef))
            throw CadCompilationDiagnostics.InvalidOperationFields(
                "操作 " + operation.Id + " 缺少结果引用。", operation.Id,
                "nodes[].blocks[].template.resultRef");
    }
    private static void RequireNoResult(CadOperation operation)
    {
        // Any non-null ResultRef is rejected, even an empty string.
        if (operation.ResultRef is not null)
            throw CadCompilationDiagnostics.InvalidOperationFields(
                "操作 " + operation.Id + " 不允许结果引用。", operation.Id,
                "nodes[].blocks[].template.resultRef");
    }
}
