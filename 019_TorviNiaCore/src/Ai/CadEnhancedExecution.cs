/*
 * Validates, compiles and runs AI-authored procedural CAD edits against a source document, while
 * refusing any change to objects the caller did not mark mutable. CaptureAsync freezes a snapshot
 * and records its project id, revision and content hash. RequireBaseline later checks that record
 * before a compiled mobile payload runs. PrepareSource is the shared gate called by both
 * CompileMobile and BuildCommonAsync: it checks the draft's structure, operations, parameters,
 * symbol references and size budgets, then returns a normalized procedural state. BuildCommonAsync
 * evaluates that state, restores the source envelope and rejects results that touch protected
 * objects, groups or items, or that bring back removed history. Every rejection is an
 * InvalidDataException carrying a code string.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Ai;

/// <summary>
/// As a static class it has no fields, so each call works only on the documents, sets and executors
/// passed to it.
/// </summary>
public static class CadEnhancedExecution
{
    /// <summary>
    /// Rebuilds missing cache source properties without changing the design. It returns the
    /// snapshot untouched when there is no procedural state or no cache lacks SourceProperties.
    /// Otherwise it re-evaluates the program from the base document and adopts the rebuilt
    /// procedural state only if the geometry fingerprint, the output bindings and the content hash
    /// all still match.
    /// </summary>
    public static async Task<Core.Models.CadProjectSnapshot> PrepareSourceCachesAsync(
        Core.Models.CadProjectSnapshot snapshot,
        CadOperationBooleanExecutor? booleanExecutor = null,
        CadOperationProfileExecutor? profileExecutor = null,
        CadOperationAdvancedExecutor? advancedExecutor = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var state = snapshot.Document.Procedural;
        if (state is null || !state.Caches.Any(cache => cache.SourceProperties is null)) return snapshot;
        CadProceduralEvaluator.EnsureEditable(state, snapshot.Document);
        // The hash is taken before evaluation so the check after the swap compares against the
        // original content. ContentHash covers program, direct edits and output bindings but not
        // caches, so swapping in rebuilt caches alone leaves it equal.
        var expectedIdentity = ContentHash(snapshot.Document);
        // The prior state is passed with its caches emptied, so the evaluator receives no existing
        // cache for any node.
        var resolved = await CadProceduralEvaluator.EvaluateAsync(
            state.BaseDocument,
            state.Program,
            state with { Caches = [] },
            booleanExecutor,
            profileExecutor,
            state.EnvironmentFingerprint,
            advancedExecutor,
            null,
            null,
            null,
            null,
            cancellationToken).ConfigureAwait(false);
        // Both binding sets are sorted by key with ordinal comparison before SequenceEqual, so
        // dictionary enumeration order cannot cause a false mismatch. Each pair is compared by key
        // and by object id.
        if (CadProceduralEvaluator.DocumentFingerprint(resolved.Document) != state.ResultFingerprint
            || !state.OutputBindings.OrderBy(x => x.Key, StringComparer.Ordinal).SequenceEqual(resolved.Document.Procedural!.OutputBindings.OrderBy(x => x.Key, StringComparer.Ordinal)))
            throw new InvalidDataException("SOURCE_CACHE_REBUILD_MISMATCH");
        // Only the Procedural part is replaced; objects, groups and the rest of the snapshot are
        // kept as given.
        var prepared = snapshot with { Document = snapshot.Document with { Procedural = resolved.Document.Procedural } };
        if (ContentHash(prepared.Document) != expectedIdentity)
            throw new InvalidDataException("SOURCE_CACHE_REBUILD_CHANGED_SOURCE");
        return prepared;
    }

    /// <summary>
    /// Cuts the final document down to what a measurement may target. "newModel" keeps everything.
    /// "modifySelection" keeps mutable objects plus new objects proven to descend from them.
    /// "addToCurrent" keeps objects whose ids are not in the baseline. Any other scope string
    /// throws MEASUREMENT_SCOPE_UNSUPPORTED.
    /// </summary>
    public static CadDocument RequirementDocument(CadDocument final, CadDocument baseline, string scope, IReadOnlySet<Guid> mutableObjectIds)
    {
        ArgumentNullException.ThrowIfNull(final);
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(mutableObjectIds);
        if (scope == "newModel") return final;
        var originalIds = baseline.Objects.Select(item => item.Id).ToHashSet();
        var ids = scope switch
        {
            "modifySelection" => ResolveModifiedOutputs(final, baseline, mutableObjectIds),
            "addToCurrent" => final.Objects.Where(item => !originalIds.Contains(item.Id)).Select(item => item.Id).ToHashSet(),
            _ => throw new InvalidDataException("MEASUREMENT_SCOPE_UNSUPPORTED")
        };
        // An empty target set is rejected, for example "addToCurrent" when the final document adds
        // no object.
        if (ids.Count == 0 || ids.Any(id => final.Objects.All(item => item.Id != id)))
            throw new InvalidDataException("MEASUREMENT_TARGET_MISSING");
        // 设计专用详图必须带着真实源对象及其分组/语义，才能抽取尺寸与进度；
        // 不能把通用操作结果伪装成可验收的零件详图。
        if (final.Groups.Any(group => group.MemberObjectIds.Any(ids.Contains) && !group.MemberObjectIds.All(ids.Contains)))
            throw new InvalidDataException("MEASUREMENT_TARGET_INCOMPLETE");
        // Only groups whose members all lie in the target set survive; selection is cleared and
        // the procedural state dropped, so the measured copy carries no program or caches.
        return final with { Objects = [.. final.Objects.Where(item => ids.Contains(item.Id))],
            Groups = [.. final.Groups.Where(group => group.MemberObjectIds.All(ids.Contains))],
            SelectedObjectIds = new HashSet<Guid>(), Procedural = null };
    }

    /// <summary>
    /// The document is detached before the background task starts, so later edits to the live
    /// snapshot cannot reach the captured copy. The returned baseline is what RequireBaseline later
    /// checks against.
    /// </summary>
    public static async Task<CadEnhancedSource> CaptureAsync(
        Core.Models.CadProjectSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var frozen = snapshot with { Document = snapshot.Document.CreateDetachedSnapshot() };
        return await Task.Run(async () =>
        {
            using var stream = new MemoryStream();
            await WriteSourceAsync(frozen, stream, cancellationToken).ConfigureAwait(false);
            var bytes = stream.ToArray();
            // The same cap applies here as in WriteSourceAsync: 16 * 1024 * 1024 = 16,777,216
            // bytes.
            if (bytes.Length > 16 * 1024 * 1024) throw new InvalidDataException("RESOURCE_LIMIT");
            return new CadEnhancedSource(frozen, bytes, new CadEnhancedBaseline(
                frozen.Document.ProjectId, frozen.Document.Revision, ContentHash(frozen.Document)));
        }, cancellationToken).ConfigureAwait(false);
    }

    public static async Task WriteSourceAsync(
        Core.Models.CadProjectSnapshot snapshot,
        Stream destination,
        CancellationToken token = default)
    {
        // Serializes through CadDesignSourceStorage with the same boolean argument that
        // ReadSourceAsync passes to Read.
        var bytes = Services.CadDesignSourceStorage.Write(snapshot, false);
        if (bytes.Length > 16 * 1024 * 1024) throw new InvalidDataException("RESOURCE_LIMIT");
        await destination.WriteAsync(bytes, token).ConfigureAwait(false);
    }

    public static async Task<Core.Models.CadProjectSnapshot> ReadSourceAsync(
        Stream source,
        CancellationToken token = default)
    {
        // Reads in 64 KiB chunks and checks the running total before each write, so an oversized
        // stream fails before it is fully buffered.
        using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        int read;
        while ((read = await source.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
        {
            // Example: after 256 full chunks the buffer holds exactly 16,777,216 bytes and is
            // accepted; any further non-empty read throws RESOURCE_LIMIT.
            if (buffer.Length + read > 16 * 1024 * 1024) throw new InvalidDataException("RESOURCE_LIMIT");
            await buffer.WriteAsync(chunk.AsMemory(0, read), token).ConfigureAwait(false);
        }
        return Services.CadDesignSourceStorage.Read(buffer.ToArray(), false);
    }

    /// <summary>稳定表示计划所依赖的完整天然 AI 设计文档，而不是只看 Body。</summary>
    public static string ContentHash(CadDocument document)
    {
        // Objects, groups and items are sorted by Id, so collection order does not change the
        // hash. The base document is hashed recursively and embedded as its hex string. Revision,
        // caches and selection are left out, so those can differ while the hash stays the same.
        var completeExport = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["projectId"] = document.ProjectId,
            ["objects"] = document.Objects.OrderBy(x => x.Id).ToArray(),
            ["groups"] = document.Groups.OrderBy(x => x.Id).ToArray(),
            ["program"] = document.Procedural?.Program,
            ["directEdits"] = document.Procedural?.DirectEdits,
            ["outputs"] = document.Procedural?.OutputBindings,
            ["base"] = document.Procedural is { } procedural ? ContentHash(procedural.BaseDocument) : null,
            ["designData"] = document.DesignData
        };
        // Optional sections add a key only when present, so an absent section leaves no null entry
        // in the JSON.
        if (document.CadQuery is not null) completeExport["cadquery"] = document.CadQuery;
        if (document.OperationsSource is not null) completeExport["operationsSource"] = document.OperationsSource;
        // Items count only when non-empty; an empty item list hashes like a null one, and
        // activeItem is then omitted too.
        if (document.Items is { Count: > 0 })
        {
            completeExport["items"] = document.Items.OrderBy(x => x.Id).ToArray();
            completeExport["activeItem"] = document.ActiveItemId;
        }
        if (document.Assembly is not null) completeExport["assembly"] = document.Assembly;
        // The JSON is streamed straight into SHA-256 through a CryptoStream over Stream.Null, so
        // no serialized string is kept. FlushFinalBlock finalizes the hash before Hash is read,
        // giving 64 lowercase hex characters.
        using var hasher = SHA256.Create();
        using var stream = new CryptoStream(Stream.Null, hasher, CryptoStreamMode.Write);
        JsonSerializer.Serialize(stream, completeExport);
        stream.FlushFinalBlock();
        return Convert.ToHexStringLower(hasher.Hash!);
    }

    public static void RequireBaseline(CadDocument document, CadEnhancedBaseline baseline)
    {
        // Revision is compared separately because ContentHash does not include it. Any one
        // mismatch throws CONTEXT_STALE.
        if (document.ProjectId != baseline.DocumentId || document.Revision != baseline.Revision || ContentHash(document) != baseline.ContentHash)
            throw new InvalidDataException("CONTEXT_STALE");
    }

    /// <summary>
    /// Validates a draft against the source and returns the procedural state to evaluate.
    /// "modify_parameters" changes values of an existing program. "create" and "append_features"
    /// decode a new program and merge it into the old one when one exists. Both paths then share
    /// capability checks, dependency inference, size limits, symbol binding and item scoping. The
    /// returned state always has empty caches and an empty result fingerprint.
    /// </summary>
    public static CadProceduralState PrepareSource(CadDocument source, CadEnhancedPlanningDraft draft, Guid programNamespace, IReadOnlySet<Guid> mutableObjects, IReadOnlySet<string> allowedOperations)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(draft);
        CadProceduralProgram program;
        IReadOnlyList<CadFeatureNode> authored = [];
        var old = source.Procedural;
        // This baseline supplies known symbols below; it is replaced by the item-scoped base
        // further down.
        var baseline = old?.BaseDocument ?? source;
        if (old is not null)
        {
            RequireProgramStructure(old.Program);
            // The evaluator's InvalidOperationException is rewrapped so that every rejection from
            // this method is an InvalidDataException.
            try { CadProceduralEvaluator.EnsureEditable(old, source); }
            catch (InvalidOperationException exception) { throw new InvalidDataException("SOURCE_NOT_REBUILDABLE", exception); }
        }
        if (draft.Kind == "modify_parameters")
        {
            // Parameter edits need an existing program, at least one change and no new program.
            if (draft.Program is not null || draft.ParameterChanges is not { Count: > 0 } || old is null) throw new InvalidDataException("CONTRACT_INVALID");
            if (draft.ParameterChanges.Any(change => !double.IsFinite(change.Value) || old.Program.Parameters.All(p => p.Id != change.Key)))
                throw new InvalidDataException("PARAMETER_INVALID");
            foreach (var change in draft.ParameterChanges)
            {
                // With no DesignData the comparison is null and `== true` treats it as no
                // violation. Example: interface 10..50 and value 60 throws.
                if (source.DesignData?.DesignSemantics.ParameterInterfaces.Any(binding => binding.ParameterId == change.Key
                        && (change.Value < binding.Minimum || change.Value > binding.Maximum)) == true)
                    throw new InvalidDataException("PARAMETER_INTERFACE_VIOLATION");
                // A constraint with Active null still counts as active. Example: locked value 20
                // rejects 25 and accepts 20.
                if (source.DesignData?.DesignSemantics.Constraints.Any(constraint => constraint.ParameterId == change.Key
                        && constraint.Active != false && constraint.Value != change.Value) == true)
                    throw new InvalidDataException("PARAMETER_LOCKED");
            }
            RequireParameterAuthorization(source, draft.ParameterChanges.Keys, mutableObjects);
            // Draft values follow old ones and Last wins, so old {w:10, h:5} with change {w:12}
            // gives {w:12, h:5}.
            program = old.Program with
            {
                Values = old.Program.Values.Concat(draft.ParameterChanges)
                    .GroupBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal)
            };
        }
        else
        {
            // The kind strings are matched exactly and case-sensitively; a program must be present
            // and parameter changes absent.
            if (draft.Kind is not ("create" or "append_features")
                || draft.Program is not { } incomingElement || draft.ParameterChanges is not null)
                throw new InvalidDataException("CAPABILITY_UNSUPPORTED");
            // The JsonElement is re-read through the protocol reader, and its Id is overwritten
            // with programNamespace whatever the draft declared.
            var incoming = CadEnhancedProtocol.Read<CadProceduralProgram>(JsonSerializer.SerializeToUtf8Bytes(incomingElement)) with { Id = programNamespace };
            RequireProgramStructure(incoming);
            // Lowering runs only when SetRole is allowed, because the inserted SetRole blocks must
            // themselves pass the capability check further down.
            if (allowedOperations.Contains("SetRole"))
                incoming = incoming with
                {
                    Nodes = incoming.Nodes.Select(node => node with
                    {
                        Blocks = LowerBooleanRoles(node.Blocks)
                    }).ToArray()
                };
            // Authored programs may not declare inputs or bind nodes to source object ids.
            if (incoming.Inputs.Count > 0 || incoming.Nodes.Any(node => node.SourceObjectIds is not null)) throw new InvalidDataException("CAPABILITY_UNSUPPORTED");
            // Each supplied value must name a parameter declared in the same incoming program.
            if (incoming.Values.Keys.Any(key => incoming.Parameters.All(parameter => parameter.Id != key))) throw new InvalidDataException("AUTHORIZATION_VIOLATION");
            authored = incoming.Nodes;
            if (authored.Any(node => node.Template is not null || node.MultiTemplate is not null || node.PartSetTemplate is not null)) throw new InvalidDataException("CAPABILITY_UNSUPPORTED");
            if (old is null)
                program = incoming;
            else
            {
                // When a program already exists, only appending is accepted; "create" would
                // replace it.
                if (draft.Kind != "append_features") throw new InvalidDataException("SOURCE_REPLACEMENT_FORBIDDEN");
                if (incoming.Nodes.Any(node => old.Program.Nodes.Any(existing => existing.Id == node.Id))
                    || incoming.Parameters.Any(p => old.Program.Parameters.Any(existing => existing.Id == p.Id)))
                    throw new InvalidDataException("SOURCE_ID_CONFLICT");
                // Old nodes and parameters come first, followed by the new ones whose ids were
                // just shown not to collide.
                program = old.Program with
                {
                    Nodes = [.. old.Program.Nodes, .. incoming.Nodes],
                    Parameters = [.. old.Program.Parameters, .. incoming.Parameters],
                    Values = old.Program.Values.Concat(incoming.Values).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
                    Inputs = [.. old.Program.Inputs, .. incoming.Inputs]
                };
            }
        }
        // Only nodes authored by this draft are checked here; existing nodes and parameter edits
        // skip it.
        foreach (var node in authored) RequireDeclaredCapabilities(node.Blocks, allowedOperations);
        program = InferAuthoredDependencies(program, authored, old);
        // Dependencies are inferred before ordering, so the order reflects them. More than 128
        // ordered nodes or declared parameters throws.
        var order = CadProceduralGraph.Order(program);
        if (order.Count > 128 || program.Parameters.Count > 128) throw new InvalidDataException("RESOURCE_LIMIT");
        var values = CadProceduralGraph.ResolveParameters(program);
        var symbolBudget = 0;
        // 结果绑定符号是当前设计自身已经声明的完整操作 ID 与历史目标绑定。
        // 天然详图名称不应被执行器擅自取名；引用不存在时仍然显式失败。
        var knownSymbols = source.Objects.Concat(baseline.Objects).Select(item => CadNativeDraft.ReferenceFor(item.Id))
            .Concat(old?.OutputBindings.Keys ?? [])
            .ToHashSet(StringComparer.Ordinal);
        // knownSymbols grows with each ResultRef as operations compile in order, so an authored
        // operation may target only a result produced earlier in that order, an object reference
        // or an existing output binding.
        var authoredIds = authored.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var node in order)
            foreach (var operation in CadProceduralGraph.Compile(node, program, values).Operations)
        {
            // The budget counts every compiled operation across all nodes, authored or not; the
            // 513th throws.
            if (++symbolBudget > 512) throw new InvalidDataException("RESOURCE_LIMIT");
            CadOperationValidator.Validate(operation);
            // References are checked only for authored nodes; operations of existing nodes are not
            // rechecked.
            foreach (var reference in operation.TargetRefs)
                if (authoredIds.Contains(node.Id) && !knownSymbols.Contains(reference))
                    throw CadCompilationDiagnostics.UnboundSymbol(
                        "操作引用未由已展开程序声明；循环内部引用不能作为循环外集合使用。",
                        reference,
                        "program.nodes[].blocks[].template.targetRefs");
            if (operation.ResultRef is { } resultReference) knownSymbols.Add(resultReference);
        }
        baseline = PrepareItemBase(source, program);
        // Every source object listed as mutable must really be modifiable; listing a locked object
        // throws even if no operation touches it.
        if (source.Objects.Any(item => mutableObjects.Contains(item.Id) && !CanModify(source, item, mutableObjects))) throw new InvalidDataException("AUTHORIZATION_VIOLATION");
        // Previous output bindings, direct edits, presentation and environment fingerprint carry
        // over. Without a prior state the fingerprint is "cad-managed-v1".
        return new CadProceduralState(program, baseline, [], old?.OutputBindings ?? new Dictionary<string, Guid>(), "")
            { DirectEdits = old?.DirectEdits, Presentation = old?.Presentation, EnvironmentFingerprint = old?.EnvironmentFingerprint ?? "cad-managed-v1" };
    }

    /// <summary>
    /// Walks repeat and if bodies recursively. Delete, Duplicate and Boundary are rejected as
    /// authorization violations before the allow-list is consulted, so allowing them has no effect.
    /// Other operation kinds must appear in the allowed set by enum name. Non-operation blocks
    /// carry no kind and pass.
    /// </summary>
    private static void RequireDeclaredCapabilities(IReadOnlyList<CadCodeBlock> blocks, IReadOnlySet<string> allowed)
    {
        foreach (var block in blocks)
        {
            if (block is CadCodeOperationBlock operation)
            {
                if (operation.Template.Kind is CadOperationKind.Delete or CadOperationKind.Duplicate or CadOperationKind.Boundary)
                    throw new InvalidDataException("AUTHORIZATION_VIOLATION");
                if (!allowed.Contains(operation.Template.Kind.ToString())) throw new InvalidDataException("CAPABILITY_UNSUPPORTED");
            }
            else if (block is CadCodeRepeatBlock repeat) RequireDeclaredCapabilities(repeat.Body, allowed);
            else if (block is CadCodeIfBlock branch) { RequireDeclaredCapabilities(branch.Then, allowed); RequireDeclaredCapabilities(branch.Else, allowed); }
        }
    }

    /// <summary>防止跨 JSON/L0/L1 的非公开构造器生成合法但不完整的程序图。</summary>
    private static void RequireProgramStructure(CadProceduralProgram program)
    {
        // Every collection and every element must be non-null before the block walk dereferences
        // them.
        if (program is null || program.Parameters is null || program.Values is null || program.Nodes is null || program.Inputs is null
            || program.Parameters.Any(parameter => parameter is null)
            || program.Inputs.Any(input => input is null)
            || program.Nodes.Any(node => node is null || node.Dependencies is null || node.Dependencies.Any(dependency => dependency is null)))
            throw new InvalidDataException("CONTRACT_INVALID");
        // The counter is shared through the closure across all nodes, so the 50,000 block limit
        // applies to the whole program. Node top-level lists are depth 0, so a list nested at
        // depth 64 throws.
        var visited = 0;
        void Check(IReadOnlyList<CadCodeBlock>? blocks, int depth)
        {
            if (blocks is null) throw new InvalidDataException("CONTRACT_INVALID");
            if (depth >= 64) throw new InvalidDataException("RESOURCE_LIMIT");
            foreach (var block in blocks)
            {
                if (++visited > 50000) throw new InvalidDataException("RESOURCE_LIMIT");
                switch (block)
                {
                    // The first four cases accept each block type only when its guard holds. The
                    // null-or-type case catches the same types when a guard failed. Block types
                    // outside these four match no case and are accepted as they are.
                    case CadCodeOperationBlock operation when operation.Template is not null
                        && operation.Template.TargetRefs is not null
                        && !operation.Template.TargetRefs.Any(reference => reference is null): break;
                    case CadCodeSetVariableBlock variable when variable.Value is not null: break;
                    case CadCodeRepeatBlock repeat when repeat.Count is not null: Check(repeat.Body, depth + 1); break;
                    case CadCodeIfBlock branch when branch.Condition is not null:
                        Check(branch.Then, depth + 1);
                        Check(branch.Else, depth + 1);
                        break;
                    case null or CadCodeOperationBlock or CadCodeSetVariableBlock or CadCodeRepeatBlock or CadCodeIfBlock:
                        throw new InvalidDataException("CONTRACT_INVALID");
                }
            }
        }
        // The null-forgiving operator is sound here because the check above already threw on a
        // null program.
        foreach (var node in program!.Nodes) Check(node.Blocks, 0);
    }

    /// <summary>
    /// Validates through PrepareSource and then packs the draft into a payload that
    /// ExecuteCommonAsync can replay. When the draft carries a program, its nodes are replaced by
    /// their normalized forms, which carry lowered roles and inferred dependencies. Only node ids
    /// the draft itself authored are kept, so merged old nodes are not copied in. Payloads over 2
    /// MiB are rejected.
    /// </summary>
    public static byte[] CompileMobile(CadDocument source, CadEnhancedPlanningDraft draft, Guid programNamespace, IReadOnlySet<Guid> mutableObjects, IReadOnlySet<string> allowedOperations, string geometryProfile)
    {
        var normalized = PrepareSource(source, draft, programNamespace, mutableObjects, allowedOperations);
        if (draft.Program is not null)
        {
            var container = CadEnhancedProtocol.Read<CadProceduralProgram>(JsonSerializer.SerializeToUtf8Bytes(draft.Program.Value));
            var authored = container.Nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
            draft = draft with
            {
                Program = JsonSerializer.SerializeToElement(container with
                {
                    Nodes = normalized.Program.Nodes.Where(node => authored.Contains(node.Id)).ToArray()
                }, CadEnhancedProtocol.Json)
            };
        }
        // Mutable ids and operators are sorted, so the payload bytes do not depend on set
        // enumeration order; the receiving side compares them with SetEquals.
        var executable = new CadEnhancedExecutableProgram("cad-enhanced-mobile-program", 1, new CadEnhancedBaseline(
            source.ProjectId, source.Revision, ContentHash(source)), programNamespace, draft,
            [.. mutableObjects.Order()], [.. allowedOperations.Order(StringComparer.Ordinal)], geometryProfile);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(executable, CadEnhancedProtocol.Json);
        if (bytes.Length > 2 * 1024 * 1024) throw new InvalidDataException("RESOURCE_LIMIT");
        return bytes;
    }

    /// <summary>
    /// Same as ExecuteCommonAsync with no advanced executor.
    /// </summary>
    public static Task<CadProceduralEvaluation> ExecuteMobileAsync(ReadOnlySpan<byte> bytes, CadDocument source, Guid programNamespace, IReadOnlySet<Guid> mutableObjects, IReadOnlySet<string> allowedOperations, string geometryProfile, CadOperationBooleanExecutor? booleanExecutor = null, CadOperationProfileExecutor? profileExecutor = null, CancellationToken cancellationToken = default)
        => ExecuteCommonAsync(bytes, source, programNamespace, mutableObjects, allowedOperations, geometryProfile, booleanExecutor, profileExecutor, null, cancellationToken);

    /// <summary>
    /// Decodes a CompileMobile payload and checks it against the current source before running it.
    /// RequireBaseline runs first, so a payload compiled against other content or another revision
    /// is rejected as CONTEXT_STALE. Every binding must then equal this call's arguments.
    /// BuildCommonAsync then repeats the full PrepareSource validation on the current source.
    /// </summary>
    public static Task<CadProceduralEvaluation> ExecuteCommonAsync(ReadOnlySpan<byte> bytes, CadDocument source, Guid programNamespace, IReadOnlySet<Guid> mutableObjects, IReadOnlySet<string> allowedOperations, string geometryProfile, CadOperationBooleanExecutor? booleanExecutor = null, CadOperationProfileExecutor? profileExecutor = null, CadOperationAdvancedExecutor? advancedExecutor = null, CancellationToken cancellationToken = default)
    {
        var program = CadEnhancedProtocol.Read<CadEnhancedExecutableProgram>(bytes.ToArray());
        RequireBaseline(source, program.Baseline);
        if (program.Format != "cad-enhanced-mobile-program" || program.Version != 1 || program.ProgramNamespace != programNamespace
            || program.GeometryProfile != geometryProfile || !mutableObjects.SetEquals(program.MutableObjectIds) || !allowedOperations.SetEquals(program.Operators))
            throw new InvalidDataException("PAYLOAD_BINDING_MISMATCH");
        // The geometry profile is passed on as the environment fingerprint argument.
        return BuildCommonAsync(source, program.Draft, programNamespace, mutableObjects, allowedOperations, booleanExecutor, profileExecutor, geometryProfile, advancedExecutor, cancellationToken);
    }

    /// <summary>
    /// Same as BuildCommonAsync with no advanced executor.
    /// </summary>
    public static Task<CadProceduralEvaluation> BuildAsync(CadDocument source, CadEnhancedPlanningDraft draft, Guid programNamespace, IReadOnlySet<Guid> mutableObjects, IReadOnlySet<string> allowedOperations, CadOperationBooleanExecutor? booleanExecutor = null, CadOperationProfileExecutor? profileExecutor = null, string environmentFingerprint = "cad-managed-v1", CancellationToken cancellationToken = default)
        => BuildCommonAsync(source, draft, programNamespace, mutableObjects, allowedOperations, booleanExecutor, profileExecutor, environmentFingerprint, null, cancellationToken);

    /// <summary>
    /// Runs a validated draft and checks the result. Parameter edits go through
    /// UpdateParametersAsync on the source with its base replaced by the item-scoped one. Other
    /// drafts evaluate the normalized program from the normalized base, with a per-operation guard.
    /// Both paths restore the source envelope and then run the protected-object and removed-history
    /// checks.
    /// </summary>
    public static async Task<CadProceduralEvaluation> BuildCommonAsync(CadDocument source, CadEnhancedPlanningDraft draft, Guid programNamespace, IReadOnlySet<Guid> mutableObjects, IReadOnlySet<string> allowedOperations, CadOperationBooleanExecutor? booleanExecutor = null, CadOperationProfileExecutor? profileExecutor = null, string environmentFingerprint = "cad-managed-v1", CadOperationAdvancedExecutor? advancedExecutor = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(draft);
        var normalized = PrepareSource(source, draft, programNamespace, mutableObjects, allowedOperations);
        if (draft.Kind == "modify_parameters")
        {
            // The source's Procedural is dereferenced without a check; PrepareSource has already
            // rejected parameter edits when no program exists.
            var evaluation = await CadProceduralEvaluator.UpdateParametersAsync(
                source with { Procedural = source.Procedural! with { BaseDocument = normalized.BaseDocument } },
                draft.ParameterChanges!, booleanExecutor, profileExecutor, environmentFingerprint, advancedExecutor, cancellationToken).ConfigureAwait(false);
            evaluation = evaluation with { Document = PreserveSourceEnvelope(source, evaluation.Document) };
            RequireProtectedObjects(source, evaluation.Document, mutableObjects);
            RequireRemovedHistoryPreserved(source, evaluation.Document);
            // 公开层已经拒绝逐字空计划；此处补充集合级合法性复查。
            if (ContentHash(source) == ContentHash(evaluation.Document)) throw new InvalidDataException("NO_PROGRESS");
            return evaluation;
        }
        var result = await CadProceduralEvaluator.EvaluateAsync(normalized.BaseDocument,
            normalized.Program, source.Procedural is { } current ? current with { BaseDocument = normalized.BaseDocument } : null,
            booleanExecutor, profileExecutor, environmentFingerprint, advancedExecutor, null,
            (document, nodeId, operation, ids) =>
            {
                if (source.Procedural?.Program.Nodes.Any(node => node.Id == nodeId) == true) return;
                foreach (var id in ids)
                {
                    var item = source.Objects.FirstOrDefault(candidate => candidate.Id == id);
                    if (item is not null && !CanModify(source, item, mutableObjects)) throw new InvalidDataException("AUTHORIZATION_VIOLATION");
                }
            },
            null, null, cancellationToken).ConfigureAwait(false);
        // Revision, design data, items, active item and assembly come back from the source, so the
        // checks that follow compare against the source's own envelope.
        result = result with { Document = PreserveSourceEnvelope(source, result.Document) };
        RequireProtectedObjects(source, result.Document, mutableObjects);
        RequireRemovedHistoryPreserved(source, result.Document);
        return result;
    }

    /// <summary>
    /// Each object that CanModify rejects must appear in the result with an identical serialized
    /// hash; a missing object fails the same way.
    /// </summary>
    public static void RequireProtectedObjects(CadDocument before, CadDocument after, IReadOnlySet<Guid> mutableObjects)
    {
        foreach (var original in before.Objects.Where(item => !CanModify(before, item, mutableObjects)))
        {
            var candidate = after.Objects.SingleOrDefault(item => item.Id == original.Id);
            if (candidate is null || ObjectHash(original) != ObjectHash(candidate)) throw new InvalidDataException("PROTECTED_OBJECT_CHANGED");
        }
        // A group with any protected or missing member must survive in the result, serialized
        // exactly as before.
        foreach (var group in before.Groups)
            if (group.MemberObjectIds.Any(id =>
            {
                var item = before.Objects.FirstOrDefault(candidate => candidate.Id == id);
                return item is null || !CanModify(before, item, mutableObjects);
            })
                && !after.Groups.Any(actual => JsonSerializer.Serialize(actual) == JsonSerializer.Serialize(group)))
                throw new InvalidDataException("PROTECTED_GROUP_CHANGED");
        if (JsonSerializer.Serialize(before.Items) != JsonSerializer.Serialize(after.Items)
            || before.ActiveItemId != after.ActiveItemId
            || JsonSerializer.Serialize(before.Assembly) != JsonSerializer.Serialize(after.Assembly)) throw new InvalidDataException("PROTECTED_ITEM_CHANGED");
        // 操作必须只移动持有对象本身。若对象所属设计件改变，聚合导出投影会
        // 重新拥有几何，而不会产生任何缓存对象差异，因此这里单独做权属复核。
        var owners = before.Objects.ToDictionary(item => item.Id, item => item.ItemId);
        // New objects must belong to the active item and existing ones must keep their item.
        // Example: with no items, ActiveItemId is null, so a new object with a null ItemId passes.
        if (after.Objects.Any(item => item.ItemId != (owners.TryGetValue(item.Id, out var owner) ? owner : before.ActiveItemId)))
            throw new InvalidDataException("PROTECTED_ITEM_CHANGED");
    }

    /// <summary>
    /// All conditions must hold: the object is unlocked, listed as mutable and in no locked group.
    /// When items exist, it must also sit in the active item and that item must be unlocked.
    /// </summary>
    private static bool CanModify(CadDocument source, CadObject item, IReadOnlySet<Guid> mutableObjects)
        => !item.IsLocked && mutableObjects.Contains(item.Id)
            && !source.Groups.Any(group => group.IsLocked && group.MemberObjectIds.Contains(item.Id))
            && (source.Items is null || (item.ItemId == source.ActiveItemId && source.Items.Any(owner => owner.Id == item.ItemId && !owner.IsLocked)));

    private static void RequireParameterAuthorization(CadDocument source, IEnumerable<string> parameters, IReadOnlySet<Guid> mutableObjects)
    {
        var state = source.Procedural!;
        // Starts from nodes whose referenced parameters overlap the changed keys and expands them
        // to every affected node through the graph.
        var affected = CadProceduralGraph.Affected(state.Program, state.Program.Nodes.Where(node => CadProceduralGraph.ReferencedParameters(node).Overlaps(parameters)).Select(node => node.Id));
        var owners = CadProceduralItemOwnership.AffectedObjects(state);
        // Each affected node needs an ownership entry; its objects must all be modifiable.
        if (affected.Any(id => !owners.ContainsKey(id))) throw new InvalidDataException("EXPLICIT_ITEM_BINDING_REQUIRED");
        var ids = affected.SelectMany(id => owners[id]).ToHashSet();
        if (source.Objects.Any(item => ids.Contains(item.Id) && !CanModify(source, item, mutableObjects)))
            throw new InvalidDataException("AUTHORIZATION_VIOLATION");
    }

    private static void RequireRemovedHistoryPreserved(CadDocument source, CadDocument result)
    {
        var state = source.Procedural;
        if (state is null) return;
        // Ids removed by any cache and still absent from the source count as history; a result
        // that contains one of them again throws.
        var removed = state.Caches.SelectMany(cache => cache.RemovedObjectIds).Except(source.Objects.Select(item => item.Id)).ToHashSet();
        if (result.Objects.Any(item => removed.Contains(item.Id))) throw new InvalidDataException("HISTORICAL_OBJECT_RESURRECTED");
    }

    /// <summary>
    /// Chooses the base document for evaluation. Without items it is the procedural base, or the
    /// source itself. With items, an active item must exist, be unique and be unlocked. Multi-part
    /// templates and source bindings are refused, and every enabled existing node must previously
    /// belong to the active item. The base then receives the source's items and active id.
    /// </summary>
    internal static CadDocument PrepareItemBase(CadDocument source, CadProceduralProgram program)
    {
        var state = source.Procedural;
        var baseline = state?.BaseDocument ?? source;
        if (source.Items is null) return baseline;
        var target = source.ActiveItemId ?? throw new InvalidDataException("EXPLICIT_ITEM_BINDING_REQUIRED");
        var item = source.Items.SingleOrDefault(item => item.Id == target)
            ?? throw new InvalidDataException("EXPLICIT_ITEM_BINDING_REQUIRED");
        if (item.IsLocked) throw new InvalidDataException("AUTHORIZATION_VIOLATION");
        if (program.Nodes.Any(node => node.MultiTemplate is not null || node.PartSetTemplate is not null || node.SourceObjectIds is not null))
            throw new InvalidDataException("EXPLICIT_ITEM_BINDING_REQUIRED");
        if (state is not null)
        {
            var owners = CadProceduralItemOwnership.PreviousOwners(state, state.Program.Id);
            if (state.Program.Nodes.Any(node => node.Enabled && (!owners.TryGetValue(node.Id, out var owner) || owner != target)))
                throw new InvalidDataException("EXPLICIT_ITEM_BINDING_REQUIRED");
            // Each base object must name an item that still exists in the source.
            if (baseline.Objects.Any(item => item.ItemId is null || source.Items.All(owner => owner.Id != item.ItemId)))
                throw new InvalidDataException("EXPLICIT_ITEM_BINDING_REQUIRED");
        }
        return baseline with { Items = source.Items, ActiveItemId = target };
    }

    /// <summary>
    /// Two objects are equal for the protection check only if their full serialized forms hash the
    /// same.
    /// </summary>
    private static string ObjectHash(CadObject item) => CadEnhancedProtocol.Hash(JsonSerializer.SerializeToUtf8Bytes(item));

    /// <summary>将设计语言中的减法集合角色提升为操作执行器可验证的 SetRole 事实。</summary>
    private static CadCodeBlock[] LowerBooleanRoles(IReadOnlyList<CadCodeBlock> blocks)
    {
        // Before each Boolean it inserts a SetRole Solid on the same targets. It skips this when
        // the previously emitted block is already such a SetRole with identical targets, so
        // lowering a program twice does not stack duplicates.
        var lowered = new List<CadCodeBlock>();
        foreach (var block in blocks)
        {
            if (block is CadCodeOperationBlock { Template.Kind: CadOperationKind.Boolean } boolean
                && !(lowered.LastOrDefault() is CadCodeOperationBlock
                {
                    // The inserted id is the first 16 characters of the hash of the Boolean's
                    // template id, so the same Boolean always yields the same SetRole id.
                    Template.Kind: CadOperationKind.SetRole,
                    Template.Role: CadObjectRole.Solid
                } previous && previous.Template.TargetRefs.SequenceEqual(boolean.Template.TargetRefs)))
                lowered.Add(new CadCodeOperationBlock(new CadOperation
                {
                    Id = "role_" + CadEnhancedProtocol.Hash(Encoding.UTF8.GetBytes(boolean.Template.Id)).Substring(0, 16),
                    Kind = CadOperationKind.SetRole,
                    TargetRefs = boolean.Template.TargetRefs,
                    Role = CadObjectRole.Solid
                }) { TemplateId = null });
            // Repeat and if bodies are lowered recursively; other blocks are copied unchanged.
            lowered.Add(block switch
            {
                CadCodeRepeatBlock repeat => repeat with { Body = LowerBooleanRoles(repeat.Body) },
                CadCodeIfBlock branch => branch with { Then = LowerBooleanRoles(branch.Then), Else = LowerBooleanRoles(branch.Else) },
                _ => block
            });
        }
        return [.. lowered];
    }

    /// <summary>
    /// 对写入节点从其真实目标和最近 Boolean 输出缓存推导编译器所需的有向无环依赖。
    /// 这是编译中介，不是天然程序图本身。
    /// </summary>
    private static CadProceduralProgram InferAuthoredDependencies(CadProceduralProgram program, IReadOnlyList<CadFeatureNode> authored, CadProceduralState? previous)
    {
        // With nothing authored the program is returned as is.
        if (authored.Count == 0) return program;
        var values = CadProceduralGraph.ResolveParameters(program);
        // origins maps each reference to the node that last produced it. Between previous caches,
        // the first one seen claims a reference, and a later one takes it only if its changed
        // objects include the referenced object.
        var origins = new Dictionary<string, string>(StringComparer.Ordinal);
        if (previous is not null)
            foreach (var cache in previous.Caches)
                foreach (var pair in cache.References)
                    if (!origins.ContainsKey(pair.Key) || cache.ChangedObjects.Any(item => item.Id == pair.Value)) origins[pair.Key] = cache.NodeId;
        var operations = authored.ToDictionary(node => node.Id, node => CadProceduralGraph.Compile(node, program, values).Operations);
        var resultOwners = new Dictionary<string, string>(StringComparer.Ordinal);
        // A ResultRef may belong to just one authored node. The same node may reuse it only in a
        // Boolean whose first target is that ref, for example several Booleans accumulating into
        // "r". A second node producing "r" throws AMBIGUOUS_RESULT_REFERENCE.
        foreach (var node in authored)
            foreach (var operation in operations[node.Id])
                if (operation.ResultRef is { } resultRef && !resultOwners.TryAdd(resultRef, node.Id))
                    if (!(resultOwners[resultRef] == node.Id && operation.Kind == CadOperationKind.Boolean
                        && operation.TargetRefs.Count > 0 && operation.TargetRefs[0] == resultRef))
                    throw new InvalidDataException("AMBIGUOUS_RESULT_REFERENCE");
        var updated = new Dictionary<string, CadFeatureNode>(StringComparer.Ordinal);
        foreach (var node in authored)
        {
            var dependencies = node.Dependencies.ToHashSet(StringComparer.Ordinal);
            foreach (var operation in operations[node.Id])
            {
                foreach (var target in operation.TargetRefs)
                {
                    // A cached or earlier producer takes precedence over the result-owner table,
                    // and a node never depends on itself.
                    var owner = origins.GetValueOrDefault(target) ?? resultOwners.GetValueOrDefault(target);
                    if (owner is not null && owner != node.Id) dependencies.Add(owner);
                    // 后续 Group/Move/Duplicate 引用必须解析到被刷新的输出，而不是旧基础物体。
                    origins[target] = node.Id;
                }
                // A node's own result becomes the origin for later nodes that target it.
                if (operation.ResultRef is { } ownerResult) origins[ownerResult] = node.Id;
            }
            // Dependencies are sorted ordinally so the rewritten program is deterministic.
            updated[node.Id] = node with { Dependencies = dependencies.OrderBy(id => id, StringComparer.Ordinal).ToArray() };
        }
        // The original node order is kept; only authored nodes are swapped for their updated
        // copies.
        return program with { Nodes = [.. program.Nodes.Select(node => updated.GetValueOrDefault(node.Id) ?? node)] };
    }

    /// <summary>
    /// Starts with the mutable objects still present and returns them at once when nothing new was
    /// created. Otherwise it traces each symbol through the new nodes back to baseline objects.
    /// Every new object must link through an output binding to a non-empty set of origins, all of
    /// them mutable.
    /// </summary>
    private static HashSet<Guid> ResolveModifiedOutputs(CadDocument final, CadDocument baseline, IReadOnlySet<Guid> mutable)
    {
        var originalIds = baseline.Objects.Select(item => item.Id).ToHashSet();
        var output = final.Objects.Where(item => mutable.Contains(item.Id)).Select(item => item.Id).ToHashSet();
        if (final.Objects.All(item => originalIds.Contains(item.Id))) return output;
        var state = final.Procedural ?? throw new InvalidDataException("MEASUREMENT_TARGET_UNPROVEN");
        var origins = new Dictionary<string, HashSet<Guid>>(StringComparer.Ordinal);
        // Each baseline object starts as its own origin, and prior output bindings that point at
        // baseline objects are seeded the same way.
        foreach (var item in baseline.Objects) origins[CadNativeDraft.ReferenceFor(item.Id)] = [item.Id];
        if (baseline.Procedural is not null)
            foreach (var pair in baseline.Procedural.OutputBindings.Where(pair => originalIds.Contains(pair.Value)))
                origins[pair.Key] = [pair.Value];
        var oldNodes = baseline.Procedural?.Program.Nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal) ?? [];
        var values = CadProceduralGraph.ResolveParameters(state.Program);
        // Only nodes absent from the baseline program are replayed.
        foreach (var node in CadProceduralGraph.Order(state.Program).Where(node => !oldNodes.Contains(node.Id)))
        {
            foreach (var operation in CadProceduralGraph.Compile(node, state.Program, values).Operations)
            {
                if (operation.Kind == CadOperationKind.Group)
                {
                    // Group merges its targets' origins and assigns the union back to each target.
                    var grouped = operation.TargetRefs.Where(origins.ContainsKey).SelectMany(target => origins[target]).ToHashSet();
                    foreach (var target in operation.TargetRefs) origins[target] = grouped;
                }
                if (operation.ResultRef is not { } result) continue;
                var sourceOrigin = new HashSet<Guid>();
                // Only Duplicate and Boolean results inherit their targets' origins; any other
                // result starts empty and cannot prove a new object. Example: Duplicate of mutable
                // A with result "d" gives origins[d] = {A}.
                if (operation.Kind is CadOperationKind.Duplicate or CadOperationKind.Boolean)
                    foreach (var target in operation.TargetRefs) if (origins.TryGetValue(target, out var source)) sourceOrigin.UnionWith(source);
                origins[result] = sourceOrigin;
            }
            // Each replayed node must have exactly one cache, whose references map symbols to
            // concrete object ids.
            var cache = state.Caches.SingleOrDefault(cache => cache.NodeId == node.Id) ?? throw new InvalidDataException("MEASUREMENT_TARGET_UNPROVEN");
            foreach (var pair in cache.References.ToArray())
                if (origins.TryGetValue(pair.Key, out var source)) origins[CadNativeDraft.ReferenceFor(pair.Value)] = source;
        }
        foreach (var item in final.Objects.Where(item => !originalIds.Contains(item.Id)))
        {
            var linked = state.OutputBindings.Where(pair => pair.Value == item.Id && origins.ContainsKey(pair.Key))
                .SelectMany(pair => origins[pair.Key]).ToHashSet();
            // An object linked to no origin, or to any non-mutable one, throws
            // MEASUREMENT_TARGET_UNPROVEN.
            if (linked.Count == 0 || !linked.IsSubsetOf(mutable)) throw new InvalidDataException("MEASUREMENT_TARGET_UNPROVEN");
            output.Add(item.Id);
        }
        return output;
    }

    /// <summary>
    /// Copies revision, design data, items, active item and assembly from the source onto the
    /// result, leaving objects, groups and procedural state as evaluated.
    /// </summary>
    private static CadDocument PreserveSourceEnvelope(CadDocument source, CadDocument result)
        => result with
        {
            Revision = source.Revision,
            DesignData = source.DesignData,
            Items = source.Items,
            ActiveItemId = source.ActiveItemId,
            Assembly = source.Assembly
        };
}

