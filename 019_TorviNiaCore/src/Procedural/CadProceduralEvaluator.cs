/*
 * Rebuilds a CAD document by running a procedural feature program over a base document, node by
 * node, and returns the result with a new procedural state attached. The public entry points
 * (parameter changes, enable toggles, modifier moves, partial baking) each check that the document
 * is editable, derive a changed program or state, and funnel into Evaluate through EvaluateAsync.
 * Evaluate compiles every node first and then executes them in graph order. Along the way it
 * threads the current document, reference table, ownership map and workplane from one node to the
 * next, and it reuses a previous feature cache whenever a node's input fingerprint matches. Inputs
 * are deep-copied through JSON before evaluation, so caller-held documents and states are never
 * mutated by a run.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Procedural;

public static class CadProceduralEvaluator
{
    /// <summary>
    /// Re-evaluates a stored state from copies of its own base and program, passing the state with
    /// an empty cache list as the previous state. No cache can be adopted, so every node executes
    /// and gets fresh caches, while direct edits, presentation and origin data still carry over
    /// from the state. Executors may be null, and then each executor argument is passed as null.
    /// </summary>
    internal static CadProceduralEvaluation RebuildLegacyCache(CadProceduralState state,
        CadDesignExecutors? executors, CancellationToken cancellationToken)
    {
        var baseDocument = Copy(state.BaseDocument);
        var program = Copy(state.Program);
        // The state is copied separately from its base and program so that the previous state
        // handed to Evaluate shares no instances with the inputs being evaluated.
        var copy = Copy(state with { Caches = [] });
        return Evaluate(baseDocument, program, copy, executors?.Boolean, executors?.Profile,
            state.EnvironmentFingerprint, executors?.Advanced, null, cancellationToken, null, null, null);
    }

    public static Task<CadProceduralEvaluation> EvaluateAsync(CadDocument baseDocument, CadProceduralProgram program,
        CadProceduralState? previous = null,
        CadOperationBooleanExecutor? booleanExecutor = null,
        CadOperationProfileExecutor? profileExecutor = null,
        string environmentFingerprint = "cad-managed-v1",
        CadOperationAdvancedExecutor? advancedExecutor = null,
        Action<CadDocument, CadOperation, IReadOnlyList<Guid>>? operationGuard = null,
        Action<CadDocument, string, CadOperation, IReadOnlyList<Guid>>? featureOperationGuard = null,
        Func<CadDocument, string, int, CancellationToken, Task>? stageCompleted = null,
        Func<CadDocument, string, int, bool, CancellationToken, Task>? stageCompletedWithOrigin = null,
        CancellationToken cancellationToken = default)
    {
        // Validation and copying run synchronously on the caller's thread, so null, cancellation
        // and nested-state errors surface before any task is created.
        ArgumentNullException.ThrowIfNull(baseDocument);
        ArgumentNullException.ThrowIfNull(program);
        cancellationToken.ThrowIfCancellationRequested();
        // A base document that already carries a procedural state is rejected, which keeps
        // generated states from nesting.
        if (baseDocument.Procedural is not null)
            throw new InvalidDataException("生成输入不得递归包含另一份生成状态。");
        var frozen = Copy(program);
        // Assembly and DesignData are cleared before copying, so they never reach the stored base
        // document or the result.
        var source = Copy(baseDocument with { Assembly = null, DesignData = null });
        var old = previous is null ? null : Copy(previous);
        // Evaluation is CPU-bound and synchronous, so it runs on the thread pool; a token already
        // cancelled at scheduling time yields a cancelled task without running Evaluate.
        return Task.Run(() => Evaluate(source, frozen, old, booleanExecutor, profileExecutor, environmentFingerprint,
            advancedExecutor, operationGuard, cancellationToken, featureOperationGuard, stageCompleted, stageCompletedWithOrigin), cancellationToken);
    }

    /// <summary>
    /// Merges parameter overrides into the program's stored values and re-evaluates from the stored
    /// base, with the current state as previous so unchanged nodes can adopt their caches.
    /// </summary>
    public static Task<CadProceduralEvaluation> UpdateParametersAsync(CadDocument document,
        IReadOnlyDictionary<string, double> changes,
        CadOperationBooleanExecutor? booleanExecutor = null,
        CadOperationProfileExecutor? profileExecutor = null,
        string environmentFingerprint = "cad-managed-v1",
        CadOperationAdvancedExecutor? advancedExecutor = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(changes);
        var state = document.Procedural ?? throw new InvalidOperationException("当前文档没有生成程序。");
        EnsureEditable(state, document);
        // An ordinal copy of the values is made so the stored program's dictionary is not altered;
        // each change then overwrites or adds its key. For example, stored {w: 10, h: 5} with
        // changes {h: 8, d: 2} gives {w: 10, h: 8, d: 2}.
        var values = state.Program.Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        foreach (var change in changes) values[change.Key] = change.Value;
        return EvaluateAsync(state.BaseDocument, state.Program with { Values = values }, state, booleanExecutor, profileExecutor,
            environmentFingerprint, advancedExecutor, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Baking keeps the current geometry as plain objects by dropping the procedural state from a
    /// detached snapshot.
    /// </summary>
    public static CadDocument Bake(CadDocument document) =>
        document.CreateDetachedSnapshot() with { Procedural = null };

    /// <summary>
    /// Splits the program at a target node. The target and everything it transitively depends on
    /// are evaluated and baked into a new base document, and the remaining nodes are re-evaluated
    /// on top of that base as a smaller program. An optional materializer can turn the baked
    /// objects into independent meshes, subject to ValidateMaterializedBase.
    /// </summary>
    public static async Task<CadProceduralEvaluation> BakeThroughAsync(CadDocument document, string nodeId,
        CadOperationBooleanExecutor? booleanExecutor = null, CadOperationProfileExecutor? profileExecutor = null,
        CadOperationAdvancedExecutor? advancedExecutor = null,
        CadProceduralBaseMaterializer? materializeBase = null,
        CancellationToken cancellationToken = default)
    {
        var state = document.Procedural ?? throw new InvalidOperationException("当前文档没有生成程序。");
        EnsureEditable(state, document);
        var nodes = CadProceduralGraph.Order(state.Program);
        // SingleOrDefault also throws if two ordered nodes share the identifier.
        if (nodes.SingleOrDefault(node => node.Id == nodeId) is null)
            throw new InvalidDataException("找不到烘焙目标特征。");
        var baked = new HashSet<string>(StringComparer.Ordinal) { nodeId };
        // Walking the order backwards gathers the transitive dependencies in one pass, as long as
        // each dependency precedes its dependents in the order. For example, with order A, B, C,
        // where C depends on B and B on A, baking C adds B at index 2 and A at index 1, giving {A,
        // B, C}.
        for (var i = nodes.Count - 1; i >= 0; i--) if (baked.Contains(nodes[i].Id)) baked.UnionWith(nodes[i].Dependencies);
        // Edits anchored to the base (no anchor node) or to a baked node belong to the baked half;
        // the others are kept for the remaining program below.
        var edits = state.DirectEdits?.Where(edit => edit.AfterNodeId is null || baked.Contains(edit.AfterNodeId)).ToArray();
        var bakedProgram = state.Program with { Nodes = nodes.Where(node => baked.Contains(node.Id)).ToArray() };
        // The baked subprogram keeps the original program id, so with the state as previous its
        // nodes can adopt existing caches. Presentation is withheld here and applied once to the
        // baked result below.
        var materialized = await EvaluateAsync(state.BaseDocument,
            bakedProgram,
            state with { Program = bakedProgram, DirectEdits = edits, Presentation = null }, booleanExecutor, profileExecutor,
            state.EnvironmentFingerprint, advancedExecutor, cancellationToken: cancellationToken).ConfigureAwait(false);
        var baked0 = CadProceduralPresentation.Apply(Bake(materialized.Document), state.Presentation, true);
        if (materializeBase is not null)
        {
            // The materializer receives the baked document with presentation applied and must
            // return a document that passes both the validator and the identity and fingerprint
            // checks against the physical base.
            baked0 = await materializeBase(baked0, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            CadDocumentValidator.Validate(baked0);
            var physicalBase = CadProceduralPresentation.Apply(materialized.Document, state.Presentation, true);
            ValidateMaterializedBase(physicalBase, baked0);
            // Each materialized object is stamped with the program id and the node baked through,
            // and an object without a baked-source summary is rejected.
            baked0 = baked0 with
            {
                Objects = baked0.Objects.Select(item => item with
                {
                    BakedSource = (item.BakedSource ?? throw new InvalidDataException("缺少烘焙来源摘要。")) with
                    { ProgramId = state.Program.Id, ThroughNodeId = nodeId }
                }).ToArray()
            };
        }
        // Output bindings from the baked evaluation map alias names to object ids, so remaining
        // nodes that targeted baked outputs by alias now point at the concrete objects.
        var aliases = materialized.Document.Procedural!.OutputBindings;
        // Remaining nodes lose dependencies on baked nodes, because those outputs now live in the
        // base document rather than in the graph.
        var remaining = nodes.Where(node => !baked.Contains(node.Id)).Select(node => node with
        {
            Dependencies = node.Dependencies.Where(id => !baked.Contains(id)).ToArray(),
            Blocks = RebindBlocks(node.Blocks, aliases)
        }).ToArray();
        // When nothing remains, the baked document is returned with no executed or reused nodes
        // and zero operations.
        if (remaining.Length == 0) return new CadProceduralEvaluation(baked0, [], [], 0);
        // Parameters and values are pruned to those the remaining nodes still reference, so
        // parameters used only by baked features disappear from the program.
        var used = remaining.SelectMany(CadProceduralGraph.ReferencedParameters).ToHashSet(StringComparer.Ordinal);
        var program = state.Program with
        {
            Nodes = remaining,
            Parameters = state.Program.Parameters.Where(parameter => used.Contains(parameter.Id)).ToArray(),
            Values = state.Program.Values.Where(pair => used.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)
        };
        var remainingEdits = state.DirectEdits?.Where(edit => edit.AfterNodeId is not null && !baked.Contains(edit.AfterNodeId)).ToArray();
        // The baked document becomes the new base, and only edits anchored to unbaked nodes
        // survive.
        var evaluation = await EvaluateAsync(baked0, program, state with { DirectEdits = remainingEdits, Presentation = null }, booleanExecutor, profileExecutor,
            state.EnvironmentFingerprint, advancedExecutor, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Presentation entries are retained only for objects that still exist in the re-evaluated
        // document and are attached to it.
        return evaluation with
        { Document = CadProceduralPresentation.Attach(evaluation.Document,
            CadProceduralPresentation.RetainFor(evaluation.Document, state.Presentation)) };
    }

    /// <summary>
    /// Accepts a materialized base only if it keeps the source's identity and changes nothing but
    /// shape data. First it checks revision, selection order, object ids and order, and that every
    /// object is a Combined mesh with a baked-source summary and no primitive or generated source.
    /// Then it copies the source's shape fields back onto each result object and requires the
    /// document fingerprints to match, so any change to transforms, names, groups or other fields
    /// is rejected.
    /// </summary>
    internal static void ValidateMaterializedBase(CadDocument source, CadDocument result)
    {
        CadDocumentValidator.Validate(result);
        if (result.Procedural is not null || result.Revision != source.Revision ||
            !result.SelectedObjectIds.SequenceEqual(source.SelectedObjectIds) ||
            !result.Objects.Select(item => item.Id).SequenceEqual(source.Objects.Select(item => item.Id)) ||
            result.Objects.Any(item => item.ShapeKind != CadShapeKind.Combined || item.MeshData is null ||
                item.PrimitiveParameters is not null || item.GeneratedSource is not null || item.BakedSource is null))
            throw new InvalidDataException("烘焙必须保留身份并返回带来源摘要的独立网格。");
        // Zip pairs objects by position; this relies on the id sequence check above having proven
        // both documents list the same ids in the same order.
        if (DocumentFingerprint(result with
        {
            Objects = result.Objects.Zip(source.Objects, (item, original) => item with
            {
                ShapeKind = original.ShapeKind, ShapeDefinitionId = original.ShapeDefinitionId,
                MeshData = original.MeshData, PrimitiveParameters = original.PrimitiveParameters,
                GeneratedSource = original.GeneratedSource, BakedSource = original.BakedSource,
            }).ToArray()
        }) != DocumentFingerprint(source))
            throw new InvalidDataException("烘焙意外改变了形体以外的对象或工程信息。");
    }

    /// <summary>
    /// Toggles one node's Enabled flag and re-evaluates from the stored base with the current state
    /// as previous; an unknown node id throws before any evaluation.
    /// </summary>
    public static Task<CadProceduralEvaluation> SetEnabledAsync(CadDocument document, string nodeId, bool enabled,
        CadOperationBooleanExecutor? booleanExecutor = null,
        CadOperationProfileExecutor? profileExecutor = null,
        CadOperationAdvancedExecutor? advancedExecutor = null,
        CancellationToken cancellationToken = default)
    {
        var state = document.Procedural ?? throw new InvalidOperationException("当前文档没有生成程序。");
        EnsureEditable(state, document);
        if (!state.Program.Nodes.Any(node => node.Id == nodeId))
            throw new InvalidDataException("找不到特征。");
        return EvaluateAsync(state.BaseDocument, state.Program with
        {
            Nodes = state.Program.Nodes.Select(node => node.Id == nodeId ? node with { Enabled = enabled } : node).ToArray()
        }, state, booleanExecutor, profileExecutor, state.EnvironmentFingerprint, advancedExecutor,
        cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Reordering is delegated to the graph editor, and the reordered program is then evaluated
    /// like any other edit.
    /// </summary>
    public static Task<CadProceduralEvaluation> MoveModifierAsync(CadDocument document, string nodeId,
        bool earlier, CadOperationBooleanExecutor? booleanExecutor = null,
        CadOperationProfileExecutor? profileExecutor = null,
        CadOperationAdvancedExecutor? advancedExecutor = null,
        CancellationToken cancellationToken = default)
    {
        var state = document.Procedural ?? throw new InvalidOperationException("当前文档没有生成程序。");
        EnsureEditable(state, document);
        var program = CadProceduralGraphEditor.MoveModifier(state.Program, nodeId, earlier);
        return EvaluateAsync(state.BaseDocument, program, state, booleanExecutor, profileExecutor,
            state.EnvironmentFingerprint, advancedExecutor, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Guards every editing entry point. It throws for a read-only state, for a program version
    /// outside 1 to 2, and for any node whose operator version is not 1. It also throws when the
    /// document no longer matches the fingerprint recorded at the last evaluation, which means it
    /// was edited by hand and a re-run would overwrite that work.
    /// </summary>
    public static void EnsureEditable(CadProceduralState state, CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.ReadOnlyReason is not null || state.Program.Version is < 1 or > 2 ||
            state.Program.Nodes.Any(node => node.OperatorVersion != 1))
            throw new InvalidOperationException("生成工程使用不支持的版本，只能查看有效缓存或另存兼容副本。");
        if (state.ResultFingerprint != DocumentFingerprint(document))
            throw new InvalidOperationException("生成结果已被手工修改；请先明确烘焙或恢复生成参数，不能自动覆盖。");
    }

    /// <summary>
    /// Objects and groups are sorted by id and ItemId is cleared before hashing. Object order, item
    /// assignment, selection, revision and the procedural state therefore do not change the
    /// fingerprint, while project id and every other object or group field do.
    /// </summary>
    public static string DocumentFingerprint(CadDocument document) => CadProceduralGraph.HashJson(
        new
        {
            document.ProjectId,
            Objects = document.Objects.OrderBy(item => item.Id)
                .Select(item => item with { ItemId = null }).ToArray(),
            Groups = document.Groups.OrderBy(group => group.Id).ToArray()
        });

    public static string ProgramFingerprint(CadDocument document) =>
        CadProceduralGraph.HashJson(document.Procedural?.Program);

    /// <summary>
    /// With no direct edits the result equals the plain document fingerprint, so documents without
    /// edits keep the same value whether the edit list is null or empty.
    /// </summary>
    internal static string InputSourceFingerprint(CadDocument source, IReadOnlyList<CadDirectObjectEdit>? edits) =>
        edits is null || edits.Count == 0 ? DocumentFingerprint(source)
            : CadProceduralGraph.HashJson(edits, DocumentFingerprint(source));

    /// <summary>
    /// Runs in two passes over the ordered nodes. The first compiles every node, checks dependency
    /// rules and the version 1 operation budget. The second executes or adopts caches, carrying the
    /// document, references, ownership names and workplane forward. Any validation, data, I/O or
    /// timeout failure in a pass gets the failing node's id in exception.Data before it is
    /// rethrown.
    /// </summary>
    static CadProceduralEvaluation Evaluate(CadDocument source, CadProceduralProgram program,
        CadProceduralState? previous, CadOperationBooleanExecutor? booleanExecutor,
        CadOperationProfileExecutor? profileExecutor, string environment,
        CadOperationAdvancedExecutor? advancedExecutor, Action<CadDocument, CadOperation, IReadOnlyList<Guid>>? operationGuard,
        CancellationToken cancellationToken,
        Action<CadDocument, string, CadOperation, IReadOnlyList<Guid>>? featureOperationGuard = null,
        Func<CadDocument, string, int, CancellationToken, Task>? stageCompleted = null,
        Func<CadDocument, string, int, bool, CancellationToken, Task>? stageCompletedWithOrigin = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(environment);
        CadDocumentValidator.Validate(source);
        var nodes = CadProceduralGraph.Order(program);
        ValidateTemplateLocks(source, program, previous);
        var values = CadProceduralGraph.ResolveParameters(program);
        var compiled = new Dictionary<string, CadCodeblocksCompilationResult>(StringComparer.Ordinal);
        var totalOperations = 0;
        foreach (var node in nodes)
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Template nodes produce no operations; their output is materialized directly in
                // the second pass.
                var result = node.IsTemplateNode
                    ? new CadCodeblocksCompilationResult([], new Dictionary<string, IReadOnlyList<string>>())
                    : CadProceduralGraph.Compile(node, program, values);
                // Enabled nodes and modifiers may depend only on nodes that are enabled or are
                // modifiers themselves. Looking up compiled[dependency] also requires every
                // dependency to have been compiled earlier in the order.
                if (node.Enabled || CadProceduralGraph.IsModifier(result))
                    foreach (var dependency in node.Dependencies)
                        if (!nodes.Single(item => item.Id == dependency).Enabled &&
                            !CadProceduralGraph.IsModifier(compiled[dependency]))
                            throw new InvalidDataException("启用特征依赖已停用输入，必须先修复依赖。");
                // Only enabled nodes count toward the total, so in version 1 disabled nodes do not
                // use the 512-operation budget; version 2 programs have no such cap here.
                if (node.Enabled) totalOperations += result.Operations.Count;
                if (program.Version == 1 && totalOperations > 512)
                    throw new InvalidDataException("生成图累计展开超过 512 个操作。");
                compiled.Add(node.Id, result);
            }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException)
            { exception.Data["CadFeatureNodeId"] = node.Id; throw; }

        // State for the second pass: references map reference names to object ids, and names map
        // each reference name to the node that owns it, with null for base objects. Ancestors hold
        // each node's transitive dependencies, and createdRanks record which declared node
        // position produced each new object.
        var previousOwners = CadProceduralItemOwnership.PreviousOwners(previous, program.Id);
        var caches = new List<CadFeatureCache>();
        var executedIds = new List<string>();
        var reusedIds = new List<string>();
        CadProceduralDirectEditing.Validate(program, previous?.DirectEdits);
        // Direct edits without an anchor node are applied to the base before any node runs.
        var current = CadProceduralDirectEditing.ApplyAt(source, null, previous?.DirectEdits);
        var workplane = CadWorkplane.BuildPlate;
        var references = source.Objects.ToDictionary(item => CadNativeDraft.ReferenceFor(item.Id), item => item.Id, StringComparer.Ordinal);
        var names = references.Keys.ToDictionary(name => name, _ => (string?)null, StringComparer.Ordinal);
        var ancestors = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Ranks come from declaration order in program.Nodes, not from evaluation order, and are
        // used for the final object ordering.
        var nodeRanks = program.Nodes.Select((node, index) => (node.Id, index)).ToDictionary(pair => pair.Id, pair => pair.index, StringComparer.Ordinal);
        var createdRanks = new Dictionary<Guid, int>();
        foreach (var node in nodes)
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Ancestors are computed before the disabled-node skip, so later nodes can still
                // resolve the ancestor sets of skipped dependencies.
                ancestors[node.Id] = node.Dependencies.SelectMany(id => ancestors[id].Append(id))
                    .ToHashSet(StringComparer.Ordinal);
                // Disabled modifiers are not skipped; they are processed below as pass-through
                // steps so that downstream fingerprints and references stay consistent.
                if (!node.Enabled && !CadProceduralGraph.IsModifier(compiled[node.Id])) continue;
                var operations = compiled[node.Id].Operations;
                var beforeDocument = current;
                var source0 = CadNativeOwnership.Source(current, program, node, previousOwners, previous);
                var before = current.Objects.Select(item => item.Id).ToHashSet();
                // A node may target base objects freely, but a reference owned by another node
                // must come from one of its transitive dependencies; otherwise it would depend on
                // evaluation order it never declared.
                foreach (var target in operations.SelectMany(operation => operation.TargetRefs))
                    if (names.TryGetValue(target, out var owner) && owner != null && !ancestors[node.Id].Contains(owner))
                        throw new InvalidDataException($"特征 {node.Id} 未声明对 {owner} 的依赖。");
                // The cache key combines the node, resolved values, environment, every
                // dependency's cache fingerprint and a fingerprint of the current input. A change
                // anywhere upstream therefore invalidates this node's cache.
                var fingerprint = CadProceduralGraph.Fingerprint(node, program, values,
                    node.Dependencies.Select(id => caches.Single(cache => cache.NodeId == id).InputFingerprint)
                        .Prepend(CadProceduralCacheInputs.Fingerprint(current, node, operations, references, workplane, previous?.DirectEdits)), environment);
                if (program.OutputOwnership is not null)
                    fingerprint = CadProceduralGraph.HashJson(new { fingerprint, program.OutputOwnership,
                        source = CadNativeOwnership.Fingerprint(source0) });
                // Caches are reused only within the same program id and fingerprint version 2. An
                // entry without source properties is discarded, so such caches are recomputed
                // rather than adopted.
                var cache = previous?.Program.Id == program.Id && previous.CacheFingerprintVersion == 2
                    ? previous.Caches.FirstOrDefault(cache => cache.NodeId == node.Id && cache.InputFingerprint == fingerprint)
                    : null;
                if (cache?.SourceProperties is null) cache = null;
                var adopted = cache is not null;
                if (cache is not null)
                {
                    // Applying the cache replaces changed objects, drops removed ones and selects
                    // the changed objects.
                    current = ApplyCache(current, cache);
                    // Keep reusing adoption/locality without resurrecting a
                    // merged source that no longer exists.
                    var present = current.Objects.Select(item => item.Id).ToHashSet();
                    // A cached reference can point at an object that an earlier step merged away;
                    // such entries are dropped rather than bringing the object back.
                    if (cache.References.Any(pair => !present.Contains(pair.Value))) cache = cache with
                    { References = cache.References.Where(pair => present.Contains(pair.Value))
                        .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal) };
                    reusedIds.Add(node.Id);
                }
                else if (!node.Enabled)
                {
                    // A disabled modifier records an empty change set that carries the current
                    // references and workplane through unchanged, and it is reported as executed.
                    cache = new CadFeatureCache(node.Id, fingerprint, [], [], [], [],
                        references.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal), workplane)
                    { SourceProperties = new Dictionary<Guid, IReadOnlyDictionary<string, string>>() };
                    executedIds.Add(node.Id);
                }
                else
                {
                    var input = source0;
                    CadTemplateInstance? template = node.Template;
                    CadMultiOutputTemplateInstance? multiTemplate = node.MultiTemplate;
                    CadPartSetTemplateInstance? partSet = node.PartSetTemplate;
                    var completed = template is not null ? MaterializeTemplate(input, template, node.Id, program.Id, references, workplane)
                        : multiTemplate is not null ? MaterializeMultiTemplate(input, multiTemplate, node.Id, program.Id, references, workplane)
                        : partSet is not null ? MaterializePartSetTemplate(input, partSet, node.Id, program.Id, references, workplane)
                        : CadOperationExecutor.Execute(input, operations, false, booleanExecutor, profileExecutor, references, workplane,
                            (document, operation, targets) => { CheckOperation(document, operation, targets, program.Version == 2);
                                operationGuard?.Invoke(document, operation, targets);
                                featureOperationGuard?.Invoke(document, node.Id, operation, targets); }, advancedExecutor, program.Version == 2, cancellationToken);
                    // When the ownership source differs from the running document, the result
                    // would carry the source's active item; it is reset to the running document's
                    // active item.
                    if (!ReferenceEquals(input, current))
                        completed = completed with { Document = completed.Document with { ActiveItemId = current.ActiveItemId } };
                    completed = StabilizeIds(completed, current, program.Id, node.Id);
                    // Locality is source target → completed result object.
                    var sourceTargets = operations.SelectMany(operation => operation.TargetRefs)
                        .Where(references.ContainsKey).Select(reference => references[reference]).ToHashSet();
                    var priorObjects = current.Objects.ToDictionary(item => item.Id);
                    // Source properties are recorded for targeted objects and for any object that
                    // is new or not equal to its previous version.
                    var sourceProperties = completed.Document.Objects
                        .Where(item => sourceTargets.Contains(item.Id) || !priorObjects.TryGetValue(item.Id, out var before) || before != item)
                        .ToDictionary(item => item.Id, CadLockedParameterImpact.Properties);
                    // Direct edits remain a separate ordered transform even
                    // when a Combined shape has stable output identity.
                    completed = completed with { Document = CadProceduralDirectEditing.ApplyAt(completed.Document, node.Id, previous?.DirectEdits) };
                    // The cache diff is taken against the document before this node, after direct
                    // edits, so adopting the cache later reproduces the edited result.
                    cache = CreateCache(node.Id, fingerprint, current, completed) with { SourceProperties = sourceProperties };
                    current = completed.Document;
                    executedIds.Add(node.Id);
                }
                // Cached or executed, the resulting document is validated, checked against
                // ownership rules and resource limits before the next node sees it.
                CadDocumentValidator.Validate(current);
                CadNativeOwnership.ValidateNode(program, node.Id, beforeDocument, current, cache);
                CheckResources(current, program.Version == 2);
                // Objects appearing for the first time take this node's declared rank; objects
                // that already existed keep any earlier rank.
                foreach (var added in current.Objects) if (!before.Contains(added.Id)) createdRanks[added.Id] = nodeRanks[node.Id];
                var remaining = current.Objects.Select(item => item.Id).ToHashSet();
                // Reference names whose objects no longer exist are dropped from both tables, so
                // later ownership checks see only live objects.
                foreach (var key in names.Keys.Where(key => !remaining.Contains(references[key])).ToArray())
                { references.Remove(key); names.Remove(key); }
                // A new reference name is owned by this node, while an existing name keeps its
                // owner but may be rebound to a new id.
                foreach (var pair in cache.References) if (remaining.Contains(pair.Value))
                    { if (!references.ContainsKey(pair.Key)) names[pair.Key] = node.Id; references[pair.Key] = pair.Value; }
                var changed = cache.ChangedObjects.Select(item => item.Id).ToHashSet();
                // Any name pointing at an object this node changed transfers its ownership to this
                // node, so later nodes touching it must depend on this one.
                foreach (var key in references.Keys.Where(key => changed.Contains(references[key])))
                    names[key] = node.Id;
                workplane = cache.Workplane;
                caches.Add(cache);
                // Stage callbacks receive a copy of the document and the count of completed
                // stages; the loop blocks until each callback finishes or the token cancels.
                stageCompleted?.Invoke(Copy(current), node.Id, caches.Count, cancellationToken).WaitAsync(cancellationToken).GetAwaiter().GetResult();
                stageCompletedWithOrigin?.Invoke(Copy(current), node.Id, caches.Count, adopted, cancellationToken).WaitAsync(cancellationToken).GetAwaiter().GetResult();
            }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException
                or IOException or TimeoutException)
            { exception.Data["CadFeatureNodeId"] = node.Id; throw; }
        cancellationToken.ThrowIfCancellationRequested();
        // OrderBy is stable, so base objects (rank -1) stay first in their current order, followed
        // by objects grouped by creating node. For example, base objects B1, B2 and outputs of
        // nodes declared at positions 2 and 0 end up as B1, B2, then node 0's outputs, then node
        // 2's.
        current = current with { Objects = current.Objects.OrderBy(item => createdRanks.TryGetValue(item.Id, out var rank) ? rank : -1).ToArray() };
        var presentation = CadProceduralPresentation.RetainFor(current, previous?.Presentation);
        current = CadProceduralPresentation.Apply(current, presentation, false);
        // The result fingerprint is taken after presentation is applied. Because the fingerprint
        // ignores the procedural state, the returned document matches it, and EnsureEditable
        // accepts it until the document is edited by hand.
        var next = new CadProceduralState(program, source, caches, references, DocumentFingerprint(current))
            { EnvironmentFingerprint = environment, Presentation = presentation };
        next.DirectEdits = previous?.DirectEdits;
        next.CacheFingerprintVersion = 2;
        // An origin is carried over only when the program id is unchanged, with a previous
        // adoption taking precedence over its origin.
        next.LocalOrigin = previous?.Program.Id == program.Id
            ? previous.LocalAdoption ?? previous.LocalOrigin : null;
        return new CadProceduralEvaluation(current with { Procedural = next }, executedIds, reusedIds, totalOperations);
    }

    /// <summary>
    /// Rejects a re-evaluation that would alter template-node outputs that are locked or hidden.
    /// Only applies when the previous state belongs to the same program. A template node whose
    /// enabled flag and input fingerprints (and part-set mesh fingerprints) are unchanged is
    /// skipped. A removed node counts as changed, because its null Enabled never equals the old
    /// flag.
    /// </summary>
    static void ValidateTemplateLocks(CadDocument source, CadProceduralProgram program, CadProceduralState? previous)
    {
        if (previous?.Program.Id != program.Id) return;
        foreach (var old in previous.Program.Nodes.Where(x => x.IsTemplateNode))
        {
            var node = program.Nodes.SingleOrDefault(x => x.Id == old.Id);
            if (node?.Enabled == old.Enabled && node?.Template?.InputFingerprint == old.Template?.InputFingerprint &&
                node?.MultiTemplate?.InputFingerprint == old.MultiTemplate?.InputFingerprint &&
                node?.PartSetTemplate?.InputFingerprint == old.PartSetTemplate?.InputFingerprint &&
                (node?.PartSetTemplate is null ||
                    node.PartSetTemplate.Outputs.Select(x => x.MeshFingerprint)
                    .SequenceEqual(old.PartSetTemplate!.Outputs.Select(x => x.MeshFingerprint)))) continue;
            // Collects the objects the old node produced across its caches and every group that
            // contains one of them, including groups from the previous base document.
            var objects = previous.Caches.Where(x => x.NodeId == old.Id).SelectMany(x => x.ChangedObjects).ToArray();
            var ids = objects.Select(x => x.Id).ToHashSet();
            var groups = previous.Caches.SelectMany(x => x.ChangedGroups).Concat(previous.BaseDocument.Groups)
                .Where(x => x.MemberObjectIds.Any(ids.Contains)).Select(x => x.Id).ToHashSet();
            // A change goes ahead only if none of these objects is locked, hidden or assigned to a
            // locked item, and the presentation neither locks nor hides them nor locks their
            // groups; one failing node rejects the whole evaluation.
            if (!objects.Any(x => x.IsLocked || !x.IsVisible || (source.Items is not null &&
                        source.Items.Any(item => item.Id == x.ItemId && item.IsLocked))) &&
                previous.Presentation?.Objects.Any(x => ids.Contains(x.ObjectId) && (x.IsLocked || !x.IsVisible))
                    != true &&
                previous.Presentation?.Groups.Any(x => groups.Contains(x.GroupId) && x.IsLocked) != true) continue;
            throw new InvalidOperationException("模板受控输出或所属组已锁定，整套修改被拒绝。");
        }
    }

    /// <summary>
    /// The object id is derived from program id, node id and the reference name, so re-evaluating
    /// the same node mints the same id. A collision with an existing object throws instead of
    /// replacing it.
    /// </summary>
    static CadOperationExecutionResult MaterializeTemplate(CadDocument current, CadTemplateInstance template,
        string nodeId, Guid programId, IReadOnlyDictionary<string, Guid> references, CadWorkplane workplane)
    {
        var reference = "template_" + nodeId;
        var objectId = CadProceduralGraph.ObjectId(programId, nodeId, reference);
        if (current.Objects.Any(item => item.Id == objectId))
            throw new InvalidDataException("模板稳定输出身份冲突。");
        // Existing references are copied, and the template's own reference is added to the copy.
        var result = new Dictionary<string, Guid>(references, StringComparer.Ordinal) { { reference, objectId } };
        return new CadOperationExecutionResult(current.Add(template.ToValidatedObject(objectId)), 1, 0)
        { ObjectReferences = result, Workplane = workplane };
    }

    /// <summary>
    /// Builds one box per output, each bound to an existing item and given an id derived from the
    /// node and output key.
    /// </summary>
    static CadOperationExecutionResult MaterializeMultiTemplate(CadDocument current,
        CadMultiOutputTemplateInstance template, string nodeId, Guid programId,
        IReadOnlyDictionary<string, Guid> references, CadWorkplane workplane)
    {
        template.Validate();
        var result = new Dictionary<string, Guid>(references, StringComparer.Ordinal);
        var added = new List<CadObject>();
        foreach (var output in template.Outputs)
        {
            // When the document has no item list the null-conditional yields null, which is not
            // false, so the output is rejected just as for a missing item.
            if (current.Items?.All(x => x.Id != output.ItemId) != false)
                throw new InvalidDataException("多输出模板的稳定物品身份不存在。");
            var reference = $"template_{nodeId}_{output.Key}";
            var objectId = CadProceduralGraph.ObjectId(programId, nodeId, reference);
            if (current.Objects.Any(x => x.Id == objectId))
                throw new InvalidDataException("多输出模板稳定对象身份冲突。");
            // Placement is a deterministic two-panel plan.
            var center = new CadVector3(output.Key == "piece-a" ? -20 : 20, 0, output.Size.Z / 2);
            added.Add(CadObject.Create(CadShapeKind.Box, output.Key) with
            {
                Id = objectId, ItemId = output.ItemId,
                Transform = new CadTransform(center, CadVector3.Zero, output.Size)
            });
            result.Add(reference, objectId);
        }
        return new CadOperationExecutionResult(current.AddRange(added), added.Count, 0)
        { ObjectReferences = result, Workplane = workplane };
    }

    /// <summary>
    /// Adds one object per part-set output, keyed by role, with ids derived from program, node and
    /// role.
    /// </summary>
    static CadOperationExecutionResult MaterializePartSetTemplate(CadDocument current,
        CadPartSetTemplateInstance template, string nodeId, Guid programId,
        IReadOnlyDictionary<string, Guid> references, CadWorkplane workplane)
    {
        template.Validate();
        var result = new Dictionary<string, Guid>(references, StringComparer.Ordinal);
        var added = new List<CadObject>();
        foreach (var output in template.Outputs)
        {
            // For this template id, an output whose item is absent is skipped rather than
            // rejected. This only happens when an item list exists; with no item list the check
            // below throws.
            if (template.TemplateId == "decor.picture-frame" && current.Items?.All(x => x.Id != output.ItemId) == true)
                continue;
            if (current.Items?.All(x => x.Id != output.ItemId) != false)
                throw new InvalidDataException("成套模板成员的稳定物品身份不存在。");
            var reference = PartSetReference(nodeId, output.Role);
            var objectId = CadProceduralGraph.ObjectId(programId, nodeId, reference);
            if (current.Objects.Any(x => x.Id == objectId))
                throw new InvalidDataException("成套模板稳定对象身份冲突。");
            added.Add(template.ToObject(output, objectId));
            result.Add(reference, objectId);
        }
        return new CadOperationExecutionResult(current.AddRange(added), added.Count, 0)
        { ObjectReferences = result, Workplane = workplane };
    }

    /// <summary>
    /// Shared naming scheme for part-set references, so other code can resolve a role output from a
    /// node id and role.
    /// </summary>
    public static string PartSetReference(string nodeId, string role) => "template_" + nodeId + "_" + role;

    /// <summary>
    /// Diffs the documents before and after a node. It records new or unequal objects, removed
    /// object ids, new or unequal groups, removed group ids, plus the resulting references and
    /// workplane, which is enough for ApplyCache to replay the node.
    /// </summary>
    static CadFeatureCache CreateCache(string id, string fingerprint, CadDocument before, CadOperationExecutionResult result)
    {
        var old = before.Objects.ToDictionary(item => item.Id);
        var next = result.Document.Objects.Select(item => item.Id).ToHashSet();
        var oldGroups = before.Groups.ToDictionary(group => group.Id);
        var nextGroups = result.Document.Groups.Select(group => group.Id).ToHashSet();
        return new CadFeatureCache(id, fingerprint,
            result.Document.Objects.Where(item => !old.TryGetValue(item.Id, out var before) || item != before).ToArray(),
            old.Keys.Where(id => !next.Contains(id)).ToArray(),
            result.Document.Groups.Where(group => !oldGroups.TryGetValue(group.Id, out var before) || !CadProceduralItemOwnership.GroupsEqual(group, before)).ToArray(),
            oldGroups.Keys.Where(id => !nextGroups.Contains(id)).ToArray(),
            result.ObjectReferences, result.Workplane);
    }

    /// <summary>
    /// Replays a cache by removing deleted and changed entries and appending the changed versions,
    /// which moves changed objects and groups to the end. Selection becomes exactly the changed
    /// objects.
    /// </summary>
    internal static CadDocument ApplyCache(CadDocument document, CadFeatureCache cache)
    {
        var changed = cache.ChangedObjects.ToDictionary(item => item.Id);
        var groups = cache.ChangedGroups.ToDictionary(item => item.Id);
        return document with
        {
            Objects = document.Objects.Where(item => !cache.RemovedObjectIds.Contains(item.Id) && !changed.ContainsKey(item.Id))
                .Concat(cache.ChangedObjects).ToArray(),
            Groups = document.Groups.Where(group => !cache.RemovedGroupIds.Contains(group.Id) && !groups.ContainsKey(group.Id))
                .Concat(cache.ChangedGroups).ToArray(),
            SelectedObjectIds = cache.ChangedObjects.Select(item => item.Id).ToHashSet()
        };
    }

    // Non-deterministic IDs are stripped and minted from declared output
    // names.
    static CadOperationExecutionResult StabilizeIds(CadOperationExecutionResult result, CadDocument before,
        Guid programId, string nodeId)
    {
        // Only objects absent before this node are given new ids; existing ids are left untouched.
        var existing = before.Objects.Select(item => item.Id).ToHashSet();
        var remap = new Dictionary<Guid, Guid>();
        var order = 0;
        foreach (var item in result.Document.Objects.Where(item => !existing.Contains(item.Id)))
        {
            // A new object is named by the ordinally smallest reference pointing at it, or else
            // output-N, where N counts every new object in document order. For example, a new X
            // with references "b" and "a" followed by an unnamed new Y gives X the id for "a" and
            // Y the id for "output-1".
            var name = result.ObjectReferences.Where(pair => pair.Value == item.Id)
                .Select(pair => pair.Key).OrderBy(name => name, StringComparer.Ordinal).FirstOrDefault()
                ?? $"output-{order}";
            remap[item.Id] = CadProceduralGraph.ObjectId(programId, nodeId, name);
            order++;
        }
        // Only newly materialized groups are feature-owned and stabilized.
        var previousGroups = before.Groups.Select(group => group.Id).ToHashSet();
        // New groups are named group-N by their index in the result's group list, so the stable id
        // depends on group order.
        var groupIds = result.Document.Groups.Select((group, index) => (Old: group.Id, New: previousGroups.Contains(group.Id)
            ? group.Id : CadProceduralGraph.ObjectId(programId, nodeId, $"group-{index}")))
            .ToDictionary(pair => pair.Old, pair => pair.New);
        var document = result.Document with
        {
            Objects = result.Document.Objects.Select(item => item with { Id = remap.GetValueOrDefault(item.Id, item.Id) }).ToArray(),
            SelectedObjectIds = result.Document.SelectedObjectIds.Select(id => remap.GetValueOrDefault(id, id)).ToHashSet(),
            Groups = result.Document.Groups.Select((group, index) => group with
            {
                Id = groupIds[group.Id],
                ParentGroupId = group.ParentGroupId is { } parent ? groupIds[parent] : null,
                MemberObjectIds = group.MemberObjectIds.Select(id => remap.GetValueOrDefault(id, id)).ToArray()
            }).ToArray()
        };
        // References are rewritten to the new ids, and then every object's native reference name
        // is bound to it. A native name already bound to a different object throws.
        var references = result.ObjectReferences.ToDictionary(pair => pair.Key, pair => remap.GetValueOrDefault(pair.Value, pair.Value), StringComparer.Ordinal);
        foreach (var item in document.Objects)
        {
            var reference = CadNativeDraft.ReferenceFor(item.Id);
            if (references.TryGetValue(reference, out var owner) && owner != item.Id) throw new InvalidDataException("稳定对象引用冲突。");
            references[reference] = item.Id;
        }
        return result with { Document = document, ObjectReferences = references };
    }

    /// <summary>
    /// Runs before each executed operation with its resolved targets. It enforces that all targets
    /// belong to the active item, that none are locked, hidden (except for delete or merge) or in a
    /// locked group or a group with a locked member. It then bounds projected object growth.
    /// </summary>
    static void CheckOperation(CadDocument document, CadOperation operation,
        IReadOnlyList<Guid> targets, bool unmeteredLocalTask)
    {
        long growth;
        // When the document has items, an operation with targets needs an active item, and every
        // target must belong to it.
        if (document.Items is not null && targets.Count > 0 &&
            (document.ActiveItemId is null || targets.Any(id => document.GetRequiredObject(id).ItemId != document.ActiveItemId)))
            throw new InvalidDataException("生成特征的目标必须完整属于当前物品。");
        foreach (var id in targets)
        {
            var item = document.GetRequiredObject(id);
            if (item.IsLocked || (!item.IsVisible && operation.Kind is not (CadOperationKind.Delete or CadOperationKind.MergeObjects)) ||
                document.Groups.Any(group => group.MemberObjectIds.Contains(id) &&
                    (group.IsLocked || group.MemberObjectIds.Any(member => document.GetRequiredObject(member).IsLocked))))
                throw new InvalidDataException("生成程序不能修改锁定或隐藏对象。");
        }
        // Growth is the array copy count (or Count × CountY for grids) times the target count (at
        // least 1), plus the current object count; other operations count 1. For example, a 10 ×
        // 10 grid on 3 targets in a 50-object document gives 100 × 3 + 50 = 350. Checked
        // arithmetic throws OverflowException on overflow.
        growth = checked((long)(operation.Kind is CadOperationKind.CreateLinearArray or CadOperationKind.CreateCircularArray ? operation.Count
            : operation.Kind is CadOperationKind.CreateGridArray ? (long)operation.Count * operation.CountY : 1)
            * Math.Max(targets.Count, 1) + document.Objects.Count);
        // Version 1 programs use a fixed cap of 1000 objects. Version 2 instead estimates 4096
        // bytes per projected object against available memory.
        if (!unmeteredLocalTask && growth > 1000L)
            throw new InvalidDataException("生成程序对象增长超过本机上限。");
        if (unmeteredLocalTask && checked(growth * 4096L) > AvailableLocalMemory())
            throw new InvalidDataException("LOCAL_NATIVE_MEMORY_UNAVAILABLE");
        CheckResources(document, unmeteredLocalTask);
    }

    /// <summary>
    /// Checks the whole document. In unmetered mode it estimates 4096 bytes per object, 64 per
    /// vertex and 4 per triangle index against available memory. Otherwise it caps the document at
    /// 1000 objects, one million triangles and a 128 MiB estimate computed the same way.
    /// </summary>
    static void CheckResources(CadDocument document, bool unmeteredLocalTask = false)
    {
        if (unmeteredLocalTask)
        {
            var reserve = checked(document.Objects.Count * 4096L);
            if (checked(reserve + document.Objects.Sum(item => (long)(item.MeshData?.Vertices.Length ?? 0) * 64
                + (item.MeshData?.TriangleIndices.Length ?? 0) * 4)) > AvailableLocalMemory())
                throw new InvalidDataException("LOCAL_NATIVE_MEMORY_UNAVAILABLE");
        }
        else if (document.Objects.Count > 1000 ||
            document.Objects.Sum(item => (long)(item.MeshData?.TriangleIndices.Length ?? 0) / 3) > 1_000_000L ||
            document.Objects.Sum(item => (long)(item.MeshData?.Vertices.Length ?? 0) * 64
            + (item.MeshData?.TriangleIndices.Length ?? 0) * 4) > 134_217_728L)
            throw new InvalidDataException("生成程序超过对象、三角形或网格内存上限。");
    }

    /// <summary>
    /// A quarter of the headroom between the GC's available memory and the current managed heap,
    /// floored at zero. For example, 8 GiB available with 2 GiB in use gives 1.5 GiB.
    /// </summary>
    static long AvailableLocalMemory() =>
        Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetTotalMemory(false)) / 4;

    /// <summary>
    /// Deep-copies a value through a JSON round trip inside a shared-mesh converter scope.
    /// Serialized bodies over 50 MiB throw a capacity failure, and a null result throws.
    /// </summary>
    static T Copy<T>(T value)
    {
        using var _ = CadProceduralSharedMeshConverter.Begin();
        var body = JsonSerializer.SerializeToUtf8Bytes(value, CadProceduralJson.CopyOptions);
        if (body.Length > 52_428_800)
            throw new CadProceduralCapacityFailure(body.Length, 52_428_800L).ToException();
        var copy = JsonSerializer.Deserialize<T>(body, CadProceduralJson.CopyOptions) ?? throw new InvalidDataException("生成数据为空。");
        // For documents, and for a state's base document, the item list (as a new array) and
        // active item are taken from the original. The copy therefore carries them whatever the
        // serializer does with those fields.
        if (value is CadDocument original && copy is CadDocument detached)
            copy = (T)(object)(detached with
            {
                Items = original.Items?.ToArray(),
                ActiveItemId = original.ActiveItemId,
            });
        if (value is CadProceduralState originalState && copy is CadProceduralState detachedState)
            copy = (T)(object)(detachedState with
            {
                BaseDocument = detachedState.BaseDocument with
                {
                    Items = originalState.BaseDocument.Items?.ToArray(),
                    ActiveItemId = originalState.BaseDocument.ActiveItemId,
                },
            });
        return copy;
    }

    /// <summary>
    /// Rewrites alias target references inside operation blocks to the native reference of the
    /// bound object id, recursing into repeat bodies and both branches of conditions. Unknown
    /// references and other block kinds are left unchanged.
    /// </summary>
    static CadCodeBlock[] RebindBlocks(IReadOnlyList<CadCodeBlock> blocks, IReadOnlyDictionary<string, Guid> aliases) => blocks.Select(block => block switch
    {
        CadCodeOperationBlock operation => operation with
        {
            Template = operation.Template with
            { TargetRefs = operation.Template.TargetRefs.Select(reference => aliases.TryGetValue(reference, out var id) ? CadNativeDraft.ReferenceFor(id) : reference).ToArray() }
        },
        CadCodeRepeatBlock repeat => repeat with { Body = RebindBlocks(repeat.Body, aliases) },
        CadCodeIfBlock condition => condition with { Then = RebindBlocks(condition.Then, aliases), Else = RebindBlocks(condition.Else, aliases) },
        _ => block
    }).ToArray();
}
