/*
 * Checks an AI-produced modeling plan against a scene summary and throws on the first broken rule.
 * It never changes the plan. Validate checks the plan envelope and parameters first, then takes
 * one of two paths. A flat operation list is walked in order while a dictionary of live references
 * is updated. A block tree is checked three times: for structure and expressions, for references
 * along every branch, and for worst-case expansion counts found by interval arithmetic over
 * parameter ranges. Both paths share the per-operation field checks and end by matching
 * explanation steps against the top-level ids.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.AiServer.Contracts;

public static partial class AiV3PlanContractValidator
{
    /// <summary>
    /// Caps the number of top-level operations or blocks. The same value is reused as the maximum
    /// length of ids, references, identifiers and parameter labels.
    /// </summary>
    public const int MaximumTopLevelItems = 64;
    /// <summary>
    /// Upper bound on operations after every repeat is unrolled at its largest possible count. The
    /// saturating arithmetic further down stops counting once this is passed.
    /// </summary>
    public const int MaximumExpandedOperations = 512;
    /// <summary>
    /// Cap on created objects, with every array copy counted. It applies to the exact running count
    /// on the flat path and to the worst-case bound on the block path.
    /// </summary>
    public const int MaximumCreatedObjects = 128;
    public const int MaximumParameters = 8;
    /// <summary>
    /// Maximum number of explanation steps a plan may carry.
    /// </summary>
    public const int MaximumSteps = 10;
    /// <summary>
    /// Limit on a repeat count's upper bound and on the number of copies a linear, circular or grid
    /// array may make.
    /// </summary>
    public const int MaximumRepeatCount = 100;
    /// <summary>
    /// Cap on objects in the scene summary carried by the validation context.
    /// </summary>
    private const int MaximumSceneObjects = 128;
    /// <summary>
    /// Cap on deleted objects per plan, and also the largest target list one delete operation may
    /// have.
    /// </summary>
    private const int MaximumDeleteObjects = 16;
    private const int MaximumProfiles = 4;
    /// <summary>
    /// Nesting depth allowed for blocks. Top-level blocks are at depth 0, so seventeen levels pass
    /// and an eighteenth throws.
    /// </summary>
    private const int MaximumDepth = 16;
    /// <summary>
    /// Counted as letters in the profile path strings, not as parsed coordinates.
    /// </summary>
    private const int MaximumOriginalProfilePoints = 50_000;
    /// <summary>
    /// Cap on (max - min) / step for a parameter. For example, min 0, max 10,000 and step 0.001
    /// gives about 10,000,000 steps and is rejected.
    /// </summary>
    private const int MaximumParameterStepCount = 1_000_000;

    /// <summary>
    /// Ordered list of every operation kind the validator knows. It doubles as the default enable
    /// list when the context supplies none.
    /// </summary>
    private static readonly string[] SupportedOperationList =
    [
        "addShape", "addText", "setTransform", "setRole", "duplicate", "align", "mirror", "moveToPlate",
        "snapBelow", "boolean", "group", "ungroup", "setPrimitiveParameters", "setAppearance",
        "createLinearArray", "createCircularArray", "createGridArray", "setText", "rename", "extrudeProfile",
        "delete", "setWorkplane", "resetWorkplane"
    ];
    public static IReadOnlyCollection<string> Operations => SupportedOperationList;
    /// <summary>
    /// Ordinal set built from the same list, so kind lookups are case-sensitive.
    /// </summary>
    private static readonly HashSet<string> SupportedOperations = new(SupportedOperationList, StringComparer.Ordinal);
    /// <summary>
    /// Values accepted for ShapeKind on addShape and addText. ValidateShape reserves "text" for
    /// addText alone.
    /// </summary>
    private static readonly HashSet<string> SupportedShapes = ["box", "cylinder", "sphere", "cone", "frustum", "triangularPrism", "roundedBox", "torus", "tube", "text", "wedge", "hemisphere", "capsule", "roundedCylinder", "starPrism"];
    /// <summary>
    /// Accepted ShapeDefinitionId values. This set is checked only for membership, separately from
    /// ShapeKind.
    /// </summary>
    private static readonly HashSet<string> SupportedShapeDefinitions = ["basic.box", "basic.cylinder", "basic.sphere", "basic.cone", "basic.frustum", "basic.triangular-prism", "basic.rounded-box", "basic.torus", "basic.tube", "basic.text", "basic.pyramid", "basic.polygon-prism", "basic.hex-prism", "basic.chamfered-box", "basic.wedge", "basic.hemisphere", "basic.capsule", "basic.rounded-cylinder", "creative.star-prism"];
    /// <summary>
    /// Slot names that an operation block's bindings may target. ValidateOperationBindingRanges
    /// gives the size and count slots extra range checks.
    /// </summary>
    private static readonly HashSet<string> BindingSlots = ["positionX", "positionY", "positionZ", "rotationX", "rotationY", "rotationZ", "sizeX", "sizeY", "sizeZ", "count", "countY", "spacing", "spacingY", "angleDegrees", "centerX", "centerY", "centerZ"];

    /// <summary>
    /// Returns normally only if the whole plan passes; otherwise it throws on the first failure.
    /// The envelope check runs first and settles that exactly one of operations or blocks is
    /// present. Only then does either path run. The parameter map built next feeds both the block
    /// checks and the bound calculation.
    /// </summary>
    public static void Validate(AiModelingPlanDto plan, AiPlanValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(context);
        ValidateEnvelope(plan, context);
        // Yields the parameters keyed by id. For an operations plan the map is always empty.
        var parameters = ValidateParameters(plan.Parameters, plan.Blocks is { Count: > 0 });
        // A null enable list means every supported kind is enabled. A non-null list may narrow
        // that set but may not name unknown kinds.
        var enabled = context.EnabledOperations ?? SupportedOperationList;
        if (enabled.Any(operation => !SupportedOperations.Contains(operation))) throw new InvalidDataException("AI v3 启用列表包含未知操作。");
        IReadOnlyList<string> topLevelIds;
        if (plan.Blocks is { Count: > 0 })
        {
            // Structural and reference checks run before the bound calculation. They reject
            // malformed expressions and undeclared variables before the interval evaluator in
            // CalculateBounds meets them.
            topLevelIds = ValidateBlocks(plan.Blocks, parameters, context, enabled);
            // Worst-case counts over all parameter values. Each field saturates at one above its
            // limit, so the comparisons below detect overflow without arithmetic exceptions.
            var bounds = CalculateBounds(plan.Blocks, parameters);
            if (bounds.OperationCount > MaximumExpandedOperations) throw new InvalidDataException("AI v3 受控程序展开后超过 512 个操作。");
            if (bounds.CreatedObjectCount > MaximumCreatedObjects) throw new InvalidDataException("AI v3 受控程序新建对象上界超过 128。");
            if (bounds.ProfileCount > MaximumProfiles) throw new InvalidDataException("单个 AI v3 计划最多挤出 4 个轮廓。");
            if (bounds.DeletedObjectCount > MaximumDeleteObjects) throw new InvalidDataException("单个 AI v3 计划最多删除 16 个对象。");
        }
        else
        {
            // On the flat path the top-level ids are the operation ids. They are collected here,
            // before ValidateOperations checks that they are unique.
            topLevelIds = [.. plan.Operations.Select(item => item.Id)];
            ValidateOperations(plan.Operations, context, enabled);
        }
        // Runs on both paths. Steps may cite only the top-level ids gathered above.
        ValidateSteps(plan.Steps, topLevelIds);
    }

    /// <summary>
    /// Worst-case operation, created-object, profile and deletion counts for a block program. Each
    /// parameter contributes the closed interval [Min, Max]. A returned field equal to its limit
    /// plus one means that limit was exceeded.
    /// </summary>
    public static AiPlanExpansionBounds CalculateBounds(IReadOnlyList<AiBlockDto> blocks, IReadOnlyDictionary<string, AiParameterDto> parameters)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(parameters);
        // Parameter intervals seed the variable scope. setVariable and repeat blocks add further
        // names while the tree is walked.
        var ranges = parameters.ToDictionary(item => item.Key, item => new NumericRange(item.Value.Min, item.Value.Max), StringComparer.Ordinal);
        return CalculateBoundsCore(blocks, parameters, ranges, 0);
    }

    /// <summary>
    /// Checks plan-wide fields and the scene summary before any operation is examined.
    /// </summary>
    private static void ValidateEnvelope(AiModelingPlanDto plan, AiPlanValidationContext context)
    {
        if (context.Scope is not ("newModel" or "addToCurrent" or "modifySelection")) throw new InvalidDataException("AI 请求范围无效。");
        // Unlike every other check here, this throws InvalidOperationException with a code
        // message. A handler that catches InvalidDataException will therefore not intercept it.
        if (!string.Equals(plan.SceneRevision, context.SceneRevision, StringComparison.Ordinal)) throw new InvalidOperationException("AI_SCENE_STALE");
        if (plan.PlanId == Guid.Empty) throw new InvalidDataException("AI 计划缺少 planId。");
        if (string.IsNullOrWhiteSpace(plan.Summary) || plan.Summary.Length > 500) throw new InvalidDataException("AI 计划摘要无效。");
        // Assumptions and warnings are limited to 16 entries each. Every entry must be non-blank
        // and at most 500 characters.
        if (plan.Assumptions.Count > 16 || plan.Warnings.Count > 16 || plan.Assumptions.Concat(plan.Warnings).Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 500))
            throw new InvalidDataException("AI 计划提示无效或超过上限。");
        var topLevelProgram = plan.Operations.Count > 0;
        var program = plan.Blocks is { Count: > 0 };
        // Exactly one of the two lists must be non-empty; both empty or both filled is rejected. A
        // null Blocks counts as empty.
        if (topLevelProgram == program) throw new InvalidDataException("AI v3 计划必须在 operations 与 blocks 中二选一。");
        // Blocks is known to be non-empty here whenever Operations is empty, because of the check
        // above.
        var count = topLevelProgram ? plan.Operations.Count : plan.Blocks!.Count;
        if (count is < 1 or > MaximumTopLevelItems) throw new InvalidDataException("AI v3 顶层计划项必须为 1 到 64 个。");
        // Parameters belong only to block programs. ValidateParameters repeats this rule from its
        // own inputs.
        if (topLevelProgram && plan.Parameters is { Count: > 0 }) throw new InvalidDataException("纯 operations 计划不能携带 parameters。");
        if (context.Objects.Count > MaximumSceneObjects) throw new InvalidDataException("AI 场景摘要压缩后仍超过 128 个对象。");
        // Every scene reference must be non-blank, at most 64 characters, start with "scene:" and
        // be unique. Created results use the "new:" prefix, so they cannot collide with these.
        if (context.Objects.Any(item => string.IsNullOrWhiteSpace(item.Reference) || item.Reference.Length > MaximumTopLevelItems || !item.Reference.StartsWith("scene:", StringComparison.Ordinal))
            || context.Objects.Select(item => item.Reference).Distinct(StringComparer.Ordinal).Count() != context.Objects.Count) throw new InvalidDataException("AI 场景包含重复或无效引用。");
        // The selection may name only objects present in the summary. Repeated entries in the
        // selection are not rejected here.
        if (context.Selection.Any(reference => !context.Objects.Any(item => string.Equals(item.Reference, reference, StringComparison.Ordinal))))
            throw new InvalidDataException("AI 场景选择包含未知引用。");
        // A newModel request starts from an empty scene. With no objects, the check above also
        // forces the selection to be empty.
        if (context.Scope == "newModel" && context.Objects.Count > 0) throw new InvalidDataException("newModel 范围不能携带现有对象。");
    }

    /// <summary>
    /// Builds an ordinal id-to-parameter map after checking each parameter's identifier, labels,
    /// unit and numeric range. A null source is treated as an empty list.
    /// </summary>
    private static Dictionary<string, AiParameterDto> ValidateParameters(IReadOnlyList<AiParameterDto>? source, bool hasBlocks)
    {
        var parameters = source ?? [];
        if (!hasBlocks && parameters.Count > 0) throw new InvalidDataException("AI 参数只能用于 blocks 计划。");
        if (parameters.Count > MaximumParameters) throw new InvalidDataException("AI v3 参数数量超过 8。");
        var result = new Dictionary<string, AiParameterDto>(StringComparer.Ordinal);
        foreach (var parameter in parameters)
        {
            ValidateIdentifier(parameter.Id, "参数");
            // TryAdd fails on a repeated id, so the first occurrence wins and the second one
            // throws.
            if (!result.TryAdd(parameter.Id, parameter)) throw new InvalidDataException("AI 参数 ID 重复：" + parameter.Id);
            // Both labels must be non-blank and at most 64 characters, and the unit must be mm,
            // deg or count. All numbers must be finite, with min < max, step > 0 and default
            // within [min, max].
            if (string.IsNullOrWhiteSpace(parameter.Label) || parameter.Label.Length > MaximumTopLevelItems
                || string.IsNullOrWhiteSpace(parameter.LabelEn) || parameter.LabelEn.Length > MaximumTopLevelItems
                || parameter.Unit is not ("mm" or "deg" or "count") || !double.IsFinite(parameter.Min) || !double.IsFinite(parameter.Max) || !double.IsFinite(parameter.Step) || !double.IsFinite(parameter.Default)
                || parameter.Min >= parameter.Max || parameter.Step <= 0 || parameter.Default < parameter.Min || parameter.Default > parameter.Max)
                throw new InvalidDataException("AI 参数 " + parameter.Id + " 的范围或显示字段无效。");
            // Number of steps across the range. For example, min 0, max 10 and step 0.5 gives 20.
            var stepCount = (parameter.Max - parameter.Min) / parameter.Step;
            if (!double.IsFinite(stepCount) || stepCount > MaximumParameterStepCount) throw new InvalidDataException("AI 参数 " + parameter.Id + " 的步数超过安全上限。");
            // Count parameters must be whole, non-negative and step by exactly 1. For example, min
            // 1, max 6, default 3 and step 1 passes, while a default of 2.5 fails.
            if (parameter.Unit == "count" && (parameter.Step != 1 || !IsInteger(parameter.Min) || !IsInteger(parameter.Max) || !IsInteger(parameter.Default) || parameter.Min < 0))
                throw new InvalidDataException("整数型参数 " + parameter.Id + " 必须使用非负整数 min/max/default 和 step=1。");
        }
        return result;
    }

    /// <summary>
    /// Walks a flat operation list in order and simulates which references are live. Scene objects
    /// start live, delete and boolean consume their targets, and creating kinds add their "new:"
    /// result. Created, profile and deletion counts accumulate over the whole list and are compared
    /// with their caps at the end.
    /// </summary>
    private static void ValidateOperations(IReadOnlyList<AiOperationDto> operations, AiPlanValidationContext context, IReadOnlyCollection<string> enabled)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Live references start as the scene summary. ToDictionary would throw on a duplicate key,
        // but ValidateEnvelope has already ruled that out.
        var active = context.Objects.ToDictionary(item => item.Reference, item => item, StringComparer.Ordinal);
        // Holds every reference ever declared, consumed ones included. A result can therefore
        // never reuse a scene reference or an earlier result, even after that object is deleted.
        var allRefs = active.Keys.ToHashSet(StringComparer.Ordinal);
        var selection = context.Selection.ToHashSet(StringComparer.Ordinal);
        var createdCount = 0;
        var profileCount = 0;
        var deleteCount = 0;
        foreach (var operation in operations)
        {
            // The id check sits outside the try, so its own error is never rewrapped.
            ValidateOperationId(operation, ids);
            try
            {
                ValidateOperationFields(operation, context, enabled);
                ValidateOperationReferences(operation, context, active, allRefs, selection, ref createdCount, ref profileCount, ref deleteCount);
            }
            catch (InvalidDataException exception) when (!exception.Message.Contains(operation.Id, StringComparison.Ordinal))
            {
                throw new InvalidDataException("AI v3 操作 " + operation.Id + " 校验失败：" + exception.Message, exception);
            }
        }
        // Totals are checked after the walk, so one oversized array anywhere in the list fails the
        // plan.
        if (createdCount > MaximumCreatedObjects) throw new InvalidDataException("AI v3 计划新建对象数量超过 128。");
        if (profileCount > MaximumProfiles) throw new InvalidDataException("单个 AI v3 计划最多挤出 4 个轮廓。");
        if (deleteCount > MaximumDeleteObjects) throw new InvalidDataException("单个 AI v3 计划最多删除 16 个对象。");
    }

    /// <summary>
    /// Checks the top-level block ids, then the whole tree's structure and expressions, then
    /// references along every branch. It returns the top-level ids for step validation.
    /// </summary>
    private static string[] ValidateBlocks(IReadOnlyList<AiBlockDto> blocks, IReadOnlyDictionary<string, AiParameterDto> parameters, AiPlanValidationContext context, IReadOnlyCollection<string> enabled)
    {
        var topIds = new HashSet<string>(StringComparer.Ordinal);
        // Each top-level block needs a unique id of at most 64 characters that starts with "b:".
        // Nested blocks are not held to this rule.
        foreach (var block in blocks)
            if (string.IsNullOrWhiteSpace(block.Id) || block.Id.Length > MaximumTopLevelItems || !block.Id.StartsWith("b:", StringComparison.Ordinal) || !topIds.Add(block.Id))
                throw new InvalidDataException("AI v3 顶层块必须有唯一 b: ID。");
        // Parameter ids form the initial scope, so variables and loop variables cannot reuse them.
        var names = new HashSet<string>(parameters.Keys, StringComparer.Ordinal);
        var profileCount = 0;
        // Each extrudeProfile in the tree is counted once here, whatever repeats enclose it.
        // CalculateBounds multiplies by repeat counts later.
        ValidateBlockList(blocks, parameters, context, enabled, names, ref profileCount, 0, topLevel: true);
        if (profileCount > MaximumProfiles) throw new InvalidDataException("单个 AI v3 计划最多挤出 4 个轮廓。");
        // Runs only after the structural pass has confirmed that every operation block has an op
        // and every repeat has a count.
        ValidateBlockReferences(blocks, parameters, context);
        return [.. topIds];
    }

    /// <summary>
    /// Recursive structural check. declaredNames is the scope visible at this point. Sequence
    /// children share and extend it, while repeat bodies and if branches get copies, so names
    /// declared inside them do not leak out.
    /// </summary>
    private static void ValidateBlockList(IReadOnlyList<AiBlockDto> blocks, IReadOnlyDictionary<string, AiParameterDto> parameters, AiPlanValidationContext context, IReadOnlyCollection<string> enabled, HashSet<string> declaredNames, ref int profileCount, int depth, bool topLevel = false)
    {
        // Depth grows by one for each repeat, if or sequence level.
        if (depth > MaximumDepth) throw new InvalidDataException("AI v3 blocks 嵌套超过 16 层。");
        foreach (var block in blocks)
        {
            // Ids on nested blocks are optional and only their length is checked.
            if (!topLevel && !string.IsNullOrEmpty(block.Id) && block.Id.Length > MaximumTopLevelItems)
                throw new InvalidDataException("AI v3 嵌套块 ID 超过上限。");
            switch (block.Block)
            {
                case "operation":
                    // Each block kind lists the fields it may carry. Any other non-null field
                    // rejects the block.
                    RequireBlockFields(block, allowOp: true, allowBindings: true);
                    var operation = block.Op ?? throw new InvalidDataException("operation 块缺少 op。");
                    // Field checks run first, then the profile is counted, then binding slot names
                    // and binding expressions are checked against the current scope.
                    try { ValidateOperationFields(operation, context, enabled); if (operation.Kind == "extrudeProfile") profileCount++; ValidateBindings(block.Bindings, declaredNames); }
                    catch (InvalidDataException exception) when (string.IsNullOrWhiteSpace(operation.Id) || !exception.Message.Contains(operation.Id, StringComparison.Ordinal))
                    { throw new InvalidDataException($"AI v3 操作 {(string.IsNullOrWhiteSpace(operation.Id) ? "<missing>" : operation.Id)} 校验失败：{exception.Message}", exception); }
                    break;
                case "setVariable":
                    RequireBlockFields(block, allowName: true, allowValue: true);
                    // The value is checked before the name is added, so a variable cannot refer to
                    // itself.
                    ValidateIdentifier(block.Name, "变量");
                    var variableExpression = block.Value ?? throw new InvalidDataException("setVariable 缺少 value。");
                    ValidateGeneralExpression(variableExpression, declaredNames);
                    // Adding fails for a name already in scope, whether it is an earlier variable
                    // or a parameter.
                    if (!declaredNames.Add(block.Name!)) throw new InvalidDataException("AI v3 变量名重复或覆盖参数：" + block.Name);
                    break;
                case "repeat":
                    RequireBlockFields(block, allowIterationVariable: true, allowCount: true, allowBody: true);
                    ValidateIdentifier(block.IterationVariable, "循环变量");
                    // The loop variable exists only in the body's copy of the scope.
                    var loopDeclared = new HashSet<string>(declaredNames, StringComparer.Ordinal);
                    if (!loopDeclared.Add(block.IterationVariable!)) throw new InvalidDataException("AI v3 循环变量重名或覆盖参数：" + block.IterationVariable);
                    // The count's upper bound uses parameter maxima. For example, a count of n * 3
                    // where n has max 40 gives 120 and is rejected.
                    if (EvaluateCountUpper(block.Count ?? throw new InvalidDataException("repeat 缺少 count。"), parameters) > MaximumRepeatCount) throw new InvalidDataException("AI v3 repeat.count 上界超过 100。");
                    ValidateBlockList(block.Body ?? throw new InvalidDataException("repeat 缺少 body。"), parameters, context, enabled, loopDeclared, ref profileCount, depth + 1);
                    break;
                case "if":
                    RequireBlockFields(block, allowCondition: true, allowThen: true, allowElse: true);
                    var condition = block.Condition ?? throw new InvalidDataException("if 缺少 condition。");
                    // The condition is checked in the current scope, before either branch adds
                    // names.
                    ValidateCondition(condition, declaredNames);
                    // Each branch gets its own copy of the scope, so the two branches may declare
                    // the same name.
                    ValidateBlockList(block.Then ?? [], parameters, context, enabled, [.. declaredNames], ref profileCount, depth + 1);
                    ValidateBlockList(block.Else ?? [], parameters, context, enabled, [.. declaredNames], ref profileCount, depth + 1);
                    break;
                case "sequence":
                    RequireBlockFields(block, allowChildren: true);
                    // A sequence shares the caller's scope. Variables set inside it stay visible
                    // to the blocks that follow it.
                    ValidateBlockList(block.Children ?? throw new InvalidDataException("sequence 缺少 children。"), parameters, context, enabled, declaredNames, ref profileCount, depth + 1);
                    break;
                // Any value outside the five known kinds rejects the whole plan.
                default: throw new InvalidDataException("AI v3 包含未知块类型：" + block.Block);
            }
        }
    }

    /// <summary>
    /// Seeds the reference walk with the scene objects as live references. They also start the set
    /// of declared references that new results must not repeat.
    /// </summary>
    private static void ValidateBlockReferences(
        IReadOnlyList<AiBlockDto> blocks,
        IReadOnlyDictionary<string, AiParameterDto> parameters,
        AiPlanValidationContext context)
    {
        var active = context.Objects.ToDictionary(item => item.Reference, item => item, StringComparer.Ordinal);
        var allRefs = new HashSet<string>(active.Keys, StringComparer.Ordinal);
        var selection = context.Selection.ToHashSet(StringComparer.Ordinal);
        // The top level is not repeated and starts with no loop-local results.
        ValidateBlockReferenceList(
            blocks,
            parameters,
            context,
            active,
            allRefs,
            selection,
            insideRepeatedBody: false,
            repeatLocalResults: []);
    }

    /// <summary>
    /// Walks blocks in order while tracking live references. A branch or loop body may or may not
    /// run. Objects it consumes are treated as gone afterwards, and objects it creates do not
    /// become visible after it. setVariable blocks have no case here and do not affect references.
    /// resultDeclarations is shared by the whole walk, so a result name may appear only once
    /// anywhere, even across the two branches of an if.
    /// </summary>
    private static void ValidateBlockReferenceList(
        IReadOnlyList<AiBlockDto> blocks,
        IReadOnlyDictionary<string, AiParameterDto> parameters,
        AiPlanValidationContext context,
        Dictionary<string, AiPlanObjectContext> active,
        HashSet<string> resultDeclarations,
        HashSet<string> selection,
        bool insideRepeatedBody,
        HashSet<string> repeatLocalResults)
    {
        foreach (var block in blocks)
        {
            switch (block.Block)
            {
                case "operation":
                    {
                        var operation = block.Op
                            ?? throw new InvalidDataException("operation 块缺少 op。");
                        ValidateBlockOperationReferences(
                            operation,
                            context,
                            active,
                            resultDeclarations,
                            selection,
                            insideRepeatedBody,
                            repeatLocalResults);
                        break;
                    }

                case "sequence":
                    ValidateBlockReferenceList(
                        block.Children ?? [],
                        parameters,
                        context,
                        active,
                        resultDeclarations,
                        selection,
                        insideRepeatedBody,
                        repeatLocalResults);
                    break;

                case "repeat":
                    {
                        var countExpression = block.Count
                            ?? throw new InvalidDataException("repeat 缺少 count。");
                        // Only the count's upper bound matters here. Above 1, the body may run
                        // more than once.
                        var upper = EvaluateCountUpper(countExpression, parameters);

                        // Keys are captured before the body runs so that removals made in the body
                        // can be copied back.
                        var beforeBody = active.Keys.ToArray();
                        // The body works on its own copy, so results it creates do not enter the
                        // outer state.
                        var bodyState = new Dictionary<string, AiPlanObjectContext>(active, StringComparer.Ordinal);

                        // A body counts as repeated if this loop or any enclosing one may run more
                        // than once. A count bounded by 1 inside a loop of 5 is therefore still
                        // repeated. Local results restart empty, so a repeated delete or boolean
                        // may consume only objects created earlier in this same body.
                        ValidateBlockReferenceList(
                            block.Body ?? [],
                            parameters,
                            context,
                            bodyState,
                            resultDeclarations,
                            selection,
                            insideRepeatedBody || upper > 1,
                            repeatLocalResults: []);

                        // References consumed in the body are removed from the outer state.
                        // Results created in the body stay local to it.
                        foreach (var reference in beforeBody)
                        {
                            if (!bodyState.ContainsKey(reference))
                            {
                                active.Remove(reference);
                            }
                        }

                        break;
                    }

                case "if":
                    {
                        // Each branch starts from its own copy of the live references.
                        var thenState = new Dictionary<string, AiPlanObjectContext>(active, StringComparer.Ordinal);
                        var elseState = new Dictionary<string, AiPlanObjectContext>(active, StringComparer.Ordinal);

                        // Branches get separate copies of the loop-local results. A result made in
                        // one branch is then not treated as loop-local in the other.
                        ValidateBlockReferenceList(
                            block.Then ?? [],
                            parameters,
                            context,
                            thenState,
                            resultDeclarations,
                            selection,
                            insideRepeatedBody,
                            repeatLocalResults: [.. repeatLocalResults]);

                        ValidateBlockReferenceList(
                            block.Else ?? [],
                            parameters,
                            context,
                            elseState,
                            resultDeclarations,
                            selection,
                            insideRepeatedBody,
                            repeatLocalResults: [.. repeatLocalResults]);

                        // A reference stays live only if both branches left it live, since either
                        // branch may be the one that runs.
                        foreach (var reference in active.Keys.ToArray())
                        {
                            if (!thenState.ContainsKey(reference) || !elseState.ContainsKey(reference))
                            {
                                active.Remove(reference);
                            }
                        }

                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Checks one operation's targets against the live references and the request scope, then
    /// applies its effect. Delete and boolean remove their targets, and creating kinds register
    /// their "new:" result as a live entry. insideRepeatedBody and repeatLocalResults restrict what
    /// a body that may run several times can consume.
    /// </summary>
    private static void ValidateBlockOperationReferences(
        AiOperationDto operation,
        AiPlanValidationContext context,
        Dictionary<string, AiPlanObjectContext> active,
        HashSet<string> resultDeclarations,
        HashSet<string> selection,
        bool insideRepeatedBody,
        HashSet<string> repeatLocalResults)
    {
        try
        {
            foreach (var reference in operation.TargetRefs ?? [])
            {
                // A reference missing from the live map either never existed or was consumed
                // earlier on this path.
                if (!active.TryGetValue(reference, out var referenced))
                {
                    throw new InvalidDataException(
                        "AI v3 blocks 操作引用不存在或已失效：" + reference);
                }

                // Entries whose IsAddressable is false can be looked up but not targeted.
                if (!referenced.IsAddressable)
                {
                    throw new InvalidDataException(
                        "AI v3 blocks 不能直接操作聚合场景引用：" + reference);
                }

                var isNew = reference.StartsWith("new:", StringComparison.Ordinal);

                // Duplicate only reads its source. Locked or hidden objects may be copied, and
                // addToCurrent may copy existing objects. modifySelection still limits copies of
                // scene objects to the selection.
                if (operation.Kind != "duplicate")
                {
                    if (referenced.IsLocked)
                    {
                        throw new InvalidDataException(
                            "AI v3 blocks 不能修改锁定对象：" + reference);
                    }

                    if (!referenced.IsVisible)
                    {
                        throw new InvalidDataException(
                            "AI v3 blocks 不能修改隐藏对象：" + reference);
                    }

                    // addToCurrent may change only objects the plan itself created.
                    // modifySelection may change those plus selected scene objects.
                    if (context.Scope == "addToCurrent" && !isNew)
                    {
                        throw new InvalidDataException(
                            "addToCurrent blocks 不能修改现有对象。");
                    }

                    if (context.Scope == "modifySelection" && !isNew && !selection.Contains(reference))
                    {
                        throw new InvalidDataException(
                            "modifySelection blocks 不能修改未选择对象。");
                    }
                }
                else if (context.Scope == "modifySelection" && !isNew && !selection.Contains(reference))
                {
                    throw new InvalidDataException(
                        "modifySelection blocks 不能复制未选择对象。");
                }

                // In a loop that may run more than once, delete and boolean may consume only
                // objects created earlier in the same body. An object from outside the loop would
                // already be gone on the second pass.
                if (insideRepeatedBody
                    && operation.Kind is "delete" or "boolean"
                    && !repeatLocalResults.Contains(reference))
                {
                    throw new InvalidDataException(
                        "AI v3 repeat 不能重复消耗循环外对象。");
                }
            }

            // Targets are removed only after every target has passed the checks above.
            if (operation.Kind is "delete" or "boolean")
            {
                foreach (var reference in operation.TargetRefs ?? [])
                {
                    active.Remove(reference);
                }
            }

            if (operation.Kind is
                "addShape"
                or "addText"
                or "duplicate"
                or "boolean"
                or "extrudeProfile")
            {
                var result = operation.ResultRef
                    ?? throw new InvalidDataException("AI v3 blocks 创建操作缺少结果引用。");

                // The result must start with "new:", be at most 64 characters and be declared only
                // once in the whole program.
                if (!result.StartsWith("new:", StringComparison.Ordinal)
                    || result.Length > MaximumTopLevelItems
                    || !resultDeclarations.Add(result))
                {
                    throw new InvalidDataException(
                        "AI v3 blocks 结果引用重复或无效。");
                }

                // The new object becomes live for the blocks that follow on this path.
                active[result] = new AiPlanObjectContext(
                    result,
                    false,
                    true,
                    true);

                // Marking the result as loop-local lets later delete or boolean blocks in the same
                // repeated body consume it.
                repeatLocalResults.Add(result);
            }
        }
        catch (InvalidDataException exception)
            when (
                string.IsNullOrWhiteSpace(operation.Id)
                || !exception.Message.Contains(operation.Id, StringComparison.Ordinal))
        {
            // A blank id is reported as <missing> in the wrapped message.
            var operationId = string.IsNullOrWhiteSpace(operation.Id)
                ? "<missing>"
                : operation.Id;

            throw new InvalidDataException(
                $"AI v3 操作 {operationId} 校验失败：{exception.Message}",
                exception);
        }
    }

    /// <summary>
    /// Checks one operation's own fields without consulting the scene. The kind must be enabled and
    /// allowed by the feature flags, then per-kind rules apply to targets, the result and the
    /// payload. Both paths share this check. On the block path it runs once per operation block,
    /// whatever repeats enclose it.
    /// </summary>
    private static void ValidateOperationFields(AiOperationDto operation, AiPlanValidationContext context, IReadOnlyCollection<string> enabled)
    {
        // The kind must be both known and present in the enable list.
        if (!SupportedOperations.Contains(operation.Kind) || !enabled.Contains(operation.Kind, StringComparer.Ordinal))
            throw new InvalidDataException("不支持或未启用 AI v3 操作：" + operation.Kind);
        if (operation.Kind == "delete" && !context.AllowDelete) throw new InvalidDataException("AI v3 delete 功能开关未开启。");
        if (operation.Kind is "setWorkplane" or "resetWorkplane" && !context.AllowWorkplane) throw new InvalidDataException("AI v3 工作面功能开关未开启。");
        switch (operation.Kind)
        {
            // addShape and addText create an object from nothing. They need a result and no
            // targets, and ValidateShape matches the shape kind to the operation.
            case "addShape": case "addText": RequireResult(operation); RequireNoTargets(operation); ValidateShape(operation, operation.Kind == "addText"); break;
            // setTransform changes exactly one object and requires a full transform.
            case "setTransform": RequireTargets(operation, minimum: 1, maximum: 1); RequireNoResult(operation); ValidateTransform(operation.Transform, required: true); break;
            case "setRole": RequireTargets(operation, minimum: 1); RequireNoResult(operation); ValidateRole(operation.Role); break;
            case "duplicate": RequireTargets(operation, minimum: 1, maximum: 1); RequireResult(operation); ValidateOptionalName(operation.Name); ValidateTransform(operation.Transform, required: false); break;
            // align needs at least two targets, an axis and one of three modes.
            case "align": RequireTargets(operation, minimum: 2); RequireNoResult(operation); ValidateAxis(operation.Axis); if (operation.Mode is not ("minimum" or "center" or "maximum")) throw new InvalidDataException("AI v3 对齐模式无效。"); break;
            case "mirror": RequireTargets(operation, minimum: 1); RequireNoResult(operation); ValidateAxis(operation.Axis); break;
            case "moveToPlate" or "snapBelow" or "ungroup": RequireTargets(operation, minimum: 1); RequireNoResult(operation); break;
            // boolean combines at least two targets into one new result. The modes are union,
            // subtract and intersect.
            case "boolean": RequireTargets(operation, minimum: 2); RequireResult(operation); ValidateOptionalName(operation.Name); if (operation.Mode is not ("union" or "subtract" or "intersect")) throw new InvalidDataException("AI v3 布尔模式无效。"); break;
            case "group": RequireTargets(operation, minimum: 2); RequireNoResult(operation); ValidateOptionalName(operation.Name); break;
            case "setPrimitiveParameters": RequireTargets(operation, minimum: 1, maximum: 1); RequireNoResult(operation); ValidatePrimitivePatch(operation.PrimitiveParameters, required: true); break;
            case "setAppearance": RequireTargets(operation, minimum: 1, maximum: 1); RequireNoResult(operation); ValidateAppearance(operation.Appearance); break;
            // Linear and circular arrays copy one target 2 to 100 times along an axis. The spacing
            // or angle must be finite.
            case "createLinearArray": RequireTargets(operation, minimum: 1, maximum: 1); RequireNoResult(operation); ValidateAxis(operation.Axis); ValidateArray(operation.Count, operation.Spacing); break;
            case "createCircularArray": RequireTargets(operation, minimum: 1, maximum: 1); RequireNoResult(operation); ValidateAxis(operation.Axis); ValidateArray(operation.Count, operation.AngleDegrees); if (operation.Center is null || !IsFinite(operation.Center)) throw new InvalidDataException("AI v3 圆周阵列中心无效。"); break;
            // A grid needs both counts positive and their product between 2 and 100. The product
            // is computed in long so large counts cannot wrap. For example, 10 by 10 passes, while
            // 1 by 1 and 11 by 10 fail.
            case "createGridArray": RequireTargets(operation, minimum: 1, maximum: 1); RequireNoResult(operation); if (operation.Count is not { } gridCount || operation.CountY is not { } gridCountY || gridCount <= 0 || gridCountY <= 0 || (long)gridCount * gridCountY is < 2 or > MaximumRepeatCount || !IsFinite(operation.Spacing) || !IsFinite(operation.SpacingY)) throw new InvalidDataException("AI v3 网格阵列参数无效。"); break;
            case "setText": RequireTargets(operation, minimum: 1, maximum: 1); RequireNoResult(operation); ValidateText(operation.Text, operation.FontFamily, fontOptional: true); break;
            case "rename": RequireTargets(operation, minimum: 1, maximum: 1); RequireNoResult(operation); ValidateRequiredName(operation.Name); break;
            // extrudeProfile creates a named object from SVG paths. It needs a role and valid
            // dimensions and takes no targets.
            case "extrudeProfile": RequireNoTargets(operation); RequireResult(operation); ValidateRequiredName(operation.Name); ValidateRole(operation.Role); ValidateProfile(operation); ValidateTransform(operation.Transform, required: false); break;
            // delete accepts 1 to 16 targets and is allowed only when the scope is
            // modifySelection.
            case "delete": RequireTargets(operation, minimum: 1, maximum: MaximumDeleteObjects); RequireNoResult(operation); if (context.Scope != "modifySelection") throw new InvalidDataException("AI v3 delete 仅允许 modifySelection。"); break;
            // The normal must be finite with a length of at least 1e-6. For example, (0, 0, 1)
            // passes and (0, 0, 0) fails.
            case "setWorkplane": RequireNoTargets(operation); RequireNoResult(operation); if (operation.Origin is null || operation.Normal is null || !IsFinite(operation.Origin) || !IsFinite(operation.Normal) || VectorLength(operation.Normal) < 1e-6) throw new InvalidDataException("AI v3 工作面原点或法线无效。"); break;
            case "resetWorkplane": RequireNoTargets(operation); RequireNoResult(operation); break;
        }
    }

    /// <summary>
    /// Flat-path counterpart of the block reference check. It updates the live references in place
    /// and advances the running totals through the ref counters.
    /// </summary>
    private static void ValidateOperationReferences(AiOperationDto operation, AiPlanValidationContext context, Dictionary<string, AiPlanObjectContext> active, HashSet<string> allRefs, HashSet<string> selection, ref int createdCount, ref int profileCount, ref int deleteCount)
    {
        if (operation.TargetRefs is { Count: > 0 })
            foreach (var reference in operation.TargetRefs)
            {
                if (!active.TryGetValue(reference, out var referenced)) throw new InvalidDataException("AI v3 操作引用不存在或已失效：" + reference);
                if (!referenced.IsAddressable) throw new InvalidDataException("AI v3 不能直接操作聚合场景引用：" + reference);
                var isNew = reference.StartsWith("new:", StringComparison.Ordinal);
                // Duplicate only reads its source, so only the selection rule applies to it.
                if (operation.Kind == "duplicate")
                {
                    if (context.Scope == "modifySelection" && !isNew && !selection.Contains(reference)) throw new InvalidDataException("modifySelection 不能复制未选择对象。");
                }
                else
                {
                    if (referenced.IsLocked) throw new InvalidDataException("AI v3 不能修改锁定对象：" + reference);
                    if (!referenced.IsVisible) throw new InvalidDataException("AI v3 不能修改隐藏对象：" + reference);
                    if (context.Scope == "addToCurrent" && !isNew) throw new InvalidDataException("addToCurrent 不能修改现有对象。");
                    if (context.Scope == "modifySelection" && !isNew && !selection.Contains(reference)) throw new InvalidDataException("modifySelection 不能修改未选择对象。");
                }
            }
        // ValidateOperationFields ran first and required at least one target, so TargetRefs is
        // non-null here. Delete counts its targets and returns early because it creates nothing.
        if (operation.Kind == "delete")
        {
            foreach (var reference in operation.TargetRefs!) active.Remove(reference);
            deleteCount = checked(deleteCount + operation.TargetRefs!.Count);
            return;
        }
        else if (operation.Kind == "boolean")
            foreach (var reference in operation.TargetRefs!) active.Remove(reference);
        if (operation.Kind == "extrudeProfile") profileCount++;
        // One object for each creating kind, Count copies for linear and circular arrays, and
        // Count times CountY for grids. For example, a 4 by 5 grid adds 20.
        var addedByOperation = operation.Kind switch
        {
            "addShape" or "addText" or "boolean" or "duplicate" or "extrudeProfile" => 1,
            "createLinearArray" or "createCircularArray" => operation.Count ?? 0,
            "createGridArray" => checked((operation.Count ?? 0) * (operation.CountY ?? 0)),
            _ => 0
        };
        // checked makes an int overflow throw OverflowException instead of wrapping.
        createdCount = checked(createdCount + addedByOperation);
        if (operation.Kind is "addShape" or "addText" or "duplicate" or "boolean" or "extrudeProfile")
        {
            var result = operation.ResultRef!;
            // allRefs rejects any result that repeats a scene reference or an earlier result, even
            // a consumed one.
            if (!result.StartsWith("new:", StringComparison.Ordinal) || result.Length > MaximumTopLevelItems || !allRefs.Add(result)) throw new InvalidDataException("AI v3 结果引用重复或无效。");
            active[result] = new AiPlanObjectContext(result, false, true, true);
        }
        // Compares the live references plus the running created count with 10,000.
        if (active.Count + createdCount > 10_000) throw new InvalidDataException("AI v3 计划执行后超过文档对象上限。");
    }

    /// <summary>
    /// Computes worst-case counts by interval arithmetic. A sequence adds, an if takes the larger
    /// branch in each field, and a repeat multiplies its body by the count's upper bound. ranges
    /// holds the current interval of every parameter and variable. setVariable writes into it, so
    /// later siblings see the new interval.
    /// </summary>
    private static AiPlanExpansionBounds CalculateBoundsCore(IReadOnlyList<AiBlockDto> blocks, IReadOnlyDictionary<string, AiParameterDto> parameters, Dictionary<string, NumericRange> ranges, int depth)
    {
        if (depth > MaximumDepth) throw new InvalidDataException("AI v3 blocks 嵌套超过 16 层。");
        var totalBounds = new AiPlanExpansionBounds(0, 0, 0, 0);
        foreach (var block in blocks)
        {
            AiPlanExpansionBounds blockBounds;
            switch (block.Block)
            {
                case "operation":
                    {
                        var operation = block.Op
                            ?? throw new InvalidDataException("operation 块缺少 op。");

                        // Bound values are checked against size and count limits before they feed
                        // the created-object bound.
                        ValidateOperationBindingRanges(operation, block.Bindings, ranges);

                        // Every operation block contributes one operation per execution.
                        var operationCount = 1;
                        var createdObjectUpperBound = CreatedBoundForOperation(
                            operation,
                            block.Bindings,
                            ranges);

                        var createdProfileCount =
                            operation.Kind == "extrudeProfile" ? 1 : 0;

                        // A delete contributes its target count, which the field checks capped at
                        // 16.
                        var deletedObjectCount =
                            operation.Kind == "delete"
                                ? operation.TargetRefs?.Count ?? 0
                                : 0;

                        blockBounds = new AiPlanExpansionBounds(
                            operationCount,
                            createdObjectUpperBound,
                            createdProfileCount,
                            deletedObjectCount);

                        break;
                    }

                case "setVariable":
                    // The variable's interval becomes the interval of its value expression. The
                    // structural pass has already made each name unique in its scope.
                    ranges[block.Name ?? throw new InvalidDataException("setVariable 缺少 name。")] =
                        EvaluateExpressionRange(
                            block.Value ?? throw new InvalidDataException("setVariable 缺少 value。"),
                            ranges);

                    blockBounds = new AiPlanExpansionBounds(0, 0, 0, 0);
                    break;

                case "sequence":
                    // A sequence shares ranges, so setVariable blocks inside it affect the blocks
                    // that follow it.
                    blockBounds = CalculateBoundsCore(
                        block.Children ?? [],
                        parameters,
                        ranges,
                        depth + 1);

                    break;

                case "if":
                    // Either branch may run, so each field takes the larger branch value. Each
                    // branch gets a copy of ranges so that its variables stay inside it.
                    blockBounds = Max(
                        CalculateBoundsCore(
                            block.Then ?? [],
                            parameters,
                            new Dictionary<string, NumericRange>(ranges, StringComparer.Ordinal),
                            depth + 1),
                        CalculateBoundsCore(
                            block.Else ?? [],
                            parameters,
                            new Dictionary<string, NumericRange>(ranges, StringComparer.Ordinal),
                            depth + 1));

                    break;

                case "repeat":
                    {
                        var count = EvaluateCountUpper(
                            block.Count ?? throw new InvalidDataException("repeat 缺少 count。"),
                            parameters);

                        var bodyRanges = new Dictionary<string, NumericRange>(ranges, StringComparer.Ordinal);

                        // The iteration variable ranges over 0 to count - 1. A count of 0 gives
                        // [0, 0].
                        bodyRanges[
                                block.IterationVariable
                                ?? throw new InvalidDataException("repeat 缺少 iterationVariable。")]
                            = new NumericRange(0, Math.Max(0, count - 1));

                        // For example, a body of 2 operations in a loop with upper bound 10
                        // contributes 20 operations.
                        blockBounds = Multiply(
                            CalculateBoundsCore(block.Body ?? [], parameters, bodyRanges, depth + 1),
                            count);

                        break;
                    }

                default:
                    throw new InvalidDataException(
                        "AI v3 包含未知块类型：" + block.Block);
            }

            totalBounds = Add(totalBounds, blockBounds);

            // Counting stops as soon as any field passes its limit. Saturated fields stay at limit
            // plus one, which is enough for the caller to reject the plan.
            if (totalBounds.OperationCount > MaximumExpandedOperations
                || totalBounds.CreatedObjectCount > MaximumCreatedObjects
                || totalBounds.ProfileCount > MaximumProfiles
                || totalBounds.DeletedObjectCount > MaximumDeleteObjects)
            {
                return totalBounds;
            }
        }
        return totalBounds;
    }
    /// <summary>
    /// Worst-case number of objects one operation creates. Arrays use a binding's upper bound when
    /// one exists, else the literal count, else 100. A grid multiplies both counts and saturates at
    /// 129.
    /// </summary>
    private static int CreatedBoundForOperation(
        AiOperationDto operation,
        IReadOnlyDictionary<string, AiExpressionDto>? bindings,
        IReadOnlyDictionary<string, NumericRange> ranges)
    {
        return operation.Kind switch
        {
            "addShape" or "addText" or "boolean" or "duplicate" or "extrudeProfile" =>
                1,

            "createLinearArray" or "createCircularArray" =>
                ReadArrayCountUpper(
                    operation.Count,
                    bindings,
                    "count",
                    ranges,
                    minimum: 2),

            "createGridArray" => SaturatingMultiply(
                ReadArrayCountUpper(
                    operation.Count,
                    bindings,
                    "count",
                    ranges,
                    minimum: 1),
                ReadArrayCountUpper(
                    operation.CountY,
                    bindings,
                    "countY",
                    ranges,
                    minimum: 1),
                limit: MaximumCreatedObjects),

            _ => 0
        };
    }

    /// <summary>
    /// Takes the field-wise maximum, which can combine fields from different branches into one
    /// worst case.
    /// </summary>
    private static AiPlanExpansionBounds Max(AiPlanExpansionBounds left, AiPlanExpansionBounds right) => new(Math.Max(left.OperationCount, right.OperationCount), Math.Max(left.CreatedObjectCount, right.CreatedObjectCount), Math.Max(left.ProfileCount, right.ProfileCount), Math.Max(left.DeletedObjectCount, right.DeletedObjectCount));
    /// <summary>
    /// Scales each field by the repeat count and saturates it at its own limit plus one.
    /// </summary>
    private static AiPlanExpansionBounds Multiply(AiPlanExpansionBounds source, int factor) => new(SaturatingMultiply(source.OperationCount, factor, MaximumExpandedOperations), SaturatingMultiply(source.CreatedObjectCount, factor, MaximumCreatedObjects), SaturatingMultiply(source.ProfileCount, factor, MaximumProfiles), SaturatingMultiply(source.DeletedObjectCount, factor, MaximumDeleteObjects));
    private static AiPlanExpansionBounds Add(AiPlanExpansionBounds left, AiPlanExpansionBounds right) => new(SaturatingAdd(left.OperationCount, right.OperationCount, MaximumExpandedOperations), SaturatingAdd(left.CreatedObjectCount, right.CreatedObjectCount, MaximumCreatedObjects), SaturatingAdd(left.ProfileCount, right.ProfileCount, MaximumProfiles), SaturatingAdd(left.DeletedObjectCount, right.DeletedObjectCount, MaximumDeleteObjects));
    /// <summary>
    /// Adds two values but returns limit + 1 once the sum exceeds limit. With limit 4, 3 + 2 gives
    /// 5, and 5 + 1 also gives 5.
    /// </summary>
    private static int SaturatingAdd(int left, int right, int limit) => left <= limit && right <= limit && (long)left + right <= limit ? left + right : limit + 1;
    /// <summary>
    /// Zero in either factor gives 0, even when the other is already saturated. Otherwise the
    /// result is limit + 1 once the product exceeds limit. With limit 128, 13 times 10 gives 129.
    /// </summary>
    private static int SaturatingMultiply(int value, int factor, int limit) => value == 0 || factor == 0 ? 0 : value <= limit && factor <= limit && (long)value * factor <= limit ? value * factor : limit + 1;

    /// <summary>
    /// A binding takes precedence over the literal. Its interval must lie within [minimum, 100],
    /// and its maximum rounded up is returned. Without a binding the literal is used, and without
    /// either the upper bound is taken as 100.
    /// </summary>
    private static int ReadArrayCountUpper(
        int? literal,
        IReadOnlyDictionary<string, AiExpressionDto>? bindings,
        string slot,
        IReadOnlyDictionary<string, NumericRange> ranges,
        int minimum)
    {
        if (bindings is not null && bindings.TryGetValue(slot, out var expression))
        {
            var range = EvaluateExpressionRange(expression, ranges);

            if (range.Minimum < minimum || range.Maximum > MaximumRepeatCount)
            {
                throw new InvalidDataException(
                    $"AI v3 绑定 {slot} 超出 {minimum} 到 {MaximumRepeatCount}。");
            }

            // For example, a bound interval of [2, 7.5] yields 8.
            return checked((int)Math.Ceiling(range.Maximum));
        }

        return literal ?? MaximumRepeatCount;
    }

    /// <summary>
    /// Checks bound values against the same kinds of limits the literal fields have, using the
    /// current intervals in ranges.
    /// </summary>
    private static void ValidateOperationBindingRanges(
        AiOperationDto operation,
        IReadOnlyDictionary<string, AiExpressionDto>? bindings,
        IReadOnlyDictionary<string, NumericRange> ranges)
    {
        if (bindings is null)
        {
            return;
        }

        foreach (var (slot, expression) in bindings)
        {
            var range = EvaluateExpressionRange(expression, ranges);

            // Size slots are accepted only when the operation carries a transform, and the
            // interval must lie within (0, 1000].
            if (slot is "sizeX" or "sizeY" or "sizeZ"
                && (operation.Transform is null
                    || range.Minimum <= 0
                    || range.Maximum > 1000))
            {
                throw new InvalidDataException(
                    "AI v3 绑定 " + slot + " 会产生无效或超限尺寸。");
            }

            // count is allowed only on array kinds and countY only on grids. Each grid axis may
            // drop to 1, while linear and circular counts start at 2.
            if (slot is "count" or "countY")
            {
                var allowed = slot == "count"
                    ? operation.Kind is
                        "createLinearArray" or
                        "createCircularArray" or
                        "createGridArray"
                    : operation.Kind == "createGridArray";

                var minimum = operation.Kind == "createGridArray"
                    ? 1
                    : 2;

                if (!allowed || range.Minimum < minimum || range.Maximum > MaximumRepeatCount)
                {
                    throw new InvalidDataException(
                        "AI v3 绑定 " + slot + " 会产生无效或超限阵列数量。");
                }
            }
        }

        // When either grid count is bound, the product of the two intervals is checked as well.
        if (operation.Kind == "createGridArray"
            && (bindings.ContainsKey("count") || bindings.ContainsKey("countY")))
        {
            var countRange = ResolveArrayCountRange(
                operation.Count,
                bindings,
                "count",
                ranges);

            var countYRange = ResolveArrayCountRange(
                operation.CountY,
                bindings,
                "countY",
                ranges);

            // count [2, 5] and countY [1, 25] each pass on their own, but 5 times 25 is 125, which
            // exceeds 100. Likewise [1, 3] times [1, 3] fails because the smallest product is 1.
            if (countRange.Minimum * countYRange.Minimum < 2
                || countRange.Maximum * countYRange.Maximum > MaximumRepeatCount)
            {
                throw new InvalidDataException(
                    "AI v3 网格阵列绑定后的总数量必须位于 2 到 100。");
            }
        }
    }

    /// <summary>
    /// Turns a literal into a one-point interval, or evaluates the bound expression. It throws when
    /// the slot has neither.
    /// </summary>
    private static NumericRange ResolveArrayCountRange(
        int? literal,
        IReadOnlyDictionary<string, AiExpressionDto> bindings,
        string slot,
        IReadOnlyDictionary<string, NumericRange> ranges)
    {
        if (!bindings.TryGetValue(slot, out var expression))
        {
            var value = literal
                ?? throw new InvalidDataException(
                    "AI v3 阵列缺少 " + slot + "。");

            return new NumericRange(value, value);
        }

        return EvaluateExpressionRange(expression, ranges);
    }

    /// <summary>
    /// Returns the interval an expression can take, given intervals for its variables. Constants
    /// are single points. sin and cos give [-1, 1] whatever their argument, but the argument is
    /// still evaluated so that undeclared names throw.
    /// </summary>
    private static NumericRange EvaluateExpressionRange(AiExpressionDto expression, IReadOnlyDictionary<string, NumericRange> ranges)
    {
        EnsureExpressionUnion(expression);
        if (expression.Const is { } constant) return EnsureFiniteRange(new NumericRange(constant, constant));
        if (expression.Var is { } variable)
            return ranges.TryGetValue(variable, out var range)
                ? range
                : throw new InvalidDataException("AI v3 表达式引用未声明变量：" + variable);
        var array = expression.Expr!.Value;
        var name = array[0].GetString() ?? "";
        if (array.GetArrayLength() == 2)
        {
            if (name is not ("sin" or "cos")) throw new InvalidDataException("AI v3 只允许 sin/cos 一元函数。");
            EvaluateExpressionRange(ReadExpression(array[1]), ranges);
            return new NumericRange(-1, 1);
        }
        var left = EvaluateExpressionRange(ReadExpression(array[1]), ranges);
        var right = EvaluateExpressionRange(ReadExpression(array[2]), ranges);
        // "-" pairs opposite ends, so [1, 3] - [0, 2] is [-1, 3]. "*" and "/" take the minimum and
        // maximum of the four end products, so [-2, 3] * [4, 5] is [-10, 15]. Division throws when
        // the divisor interval contains zero, as with [-1, 1].
        var result = name switch
        {
            "+" => new NumericRange(left.Minimum + right.Minimum, left.Maximum + right.Maximum),
            "-" => new NumericRange(left.Minimum - right.Maximum, left.Maximum - right.Minimum),
            "*" => FromCandidates(left.Minimum * right.Minimum, left.Minimum * right.Maximum, left.Maximum * right.Minimum, left.Maximum * right.Maximum),
            "/" when right.Minimum <= 0 && right.Maximum >= 0 => throw new InvalidDataException("AI v3 绑定表达式的除数范围包含零。"),
            "/" => FromCandidates(left.Minimum / right.Minimum, left.Minimum / right.Maximum, left.Maximum / right.Minimum, left.Maximum / right.Maximum),
            _ => throw new InvalidDataException("AI v3 只允许四则运算。")
        };
        // Overflow to infinity in any step throws here instead of yielding an unbounded interval.
        return EnsureFiniteRange(result);
    }
    private static NumericRange FromCandidates(params double[] values) => EnsureFiniteRange(new NumericRange(values.Min(), values.Max()));
    /// <summary>
    /// Rejects infinite or NaN ends and reversed intervals.
    /// </summary>
    private static NumericRange EnsureFiniteRange(NumericRange range) => !double.IsFinite(range.Minimum) || !double.IsFinite(range.Maximum) || range.Minimum > range.Maximum ? throw new InvalidDataException("AI v3 表达式静态范围无效。") : range;

    /// <summary>
    /// The repeat count's upper bound must come out as a whole number within the range of int.
    /// </summary>
    private static int EvaluateCountUpper(AiExpressionDto expression, IReadOnlyDictionary<string, AiParameterDto> parameters)
    {
        var value = EvaluateCountNode(expression, parameters);
        if (!IsInteger(value) || value < 0 || value > int.MaxValue) throw new InvalidDataException("repeat.count 上界必须是非负整数。");
        return checked((int)value);
    }
    /// <summary>
    /// Evaluates a count expression from non-negative integer constants, count parameters at their
    /// Max, and + or *. Every input is non-negative, so the result is the count's maximum. Loop
    /// variables and setVariable names are not accepted.
    /// </summary>
    private static double EvaluateCountNode(AiExpressionDto expression, IReadOnlyDictionary<string, AiParameterDto> parameters)
    {
        EnsureExpressionUnion(expression);
        if (expression.Const is { } constant)
        {
            if (!double.IsFinite(constant) || constant < 0 || !IsInteger(constant)) throw new InvalidDataException("repeat.count 常量必须是非负整数。");
            return constant;
        }
        if (expression.Var is { } variable)
            return parameters.TryGetValue(variable, out var parameter) && parameter.Unit == "count"
                ? parameter.Max
                : throw new InvalidDataException("repeat.count 只能引用整数型参数。");
        var array = expression.Expr!.Value;
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() != 3) throw new InvalidDataException("repeat.count 表达式必须为三元数组。");
        var name = array[0].GetString() ?? "";
        if (name is not ("+" or "*")) throw new InvalidDataException("repeat.count 只允许加法和乘法。");
        var left = EvaluateCountNode(ReadExpression(array[1]), parameters);
        var right = EvaluateCountNode(ReadExpression(array[2]), parameters);
        return name == "+" ? left + right : left * right;
    }

    /// <summary>
    /// A null bindings map passes. Each slot must be a known binding slot, and its expression must
    /// use only names in scope.
    /// </summary>
    private static void ValidateBindings(IReadOnlyDictionary<string, AiExpressionDto>? bindings, IReadOnlyCollection<string> declaredNames)
    {
        if (bindings is null) return;
        foreach (var (slot, expression) in bindings)
        {
            if (!BindingSlots.Contains(slot)) throw new InvalidDataException("AI v3 包含未知数值绑定槽位：" + slot);
            ValidateGeneralExpression(expression, declaredNames);
        }
    }
    /// <summary>
    /// Structural check only. Constants must be finite and variables must be valid identifiers
    /// already in scope. Arrays must be either [sin or cos, argument] or [operator, left, right]
    /// with an operator of + - * /, and each child must be an object expression.
    /// </summary>
    private static void ValidateGeneralExpression(AiExpressionDto expression, IReadOnlyCollection<string> declaredNames)
    {
        EnsureExpressionUnion(expression);
        if (expression.Const is { } constant) { if (!double.IsFinite(constant)) throw new InvalidDataException("AI v3 表达式常量必须有限。"); return; }
        if (expression.Var is { } variable)
        {
            ValidateIdentifier(variable, "变量引用");
            if (!declaredNames.Contains(variable, StringComparer.Ordinal)) throw new InvalidDataException("AI v3 表达式引用未声明变量：" + variable);
            return;
        }
        var array = expression.Expr!.Value;
        if (array.ValueKind is not JsonValueKind.Array || array.GetArrayLength() is < 2 or > 3)
            throw new InvalidDataException("AI v3 表达式数组结构无效。");
        var name = array[0].GetString() ?? "";
        if (array.GetArrayLength() == 2)
        {
            if (name is not ("sin" or "cos")) throw new InvalidDataException("AI v3 只允许 sin/cos 一元函数。");
            ValidateGeneralExpression(ReadExpression(array[1]), declaredNames);
            return;
        }
        if (name is not ("+" or "-" or "*" or "/")) throw new InvalidDataException("AI v3 只允许四则运算。");
        ValidateGeneralExpression(ReadExpression(array[1]), declaredNames);
        ValidateGeneralExpression(ReadExpression(array[2]), declaredNames);
    }
    /// <summary>
    /// Only the six comparison operators are accepted, and both sides must be valid expressions in
    /// the current scope.
    /// </summary>
    private static void ValidateCondition(AiConditionDto condition, IReadOnlyCollection<string> declaredNames)
    {
        if (condition.Operator is not ("<" or "<=" or "==" or ">=" or ">" or "!=")) throw new InvalidDataException("AI v3 条件比较运算符无效。");
        ValidateGeneralExpression(condition.Left, declaredNames);
        ValidateGeneralExpression(condition.Right, declaredNames);
    }

    /// <summary>
    /// Converts a JSON child object into an expression DTO by reading its const, var and expr
    /// properties. Other properties are ignored. expr is cloned so the element stays usable apart
    /// from its parent document.
    /// </summary>
    private static AiExpressionDto ReadExpression(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("AI v3 子表达式必须是对象。");
        double? constant = element.TryGetProperty("const", out var constantElement) ? constantElement.GetDouble() : null;
        var variable = element.TryGetProperty("var", out var variableElement) ? variableElement.GetString() : null;
        JsonElement? expression = element.TryGetProperty("expr", out var expressionElement) ? expressionElement.Clone() : null;
        return new AiExpressionDto(constant, variable, expression);
    }

    /// <summary>
    /// The shape kind must match the operation, so "text" is allowed only for addText. The name and
    /// role are required. Transform, primitive patch and appearance are optional but must be valid
    /// when present. Text and font are checked only for addText.
    /// </summary>
    private static void ValidateShape(AiOperationDto operation, bool isText)
    {
        if (operation.ShapeKind is null || !SupportedShapes.Contains(operation.ShapeKind) || isText != (operation.ShapeKind == "text")) throw new InvalidDataException("AI v3 形状类型与操作不匹配。");
        if (operation.ShapeDefinitionId is not null && !SupportedShapeDefinitions.Contains(operation.ShapeDefinitionId)) throw new InvalidDataException("AI v3 形状目录 ID 无效。");
        ValidateRequiredName(operation.Name);
        ValidateRole(operation.Role);
        ValidateTransform(operation.Transform, required: false);
        ValidatePrimitivePatch(operation.PrimitiveParameters, required: false);
        if (operation.Appearance is not null) ValidateAppearance(operation.Appearance);
        if (isText) ValidateText(operation.Text, operation.FontFamily, fontOptional: false);
    }
    /// <summary>
    /// An expression is exactly one of a constant, a variable reference or an expression array.
    /// </summary>
    private static void EnsureExpressionUnion(AiExpressionDto expression)
    {
        if (expression is null || (expression.Const is null ? 0 : 1) + (expression.Var is null ? 0 : 1) + (expression.Expr is null ? 0 : 1) != 1)
            throw new InvalidDataException("AI v3 表达式必须且只能包含 const、var、expr 之一。");
    }
    /// <summary>
    /// Segment counts and star points are bounded integers, ratios lie in 0 to 1, the bevel is at
    /// most the 1000 mm size limit and angles lie within one turn either way. A required patch must
    /// set at least one value.
    /// </summary>
    private static void ValidatePrimitivePatch(AiPrimitiveParametersDto? patch, bool required)
    {
        if (patch is null)
        {
            if (required) throw new InvalidDataException("AI v3 图元参数 patch 不能为空。");
            return;
        }
        // A required patch that equals a default-constructed patch is rejected.
        if (required && patch == new AiPrimitiveParametersDto()) throw new InvalidDataException("AI v3 图元参数 patch 不能为空。");
        ValidateInteger(patch.RadialSegments, 3, 256, "radialSegments");
        ValidateInteger(patch.VerticalSegments, 1, 256, "verticalSegments");
        ValidateInteger(patch.CornerSegments, 1, 64, "cornerSegments");
        ValidateInteger(patch.TubeSegments, 3, 256, "tubeSegments");
        ValidateInteger(patch.StarPoints, 3, 64, "starPoints");
        ValidateRange(patch.CornerRadiusRatio, 0, 1, "cornerRadiusRatio");
        ValidateRange(patch.TopRadiusRatio, 0, 1, "topRadiusRatio");
        ValidateRange(patch.WallThicknessRatio, 0, 1, "wallThicknessRatio");
        ValidateRange(patch.TubeRadiusRatio, 0, 1, "tubeRadiusRatio");
        ValidateRange(patch.MajorRadiusRatio, 0, 1, "majorRadiusRatio");
        ValidateRange(patch.SlopeRatio, 0, 1, "slopeRatio");
        ValidateRange(patch.CapHeightRatio, 0, 1, "capHeightRatio");
        ValidateRange(patch.CapsuleCapRatio, 0, 1, "capsuleCapRatio");
        ValidateRange(patch.EdgeRadiusRatio, 0, 1, "edgeRadiusRatio");
        ValidateRange(patch.InnerRadiusRatio, 0, 1, "innerRadiusRatio");
        ValidateRange(patch.BevelSize, 0, 1000, "bevelSize");
        ValidateRange(patch.StartAngleDegrees, -360, 360, "startAngleDegrees");
        ValidateRange(patch.TwistDegrees, -360, 360, "twistDegrees");
    }
    /// <summary>
    /// A patch must set at least one of color and opacity. Each value that is present is checked.
    /// </summary>
    private static void ValidateAppearance(AiAppearanceDto appearance)
    {
        if (appearance is null || appearance.ColorHex is null && appearance.Opacity is null)
            throw new InvalidDataException("AI v3 外观 patch 不能为空。");
        if (appearance.ColorHex is not null && !ColorRegex().IsMatch(appearance.ColorHex))
            throw new InvalidDataException("AI v3 颜色必须为 #RRGGBB 或 #AARRGGBB。");
        if (appearance.Opacity is { } opacity && (!double.IsFinite(opacity) || opacity is < 0 or > 1))
            throw new InvalidDataException("AI v3 透明度必须位于 0 到 1。");
    }
    /// <summary>
    /// An extrudeProfile needs 1 to 8 outer paths and up to 16 holes. Each path must be non-blank,
    /// at most 4096 characters and made only of path-command characters. All three dimensions must
    /// lie within (0, 1000] mm.
    /// </summary>
    private static void ValidateProfile(AiOperationDto operation)
    {
        var profile = operation.Profile ?? throw new InvalidDataException("AI v3 extrudeProfile 缺少 profile。");
        if (profile.Outer is null || profile.Holes is null) throw new InvalidDataException("AI v3 profile 的 outer 和 holes 不能为空。");
        if (profile.Outer.Count is < 1 or > 8 || profile.Holes.Count > 16) throw new InvalidDataException("AI v3 profile 轮廓数量超过上限。");
        if (profile.Outer.Concat(profile.Holes).Any(path => string.IsNullOrWhiteSpace(path) || path.Length > 4096 || !SvgPathRegex().IsMatch(path)))
            throw new InvalidDataException("AI v3 profile path 包含非法字符或超过 4KB。");
        if (!IsDimension(operation.TargetWidthMm) || !IsDimension(operation.TargetHeightMm) || !IsDimension(operation.ThicknessMm))
            throw new InvalidDataException("AI v3 profile 尺寸必须位于 (0, 1000] mm。");
        // Every letter counts toward the point limit, including exponent markers. For example, "M0
        // 0L10 0L10 10Z" counts 4.
        if (profile.Outer.Concat(profile.Holes).Sum(path => path.Count(character => char.IsLetter(character))) > MaximumOriginalProfilePoints)
            throw new InvalidDataException("AI v3 profile 原始点数超过上限。");
    }

    /// <summary>
    /// At most 10 steps. Each needs a title of 1 to 100 characters, an explanation of 1 to 200
    /// characters and at least one item id that names a top-level operation or block.
    /// </summary>
    private static void ValidateSteps(IReadOnlyList<AiPlanStepDto>? source, IReadOnlyList<string> topIds)
    {
        var steps = source ?? [];
        if (steps.Count > MaximumSteps) throw new InvalidDataException("AI v3 讲解步骤超过 10。");
        var available = new HashSet<string>(topIds, StringComparer.Ordinal);
        foreach (var step in steps)
            if (string.IsNullOrWhiteSpace(step.Title) || step.Title.Length > 100 || string.IsNullOrWhiteSpace(step.Explain) || step.Explain.Length > 200
                || step.ItemIds.Count == 0 || step.ItemIds.Any(item => !available.Contains(item)))
                throw new InvalidDataException("AI v3 讲解步骤包含无效字段或顶层引用。");
    }

    private static void ValidateOperationId(AiOperationDto operation, HashSet<string> ids)
    {
        // The id must be non-blank, at most 64 characters and not seen before in this plan.
        if (string.IsNullOrWhiteSpace(operation.Id) || operation.Id.Length > MaximumTopLevelItems || !ids.Add(operation.Id)) throw new InvalidDataException("AI v3 操作 ID 重复或无效。");
    }
    /// <summary>
    /// Each flag permits one field, and every field whose flag is false must be null. For example,
    /// an if block that carries Body fails.
    /// </summary>
    private static void RequireBlockFields(
        AiBlockDto block,
        bool allowOp = false,
        bool allowBindings = false,
        bool allowName = false,
        bool allowValue = false,
        bool allowIterationVariable = false,
        bool allowCount = false,
        bool allowBody = false,
        bool allowCondition = false,
        bool allowThen = false,
        bool allowElse = false,
        bool allowChildren = false)
    {
        if (!allowOp && block.Op is not null
            || !allowBindings && block.Bindings is not null
            || !allowName && block.Name is not null
            || !allowValue && block.Value is not null
            || !allowIterationVariable && block.IterationVariable is not null
            || !allowCount && block.Count is not null
            || !allowBody && block.Body is not null
            || !allowCondition && block.Condition is not null
            || !allowThen && block.Then is not null
            || !allowElse && block.Else is not null
            || !allowChildren && block.Children is not null)
        {
            throw new InvalidDataException(
                "AI v3 " + block.Block + " 块包含未定义字段。");
        }
    }
    /// <summary>
    /// Targets must be present and meet the optional exact, minimum and maximum counts. Each must
    /// be non-blank, at most 64 characters and distinct from the others.
    /// </summary>
    private static void RequireTargets(AiOperationDto operation, int? exact = null, int? minimum = null, int? maximum = null)
    {
        var targets = operation.TargetRefs;
        if (targets is null || exact is not null && targets.Count != exact || minimum is not null && targets.Count < minimum || maximum is not null && targets.Count > maximum
            || targets.Any(reference => string.IsNullOrWhiteSpace(reference) || reference.Length > MaximumTopLevelItems)
            || targets.Distinct(StringComparer.Ordinal).Count() != targets.Count)
            throw new InvalidDataException("AI v3 操作 " + operation.Id + " 目标引用无效。");
    }
    /// <summary>
    /// Treats null and an empty list the same.
    /// </summary>
    private static void RequireNoTargets(AiOperationDto operation)
    {
        if (operation.TargetRefs is { Count: > 0 }) throw new InvalidDataException("AI v3 操作 " + operation.Id + " 不允许目标引用。");
    }
    private static void RequireResult(AiOperationDto operation)
    {
        // Only presence and length are checked here. The "new:" prefix and uniqueness are checked
        // by the reference walks.
        if (string.IsNullOrWhiteSpace(operation.ResultRef) || operation.ResultRef.Length > MaximumTopLevelItems) throw new InvalidDataException("AI v3 操作 " + operation.Id + " 缺少有效结果引用。");
    }
    private static void RequireNoResult(AiOperationDto operation)
    {
        // Any non-null value fails, including an empty string.
        if (operation.ResultRef is not null) throw new InvalidDataException("AI v3 操作 " + operation.Id + " 不允许结果引用。");
    }
    private static void ValidateRequiredName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200) throw new InvalidDataException("AI v3 对象名称必须为 1 到 200 个字符。");
    }
    private static void ValidateOptionalName(string? name)
    {
        if (name is not null) ValidateRequiredName(name);
    }
    /// <summary>
    /// Text must be 1 to 32 characters. The font must be one of the two listed names whenever it is
    /// required or supplied.
    /// </summary>
    private static void ValidateText(string? text, string? font, bool fontOptional)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > 32) throw new InvalidDataException("AI v3 文字必须为 1 到 32 个字符。");
        if (!fontOptional || font is not null)
        {
            if (font is not ("NotoSansMonoCjkScBold" or "NotoSerifCjkScRegular"))
                throw new InvalidDataException("AI v3 计划包含未授权字体。");
        }
    }
    private static void ValidateRole(string? role)
    {
        if (role is not ("solid" or "hole")) throw new InvalidDataException("AI v3 对象角色无效。");
    }
    private static void ValidateAxis(string? axis)
    {
        if (axis is not ("x" or "y" or "z")) throw new InvalidDataException("AI v3 操作轴无效。");
    }
    /// <summary>
    /// The count must be 2 to 100 and the accompanying spacing or angle must be finite.
    /// </summary>
    private static void ValidateArray(int? count, double? value)
    {
        if (count is not (>= 2 and <= MaximumRepeatCount) || !IsFinite(value)) throw new InvalidDataException("AI v3 阵列参数无效。");
    }
    /// <summary>
    /// When present, position and rotation must be finite and each size component must lie within
    /// (0, 1000]. A missing mirror scale is treated as (1, 1, 1).
    /// </summary>
    private static void ValidateTransform(AiTransformDto? transform, bool required)
    {
        if (transform is null)
        {
            if (required) throw new InvalidDataException("AI v3 操作缺少变换。");
            return;
        }
        if (!IsFinite(transform.Position) || !IsFinite(transform.RotationDegrees) || !IsFinitePositive(transform.Size) || transform.Size.X > 1000 || transform.Size.Y > 1000 || transform.Size.Z > 1000)
            throw new InvalidDataException("AI v3 变换包含无效或超限数值。");
        var scale = transform.MirrorScale ?? new AiVector3Dto(1, 1, 1);
        if (!IsMirror(scale.X) || !IsMirror(scale.Y) || !IsMirror(scale.Z)) throw new InvalidDataException("AI v3 镜像值只能为 1 或 -1。");
    }
    /// <summary>
    /// A null value passes. A present value must lie within [minimum, maximum].
    /// </summary>
    private static void ValidateInteger(int? value, int minimum, int maximum, string field)
    {
        if (value is < 0 || value is { } number && (number < minimum || number > maximum)) throw new InvalidDataException("AI v3 参数 " + field + " 超出范围。");
    }
    /// <summary>
    /// A null value passes. A present value must be finite and lie within [minimum, maximum].
    /// </summary>
    private static void ValidateRange(double? value, double minimum, double maximum, string field)
    {
        if (value is { } number && (!double.IsFinite(number) || number < minimum || number > maximum))
            throw new InvalidDataException("AI v3 参数 " + field + " 超出范围。");
    }
    /// <summary>
    /// The first character must be a letter or underscore, and the rest letters, digits or
    /// underscores. char.IsLetter accepts any Unicode letter, not only ASCII.
    /// </summary>
    private static void ValidateIdentifier(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumTopLevelItems || !char.IsLetter(value[0]) && value[0] != '_'
            || value.Skip(1).Any(character => !char.IsLetterOrDigit(character) && character != '_'))
            throw new InvalidDataException(field + "名必须为 1 到 64 个字母、数字或下划线且不能以数字开头。");
    }
    private static bool IsFinite(AiVector3Dto? value) => value is not null && double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z);
    private static bool IsFinitePositive(AiVector3Dto? value) => IsFinite(value) && value!.X > 0 && value.Y > 0 && value.Z > 0;
    private static bool IsFinite(double? value) => value is { } number && double.IsFinite(number);
    /// <summary>
    /// Accepts values within 1e-6 of 1 or -1.
    /// </summary>
    private static bool IsMirror(double value) => double.IsFinite(value) && Math.Abs(Math.Abs(value) - 1) < 1e-6;
    /// <summary>
    /// Uses a 1e-9 tolerance, so 3.0000000001 counts as an integer.
    /// </summary>
    private static bool IsInteger(double value)
        => double.IsFinite(value) && Math.Abs(value - Math.Round(value)) < 1e-9;
    /// <summary>
    /// Accepts finite values greater than 0 and at most 1000.
    /// </summary>
    private static bool IsDimension(double? value) => value is { } dimension && double.IsFinite(dimension) && dimension > 0 && dimension <= 1000;
    private static double VectorLength(AiVector3Dto value) => Math.Sqrt(value.X * value.X + value.Y * value.Y + value.Z * value.Z);

    /// <summary>
    /// A "#" followed by six hex digits, optionally followed by two more.
    /// </summary>
    [GeneratedRegex("^#[0-9A-Fa-f]{6}(?:[0-9A-Fa-f]{2})?$", RegexOptions.CultureInvariant)]
    private static partial Regex ColorRegex();
    /// <summary>
    /// Accepts only SVG path command letters, digits, signs, dots, commas, exponent markers and
    /// whitespace.
    /// </summary>
    [GeneratedRegex(@"^[\s0-9eE+\-.,MLHVCSQTAZmlhvcsqtaz]+$", RegexOptions.CultureInvariant)]
    private static partial Regex SvgPathRegex();

    /// <summary>
    /// A closed interval [Minimum, Maximum]. EnsureFiniteRange keeps both ends finite and ordered.
    /// </summary>
    private readonly record struct NumericRange(double Minimum, double Maximum);
}
