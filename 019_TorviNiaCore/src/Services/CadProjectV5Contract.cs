/*
 * Converts v5 project envelopes to and from domain snapshots by reusing the v4 contract for
 * geometry and authoring context and carrying a separate procedural state. Both directions run
 * ValidateState before the cache inputs are changed for storage or runtime. ValidateState checks
 * identity and size limits, recomputes each cache's input fingerprint in graph order, and replays
 * every cache over the base document. The replay must rebuild the document's exact fingerprint. A
 * state marked read-only skips the graph checks but must still replay; saving such a state in
 * place is refused.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Services;

using FeatureNode = CadFeatureNode;

internal static class CadProjectV5Contract
{
    /// <summary>Uses the v4 geometry contract and adds an explicit procedural state.</summary>
    public static CadProjectV5Envelope FromDomain(CadProjectSnapshot snapshot)
    {
        // Validation runs before ForStorage, so it checks the state exactly as it exists in
        // memory.
        var procedural = snapshot.Document.Procedural ?? throw new InvalidDataException("v5 项目缺少生成程序。");
        ValidateState(procedural, snapshot.Document);
        procedural = CadProceduralCacheInputs.ForStorage(procedural);
        // The reason is only set on load for unsupported program versions, so those projects
        // cannot be overwritten as v5.
        if (procedural.ReadOnlyReason != null)
        {
            throw new InvalidOperationException("不支持的生成工程不能直接覆盖保存，请显式另存兼容副本。");
        }
        // The envelope takes its project id, document and authoring context from the v4
        // conversion, so v4 and v5 share one geometry encoding.
        var v4 = CadProjectV4Contract.FromDomain(snapshot);
        return new CadProjectV5Envelope(
            5,
            v4.ProjectId,
            v4.Document,
            v4.AuthoringContext,
            procedural);
    }

    public static CadProjectSnapshot ToDomain(CadProjectV5Envelope envelope)
    {
        // The payload is relabelled as version 4 so that the v4 decoder builds the compatibility
        // snapshot. The procedural part is then layered on top.
        var v4 = new CadProjectV4Envelope(
            4,
            envelope.ProjectId,
            envelope.Document,
            envelope.AuthoringContext);
        var compatibility = CadProjectV4Contract.ToDomain(v4);
        var procedural = envelope.Procedural ?? throw new InvalidDataException("v5 项目缺少生成数据。");
        // Null nodes are rejected here, before the version check below reads OperatorVersion on
        // every node.
        if (procedural.Program?.Nodes == null || procedural.Program.Nodes.Any(node => node == null))
        {
            throw new InvalidDataException("v5 生成程序无效。");
        }
        // Only program versions 1 or 2 with all operators at version 1 are fully supported. For
        // example, version 3, or a single node with operator version 2, sets the read-only reason.
        var unsupportedProceduralVersion = procedural.Program.Version is 1 or 2 && procedural.Program.Nodes.All(node => node.OperatorVersion == 1)
            ? null
            : "UNSUPPORTED_PROCEDURAL_VERSION";
        procedural = procedural with { ReadOnlyReason = unsupportedProceduralVersion };
        ValidateState(procedural, compatibility.Document);
        // Validation must see the state as stored, so it runs before ForRuntime rewrites the cache
        // inputs.
        procedural = CadProceduralCacheInputs.ForRuntime(procedural, false);

        return compatibility with
        {
            Document = compatibility.Document with { Procedural = procedural },
            SourceVersion = 5,
        };
    }

    /// <summary>Last-good document and every cached product must replay exactly.</summary>
    public static void ValidateState(CadProceduralState state, CadDocument document)
    {
        // Version 1 seeds each cache fingerprint with one whole-input fingerprint. Version 2 seeds
        // it per node from the partly replayed document.
        if (state.CacheFingerprintVersion is not (1 or 2))
        {
            throw new InvalidDataException("不支持的缓存指纹版本。");
        }
        // The hard limits are 512 caches, 10,000 output bindings and 256 characters for the
        // environment fingerprint. BaseDocument must belong to the same project and must not
        // itself be procedural.
        if (state.Program == null || state.Program.Id == Guid.Empty || state.BaseDocument == null ||
            state.BaseDocument.ProjectId != document.ProjectId || state.BaseDocument.Procedural != null ||
            state.Caches == null || state.Caches.Count > 512 ||
            state.OutputBindings == null || state.OutputBindings.Count > 10_000 ||
            state.Program.Nodes == null || state.Program.Parameters == null || state.Program.Values == null ||
            string.IsNullOrWhiteSpace(state.EnvironmentFingerprint) || state.EnvironmentFingerprint.Length > 256)
        {
            throw new InvalidDataException("v5 生成状态缺少必要数据或身份不一致。");
        }
        CadDocumentValidator.Validate(state.BaseDocument);
        // The last-good document is checked here, and the replay at the end must reproduce the
        // same fingerprint.
        if (CadProceduralEvaluator.DocumentFingerprint(document) != state.ResultFingerprint)
        {
            throw new InvalidDataException("v5 最后有效模型与生成缓存指纹不一致。");
        }
        var objectIds = document.Objects.Select(item => item.Id).ToHashSet();
        if (state.OutputBindings.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > 64 || !objectIds.Contains(pair.Value)))
        {
            throw new InvalidDataException("v5 输出绑定包含悬空引用。");
        }
        IReadOnlyList<FeatureNode>? order = null;
        IReadOnlyDictionary<string, double>? values = null;
        // Read-only states skip ordering, parameter resolution and fingerprint recomputation.
        // Their caches are still replayed below.
        if (state.ReadOnlyReason is null)
        {
            order = CadProceduralGraph.Order(state.Program);
            values = CadProceduralGraph.ResolveParameters(state.Program);
            var visibleOperations = 0;
            foreach (var node in order.Where(node => node.Enabled))
            {
                visibleOperations += CadProceduralGraph.Compile(node, state.Program, values).Operations.Count;
            }
            // Enabled nodes may compile to at most 512 operations in total. The caches must list
            // exactly the enabled nodes plus the disabled modifiers, in graph order.
            if (visibleOperations > 512 || !order
                .Where(node => node.Enabled || CadProceduralGraph.IsModifier(CadProceduralGraph.Compile(node, state.Program, values)))
                .Select(node => node.Id)
                .SequenceEqual(state.Caches.Select(cache => cache.NodeId)))
            {
                throw new InvalidDataException("v5 缓存顺序或展开预算与程序不一致。");
            }
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        CadProceduralDirectEditing.Validate(state.Program, state.DirectEdits);
        // The replay starts from the base document with the direct edits anchored at null applied.
        var evaluated = CadProceduralDirectEditing.ApplyAt(state.BaseDocument, null, state.DirectEdits);
        var inputFingerprint = CadProceduralEvaluator.InputSourceFingerprint(state.BaseDocument, state.DirectEdits);
        // Reference names start from every base object and are then updated stage by stage. They
        // feed the version 2 fingerprints.
        var references = state.BaseDocument.Objects.ToDictionary(item => CadNativeDraft.ReferenceFor(item.Id), item => item.Id);
        var workplane = CadWorkplane.BuildPlate;
        foreach (var cache in state.Caches)
        {
            // A node may have at most one cache. The input fingerprint must be exactly 64
            // characters long.
            if (cache == null ||
                !seen.Add(cache.NodeId) ||
                !state.Program.Nodes.Any(node => node.Id == cache.NodeId) ||
                cache.ChangedObjects == null || cache.RemovedObjectIds == null || cache.ChangedGroups == null || cache.RemovedGroupIds == null ||
                cache.References == null || cache.InputFingerprint?.Length != 64)
            {
                throw new InvalidDataException("v5 特征缓存结构无效。");
            }
            // Changed objects are validated on their own, as a document without groups.
            CadDocumentValidator.Validate(new CadDocument(cache.ChangedObjects, new HashSet<Guid>(), Array.Empty<CadGroup>())
            {
                ProjectId = document.ProjectId,
            });
            if (order != null)
            {
                var node = order.Single(item => item.Id == cache.NodeId);
                // A disabled modifier keeps a cache entry but must leave objects and groups
                // untouched.
                if (!node.Enabled && (
                    cache.ChangedObjects.Count != 0 || cache.RemovedObjectIds.Count != 0 ||
                    cache.ChangedGroups.Count != 0 || cache.RemovedGroupIds.Count != 0))
                {
                    throw new InvalidDataException("停用修改器缓存不能改变几何或对象集合。");
                }
                // Caches are in graph order, so a dependency's fingerprint must already be
                // recorded. A dependency that has no earlier cache fails here.
                if (node.Dependencies.Any(id => !fingerprints.ContainsKey(id)))
                {
                    throw new InvalidDataException("v5 缓存缺少上游输入。");
                }
                // The seed fingerprint comes first and the dependency fingerprints follow in
                // dependency order. The environment fingerprint is also mixed in.
                var expectedInput = CadProceduralGraph.Fingerprint(
                    node,
                    state.Program,
                    values!,
                    node.Dependencies.Select(id => fingerprints[id])
                    .Prepend(state.CacheFingerprintVersion == 1
                        ? inputFingerprint
                        : CadProceduralCacheInputs.Fingerprint(
                            evaluated,
                            node,
                            CadProceduralGraph.Compile(node, state.Program, values!).Operations,
                            references,
                            workplane,
                            state.DirectEdits)),
                    state.EnvironmentFingerprint);
                // When output ownership is defined, the hash is wrapped again with that ownership
                // and the owner fingerprint of the current document.
                if (state.Program.OutputOwnership != null)
                {
                    expectedInput = CadProceduralGraph.HashJson(new { InputFingerprint = expectedInput, state.Program.OutputOwnership, Owner = CadNativeOwnership.Fingerprint(evaluated) }, null);
                }
                if (expectedInput != cache.InputFingerprint)
                {
                    throw new InvalidDataException("v5 特征缓存输入指纹与程序不一致。");
                }
                // The fingerprint is recorded so that downstream nodes can include it as an
                // upstream input.
                fingerprints[node.Id] = expectedInput;
            }
            var before = evaluated;
            evaluated = CadProceduralEvaluator.ApplyCache(evaluated, cache);
            // Ownership is checked against the document before and after this stage.
            CadNativeOwnership.ValidateNode(state.Program, cache.NodeId, before, evaluated, cache);
            var stageNode = state.Program.Nodes.Single(node => node.Id == cache.NodeId);
            if (stageNode.Enabled)
            {
                // Direct edits anchored at this node must either return the same instance or leave
                // the fingerprint unchanged.
                var replayed = CadProceduralDirectEditing.ApplyAt(evaluated, cache.NodeId, state.DirectEdits);
                if (!ReferenceEquals(replayed, evaluated) && CadProceduralEvaluator.DocumentFingerprint(replayed) != CadProceduralEvaluator.DocumentFingerprint(evaluated))
                {
                    throw new InvalidDataException("直接编辑与来源缓存不一致。");
                }
            }
            CadDocumentValidator.Validate(evaluated);
            var replayIds = evaluated.Objects.Select(item => item.Id).ToHashSet();
            // References to objects this stage removed are dropped. The cache's own references are
            // then added if their target object survived.
            foreach (var key in references.Keys.Where(key => !replayIds.Contains(references[key])).ToArray())
            {
                references.Remove(key);
            }
            foreach (var pair in cache.References)
            {
                if (replayIds.Contains(pair.Value))
                {
                    references[pair.Key] = pair.Value;
                }
            }
            // The next stage's version 2 fingerprint uses the workplane left by this stage. The
            // first stage starts from the build plate.
            workplane = cache.Workplane;
            if (cache.References.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > 64 || !replayIds.Contains(pair.Value)))
            {
                throw new InvalidDataException("v5 特征缓存包含无效引用。");
            }
        }
        // Presentation is applied last, so ResultFingerprint covers it as well.
        evaluated = CadProceduralPresentation.Apply(evaluated, state.Presentation, false);
        if (CadProceduralEvaluator.DocumentFingerprint(evaluated) != state.ResultFingerprint)
        {
            throw new InvalidDataException("v5 特征缓存无法重放为最后有效模型。");
        }
    }
}
