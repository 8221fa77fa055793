/*
 * Checks an AI-generated modeling plan against the scene it is meant to change and throws at the
 * first rule it breaks. Schema 3 plans go to the v3 validator and schema 1 plans are checked here.
 * For schema 1, the plan envelope and scene references are checked first. Then the operations are
 * replayed in order against a dictionary of live references. It starts with the scene objects,
 * gains each result reference an operation creates and loses the inputs a boolean consumes, so an
 * operation may only target objects that exist at that point in the plan. Rule failures throw
 * InvalidDataException, with the operation id added to the message when it is missing; a scene
 * revision mismatch throws InvalidOperationException instead.
 */
namespace TorviNia.AiServer.Contracts;

public static class AiPlanContractValidator
{
    /// <summary>
    /// Shape names are matched case-sensitively, so "Box" is rejected. "text" is valid only through
    /// addText.
    /// </summary>
    private static readonly HashSet<string> SupportedShapes = new(StringComparer.Ordinal)
    {
        "box", "cylinder", "sphere", "cone", "frustum", "triangularPrism",
        "roundedBox", "torus", "tube", "text",
        "wedge", "hemisphere", "capsule", "roundedCylinder", "starPrism"
    };
    /// <summary>
    /// Kept as an ordered array so Operations exposes the names in this order, while the set built
    /// from it below serves the lookups.
    /// </summary>
    private static readonly string[] SupportedOperationList =
    [
        "addShape", "addText", "setTransform", "setRole",
        "duplicate", "align", "mirror", "moveToPlate", "snapBelow", "boolean"
    ];
    private static readonly HashSet<string> SupportedOperations = SupportedOperationList.ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Limits per plan: total operations, objects created by addShape, addText, duplicate or
    /// boolean, and live objects after any single operation.
    /// </summary>
    private const int MaximumOperations = 64;
    private const int MaximumCreatedObjects = 32;
    private const int MaximumSceneObjects = 128;

    public static IReadOnlyCollection<string> Operations => SupportedOperationList;
    /// <summary>
    /// Schema 3 operation names, taken from the v3 validator.
    /// </summary>
    public static IReadOnlyCollection<string> V3Operations => AiV3PlanContractValidator.Operations;

    public static void Validate(AiModelingPlanDto plan, AiPlanValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(context);

        // Schema 3 is handed over entirely and skips every check below. Any version other than 1
        // or 3 is rejected.
        if (context.SchemaVersion == 3)
        {
            AiV3PlanContractValidator.Validate(plan, context);
            return;
        }
        if (context.SchemaVersion != 1)
        {
            throw new InvalidDataException("AI 计划 schemaVersion 不受支持。");
        }

        ValidateEnvelope(plan, context);
        // Building this dictionary relies on ValidateEnvelope having already rejected duplicate
        // scene references, since ToDictionary throws on a repeated key.
        var activeRefs = context.Objects.ToDictionary(item => item.Reference, item => item, StringComparer.Ordinal);
        var selection = context.Selection.ToHashSet(StringComparer.Ordinal);
        // Every selected reference must name a scene object; later scope checks test selection
        // membership only for non-"new:" references.
        if (selection.Any(reference => !activeRefs.ContainsKey(reference)))
        {
            throw new InvalidDataException("AI 场景选择包含未知引用。");
        }

        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        // Result names are checked against this set, which never loses entries. A result therefore
        // can never reuse a scene reference or an earlier result, even one a boolean has since
        // consumed.
        var resultRefs = new HashSet<string>(activeRefs.Keys, StringComparer.Ordinal);
        var createdCount = 0;
        // Operations are checked strictly in plan order, so a target must be created by an earlier
        // operation; referring to a later result fails as "not yet created".
        foreach (var operation in plan.Operations)
        {
            ValidateOperationId(operation, operationIds);
            try
            {
                if (!SupportedOperations.Contains(operation.Kind))
                {
                    throw new InvalidDataException($"不支持 AI 操作：{operation.Kind}");
                }

                // Only addShape, addText, duplicate and boolean may carry and must carry a
                // resultRef; the others call RequireNoResult.
                switch (operation.Kind)
                {
                    case "addShape":
                        ValidateAdd(operation, isText: false);
                        AddResult(operation, activeRefs, resultRefs, ref createdCount);
                        break;
                    case "addText":
                        ValidateAdd(operation, isText: true);
                        AddResult(operation, activeRefs, resultRefs, ref createdCount);
                        break;
                    case "setTransform":
                        RequireNoResult(operation);
                        RequireOnlyCommonFields(operation, allowTransform: true);
                        ValidateTransform(operation.Transform);
                        // setTransform takes exactly one target, while setRole, mirror, snapBelow
                        // and moveToPlate take one or more.
                        ValidateMutableTargets(operation, context.Scope, activeRefs, selection, exactCount: 1);
                        break;
                    case "setRole":
                        RequireNoResult(operation);
                        RequireOnlyCommonFields(operation, allowRole: true);
                        ValidateRole(operation.Role);
                        ValidateMutableTargets(operation, context.Scope, activeRefs, selection);
                        break;
                    case "duplicate":
                        RequireOnlyCommonFields(operation, allowName: true, allowTransform: true);
                        ValidateOptionalName(operation.Name);
                        if (operation.Transform is not null)
                        {
                            ValidateTransform(operation.Transform);
                        }
                        ValidateReferenceTargets(operation, activeRefs, exactCount: 1);
                        // The duplicate source is checked only against the selection under
                        // modifySelection, not for lock or visibility.
                        EnsureDuplicateSourceAllowed(operation.TargetRefs![0], context.Scope, selection);
                        AddResult(operation, activeRefs, resultRefs, ref createdCount);
                        break;
                    case "align":
                        RequireNoResult(operation);
                        RequireOnlyCommonFields(operation, allowAxis: true, allowMode: true);
                        ValidateAxis(operation.Axis);
                        ValidateAlignmentMode(operation.Mode);
                        ValidateReferenceTargets(operation, activeRefs, minimumCount: 2);
                        // The first align target must only exist; scope, lock and visibility rules
                        // apply to the remaining targets alone.
                        ValidateMutableReferences(operation.TargetRefs!.Skip(1), context.Scope, activeRefs, selection);
                        break;
                    case "mirror":
                        RequireNoResult(operation);
                        RequireOnlyCommonFields(operation, allowAxis: true);
                        ValidateAxis(operation.Axis);
                        ValidateMutableTargets(operation, context.Scope, activeRefs, selection);
                        break;
                    case "snapBelow":
                    case "moveToPlate":
                        RequireNoResult(operation);
                        RequireOnlyCommonFields(operation);
                        ValidateMutableTargets(operation, context.Scope, activeRefs, selection);
                        break;
                    case "boolean":
                        RequireOnlyCommonFields(operation, allowName: true, allowMode: true);
                        ValidateOptionalName(operation.Name);
                        ValidateBooleanMode(operation.Mode);
                        ValidateReferenceTargets(operation, activeRefs, minimumCount: 2);
                        ValidateMutableReferences(operation.TargetRefs!, context.Scope, activeRefs, selection);
                        // Boolean inputs leave the live set before the result is added. For
                        // example, 3 targets out of 10 live objects leave 8 after the result is
                        // registered, and later operations can no longer refer to the inputs.
                        foreach (var target in operation.TargetRefs!)
                        {
                            activeRefs.Remove(target);
                        }
                        AddResult(operation, activeRefs, resultRefs, ref createdCount);
                        break;
                }

                // Checked after each operation, so a plan that briefly exceeds 128 live objects
                // fails even if a later boolean would bring the count back down.
                if (activeRefs.Count > MaximumSceneObjects)
                {
                    throw new InvalidDataException("AI 计划执行后的对象数量超过上限。");
                }
            }
            catch (InvalidDataException error) when (!error.Message.Contains(operation.Id, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"AI 操作 {operation.Id} 校验失败：{error.Message}", error);
            }
        }
    }

    private static void ValidateEnvelope(AiModelingPlanDto plan, AiPlanValidationContext context)
    {
        // Scope must be one of the three known values, matched case-sensitively.
        if (context.Scope is not ("newModel" or "addToCurrent" or "modifySelection"))
        {
            throw new InvalidDataException("AI 请求范围无效。");
        }
        // A different exception type and a fixed code string keep a stale scene apart from content
        // errors, which all throw InvalidDataException.
        if (!string.Equals(plan.SceneRevision, context.SceneRevision, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("AI_SCENE_STALE");
        }
        if (plan.PlanId == Guid.Empty)
        {
            throw new InvalidDataException("AI 计划缺少 planId。");
        }
        // The summary must hold at least one non-whitespace character and at most 500 characters.
        if (string.IsNullOrWhiteSpace(plan.Summary) || plan.Summary.Length > 500)
        {
            throw new InvalidDataException("AI 计划摘要无效。");
        }
        if (plan.Operations.Count is < 1 or > MaximumOperations)
        {
            throw new InvalidDataException("AI 计划操作数量必须为 1 到 64。");
        }
        // At most 16 assumptions and 16 warnings, and each entry must be non-blank and no longer
        // than 500 characters.
        if (plan.Assumptions.Count > 16 || plan.Warnings.Count > 16 ||
            plan.Assumptions.Concat(plan.Warnings).Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 500))
        {
            throw new InvalidDataException("AI 计划提示无效或超过上限。");
        }
        if (context.Objects.Count > MaximumSceneObjects)
        {
            throw new InvalidDataException("AI 场景对象数量超过上限。");
        }
        // Scene references must start with "scene:", be at most 64 characters long and be unique.
        // The "scene:" prefix keeps them apart from the "new:" result references the scope checks
        // rely on.
        if (context.Objects.Any(item => string.IsNullOrWhiteSpace(item.Reference) || item.Reference.Length > 64 ||
                                        !item.Reference.StartsWith("scene:", StringComparison.Ordinal)) ||
            context.Objects.Select(item => item.Reference).Distinct(StringComparer.Ordinal).Count() != context.Objects.Count)
        {
            throw new InvalidDataException("AI 场景包含重复或无效引用。");
        }
        // newModel starts from an empty scene, so every target in such a plan must be a "new:"
        // result.
        if (context.Scope == "newModel" && context.Objects.Count != 0)
        {
            throw new InvalidDataException("newModel 范围不能携带现有对象。");
        }
    }

    private static void ValidateOperationId(AiOperationDto operation, HashSet<string> operationIds)
    {
        // Because of short-circuiting, Add runs only for ids that pass the blank and length
        // checks; it both records the id and reports a repeat.
        if (string.IsNullOrWhiteSpace(operation.Id) || operation.Id.Length > 64 || !operationIds.Add(operation.Id))
        {
            throw new InvalidDataException("AI 计划包含重复或无效操作 ID。");
        }
    }

    private static void ValidateAdd(AiOperationDto operation, bool isText)
    {
        // Text and font fields are allowed only when isText is true; TargetRefs and ResultRef are
        // outside this check and are handled separately.
        RequireOnlyCommonFields(operation, allowName: true, allowRole: true, allowTransform: true,
            allowText: isText, allowFont: isText);
        if (operation.TargetRefs is { Count: > 0 })
        {
            throw new InvalidDataException("新增操作不能包含目标引用。");
        }
        if (operation.ShapeKind is null || !SupportedShapes.Contains(operation.ShapeKind))
        {
            throw new InvalidDataException("AI 计划包含未知基础形状。");
        }
        // Evaluated as isText != (ShapeKind is "text"). For example, addShape with "text" gives
        // false != true and is rejected, and addText with "box" gives true != false and is
        // rejected.
        if (isText != operation.ShapeKind is "text")
        {
            throw new InvalidDataException(isText ? "addText 只能创建文字形状。" : "文字必须使用 addText 操作。");
        }
        // Unlike duplicate and boolean, which use ValidateOptionalName, add operations require a
        // name as well as a role and a transform.
        if (string.IsNullOrWhiteSpace(operation.Name) || operation.Name.Length > 200)
        {
            throw new InvalidDataException("AI 对象名称无效。");
        }
        ValidateRole(operation.Role);
        ValidateTransform(operation.Transform);
        if (isText)
        {
            // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
            // uses two of the 32.
            if (string.IsNullOrWhiteSpace(operation.Text) || operation.Text.Length > 32)
            {
                throw new InvalidDataException("AI 文字必须为 1 到 32 个字符。");
            }
            // Only these two exact font identifiers are accepted; a missing font also fails.
            if (operation.FontFamily is not ("NotoSansMonoCjkScBold" or "NotoSerifCjkScRegular"))
            {
                throw new InvalidDataException("AI 计划包含未授权字体。");
            }
        }
    }

    private static void ValidateMutableTargets(AiOperationDto operation, string scope,
        IReadOnlyDictionary<string, AiPlanObjectContext> activeRefs, HashSet<string> selection,
        int? exactCount = null)
    {
        // With no exact count, at least one target is required; with an exact count, no minimum is
        // applied.
        ValidateReferenceTargets(operation, activeRefs, exactCount, exactCount is null ? 1 : null);
        ValidateMutableReferences(operation.TargetRefs!, scope, activeRefs, selection);
    }

    private static void ValidateReferenceTargets(AiOperationDto operation,
        IReadOnlyDictionary<string, AiPlanObjectContext> activeRefs, int? exactCount = null,
        int? minimumCount = null)
    {
        var references = operation.TargetRefs;
        // Target lists must be non-null, meet the count rule, contain no blank entries and have no
        // repeats. For example, ["new:a", "new:a"] gives Count 2 against Distinct 1 and is
        // rejected.
        if (references is null ||
            exactCount is { } exact && references.Count != exact ||
            minimumCount is { } minimum && references.Count < minimum ||
            references.Any(string.IsNullOrWhiteSpace) ||
            references.Count != references.Distinct(StringComparer.Ordinal).Count())
        {
            throw new InvalidDataException($"AI 操作 {operation.Id} 的目标引用无效。");
        }
        foreach (var reference in references)
        {
            // Existence is checked against the live set at this point in the plan, not against the
            // original scene.
            if (!activeRefs.ContainsKey(reference))
            {
                throw new InvalidDataException($"AI 操作引用不存在或尚未创建：{reference}");
            }
        }
    }

    /// <summary>
    /// Callers have already confirmed each reference exists in activeRefs, which keeps the indexer
    /// lookups below from throwing KeyNotFoundException.
    /// </summary>
    private static void ValidateMutableReferences(IEnumerable<string> references, string scope,
        IReadOnlyDictionary<string, AiPlanObjectContext> activeRefs, HashSet<string> selection)
    {
        foreach (var reference in references)
        {
            var isNewReference = reference.StartsWith("new:", StringComparison.Ordinal);
            // Under addToCurrent only objects created earlier in the same plan may be changed.
            // Under modifySelection, scene objects must also be selected. newModel adds no scope
            // rule because its plans contain only "new:" references.
            if (scope == "addToCurrent" && !isNewReference)
            {
                throw new InvalidDataException("addToCurrent 不能修改现有对象。");
            }
            if (scope == "modifySelection" && !isNewReference && !selection.Contains(reference))
            {
                throw new InvalidDataException("modifySelection 不能修改未选择对象。");
            }
            if (activeRefs[reference].IsLocked)
            {
                throw new InvalidDataException($"AI 计划不能修改锁定对象：{reference}");
            }
            if (!activeRefs[reference].IsVisible)
            {
                throw new InvalidDataException($"AI 计划不能修改隐藏对象：{reference}");
            }
        }
    }

    private static void EnsureDuplicateSourceAllowed(string reference, string scope, HashSet<string> selection)
    {
        if (scope == "modifySelection" && !reference.StartsWith("new:", StringComparison.Ordinal) && !selection.Contains(reference))
        {
            throw new InvalidDataException("modifySelection 不能复制未选择对象。");
        }
    }

    /// <summary>
    /// Runs after any target checks, so a failing operation does not count toward the 32 created
    /// objects.
    /// </summary>
    private static void AddResult(AiOperationDto operation, Dictionary<string, AiPlanObjectContext> activeRefs,
        HashSet<string> resultRefs, ref int createdCount)
    {
        var result = operation.ResultRef;
        // A result reference must be non-blank, at most 64 characters long, start with "new:" and
        // never have been used before in this plan or the scene.
        if (string.IsNullOrWhiteSpace(result) || result.Length > 64 || !result.StartsWith("new:", StringComparison.Ordinal) || !resultRefs.Add(result))
        {
            throw new InvalidDataException("AI 计划包含重复或无效结果引用。");
        }
        createdCount++;
        if (createdCount > MaximumCreatedObjects)
        {
            throw new InvalidDataException("AI 计划新建对象数量超过 32。");
        }
        // Registering the result lets later operations target it, and it then counts toward the
        // 128 live-object limit.
        activeRefs[result] = new AiPlanObjectContext(result, false, true, true);
    }

    private static void RequireNoResult(AiOperationDto operation)
    {
        if (operation.ResultRef is not null)
        {
            throw new InvalidDataException($"AI 操作 {operation.Id} 不允许结果引用。");
        }
    }

    /// <summary>
    /// Each optional field must be null unless its flag allows it. ShapeKind is allowed only on the
    /// two add operations whatever flags are passed.
    /// </summary>
    private static void RequireOnlyCommonFields(AiOperationDto operation, bool allowName = false,
        bool allowRole = false, bool allowTransform = false, bool allowText = false, bool allowFont = false,
        bool allowAxis = false, bool allowMode = false)
    {
        if ((!allowName && operation.Name is not null) ||
            (!allowRole && operation.Role is not null) ||
            (!allowTransform && operation.Transform is not null) ||
            (!allowText && operation.Text is not null) ||
            (!allowFont && operation.FontFamily is not null) ||
            (!allowAxis && operation.Axis is not null) ||
            (!allowMode && operation.Mode is not null))
        {
            throw new InvalidDataException($"AI 操作 {operation.Id} 包含未定义字段。");
        }
        if (operation.Kind is not ("addShape" or "addText") && operation.ShapeKind is not null)
        {
            throw new InvalidDataException($"AI 操作 {operation.Id} 包含未定义形状字段。");
        }
    }

    private static void ValidateOptionalName(string? name)
    {
        // Null means no name was given and passes; a given name must be non-blank and at most 200
        // characters long.
        if (name is not null && (string.IsNullOrWhiteSpace(name) || name.Length > 200))
        {
            throw new InvalidDataException("AI 对象名称无效。");
        }
    }

    private static void ValidateRole(string? role)
    {
        // The null case falls under "is not", so a missing value fails here and in the axis and
        // mode checks below.
        if (role is not ("solid" or "hole"))
        {
            throw new InvalidDataException("AI 对象角色无效。");
        }
    }

    private static void ValidateAxis(string? axis)
    {
        if (axis is not ("x" or "y" or "z"))
        {
            throw new InvalidDataException("AI 操作轴无效。");
        }
    }

    private static void ValidateAlignmentMode(string? mode)
    {
        if (mode is not ("minimum" or "center" or "maximum"))
        {
            throw new InvalidDataException("AI 对齐模式无效。");
        }
    }

    private static void ValidateBooleanMode(string? mode)
    {
        if (mode is not ("union" or "subtract" or "intersect"))
        {
            throw new InvalidDataException("AI 布尔模式无效。");
        }
    }

    /// <summary>
    /// A transform is required whenever this runs. For duplicate it is optional, because the caller
    /// calls this only when a transform is present.
    /// </summary>
    private static void ValidateTransform(AiTransformDto? transform)
    {
        if (transform is null)
        {
            throw new InvalidDataException("AI 操作缺少变换。");
        }
        if (!IsFinite(transform.Position) || !IsFinite(transform.RotationDegrees) ||
            !IsFinitePositive(transform.Size))
        {
            throw new InvalidDataException("AI 变换包含无效数值。");
        }
        // Each size component must lie in the range greater than 0 and at most 1000. Zero and
        // negative sizes are already rejected by IsFinitePositive.
        if (transform.Size.X > 1000 || transform.Size.Y > 1000 || transform.Size.Z > 1000)
        {
            throw new InvalidDataException("AI 对象尺寸超过协议上限。");
        }
        // A missing mirror scale counts as no mirroring, which is (1, 1, 1).
        var mirror = transform.MirrorScale ?? new AiVector3Dto(1, 1, 1);
        if (!IsMirror(mirror.X) || !IsMirror(mirror.Y) || !IsMirror(mirror.Z))
        {
            throw new InvalidDataException("AI 镜像值只能为 1 或 -1。");
        }
    }

    private static bool IsFinite(AiVector3Dto value) => double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z);
    private static bool IsFinitePositive(AiVector3Dto value) => IsFinite(value) && value.X > 0 && value.Y > 0 && value.Z > 0;
    /// <summary>
    /// Accepts values within 0.000001 of 1 or -1. For example, -1.0000005 gives |1.0000005 - 1| =
    /// 5e-7 and passes, while 0.5 gives 0.5 and fails. NaN and infinity fail the finite check.
    /// </summary>
    private static bool IsMirror(double value) => double.IsFinite(value) && Math.Abs(Math.Abs(value) - 1) < 0.000001;
}
