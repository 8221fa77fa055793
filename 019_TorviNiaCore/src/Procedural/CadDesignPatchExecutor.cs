/*
 * Applies a patch of parameter and override changes to a procedural CAD snapshot, rebuilds the
 * document, and returns it with one receipt per change. ExecuteWithActorAsync first matches the
 * patch against the snapshot's baseline hash, the goal, assumption and capability hashes, and the
 * caller's authorization. It then walks the changes in order, updating a working copy of the
 * program and of the direct-edit list and collecting seed features. CheckExpected confirms each
 * change's recorded before-values, and CheckScope compares the derived affected features and
 * objects with those the patch declares. After evaluation, every object whose hash changed must
 * lie inside the expected scope before the commit guard and receipts run.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Services;

namespace TorviNia.Core.Procedural;

public static class CadDesignPatchExecutor
{
    /// <summary>
    /// Convenience entry point that runs the patch with the execution actor fixed to "human".
    /// </summary>
    public static Task<CadDesignPatchResult> ExecuteAsync(CadProjectSnapshot source, CadDesignPatch patch,
        CadEditAuthorization trustedAuthorization, CadCapabilityManifest capability, string goalSetHash, string assumptionSetHash,
        CadDesignExecutors? executors = null, CancellationToken cancellationToken = default) =>
        ExecuteWithActorAsync(source, patch, trustedAuthorization, capability, goalSetHash, assumptionSetHash, "human",
            executors, cancellationToken);

    public static async Task<CadDesignPatchResult> ExecuteWithActorAsync(CadProjectSnapshot source, CadDesignPatch patch,
        CadEditAuthorization trustedAuthorization, CadCapabilityManifest capability, string goalSetHash, string assumptionSetHash, string executionActor,
        CadDesignExecutors? executors = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Checks the patch's shape and the trusted authorization before anything is compared
        // against them.
        CadAssistedOutputValidator.Validate(patch);
        CadAssistedOutputValidator.Authorization(trustedAuthorization);
        cancellationToken.ThrowIfCancellationRequested();
        // Only "human" and "ai" are accepted; the actor later picks the origin stamped on override
        // writes.
        if (executionActor is not "human" and not "ai") throw new ArgumentException("Invalid execution actor.", nameof(executionActor));
        // The patch must have been built against this exact snapshot, so any edit made since it
        // was produced rejects it.
        if (patch.Baseline != CadDesignHashes.Snapshot(source)) throw new InvalidDataException("EFFECTIVE_VALUE_CONFLICT: baseline");
        if (patch.GoalSetHash != goalSetHash || patch.AssumptionSetHash != assumptionSetHash || patch.CapabilityDigest != CadCapabilityNegotiation.Digest(capability))
            throw new InvalidDataException("EVIDENCE_MISMATCH");
        // The authorization carried inside the patch must hash identically to the one the caller
        // supplies, so a patch cannot arrive with different rights attached.
        if (CadCanonicalJson.Hash("authorization", patch.Authorization) !=
            CadCanonicalJson.Hash("authorization", trustedAuthorization))
            throw new InvalidDataException("CONSTRAINT_VIOLATION: authorization escalation");
        var document = source.Document;
        var state = document.Procedural ?? throw new InvalidDataException("CAPABILITY_MISSING: program");
        CadProceduralEvaluator.EnsureEditable(state, document);
        var program = state.Program;
        // Working copy of the direct edits, changed in place by override writes; a null list
        // counts as empty.
        var edits = (state.DirectEdits ?? Array.Empty<CadDirectObjectEdit>()).ToList();
        var features = new HashSet<string>(StringComparer.Ordinal);
        // Each operation may write a given object property only once; a repeat throws.
        var writes = new HashSet<(string Operation, Guid ObjectId, string Property)>();
        // Records values already written per source parameter: two changes both setting "w" to 10
        // pass, while 10 and then 12 throw.
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        var overrideTargets = new HashSet<(Guid ObjectId, string Feature, string Property)>();
        foreach (var change in patch.Changes)
        {
            // Each change's op must be offered under "editing" at level 1 by the negotiated
            // capability.
            CadCapabilityNegotiation.Require(capability, "editing", change.Op, 1);
            if (!writes.Add((change.Op, change.ObjectId, change.PropertyPath))) throw new InvalidDataException("SCHEMA_INVALID: duplicate write");
            CheckExpected(document, change);
            if (change.Op == "set_source_parameter" && values.TryGetValue(change.SourceParameterId, out var v) && v != change.NewValue)
                throw new InvalidDataException("SCHEMA_INVALID: conflicting source writes");
            if (change.Op == "set_source_parameter") values[change.SourceParameterId] = change.NewValue!.Value;
            if (change.Op is "set_direct_override" or "clear_direct_override" && !overrideTargets.Add((change.ObjectId, change.AfterFeatureId, change.PropertyPath)))
                throw new InvalidDataException("SCHEMA_INVALID: conflicting override writes");
            if (change.Op == "set_source_parameter")
            {
                // Every node whose references include the parameter becomes a seed feature for the
                // rebuild.
                foreach (var n in program.Nodes.Where(n => CadProceduralGraph.ReferencedParameters(n).Contains(change.SourceParameterId))) features.Add(n.Id);
                // Builds a new Values dictionary instead of writing into the existing one, so the
                // snapshot's own program is left untouched.
                program = program with { Values = new Dictionary<string, double>(program.Values, StringComparer.Ordinal) { [change.SourceParameterId] = change.NewValue!.Value } };
            }
            else if (change.Op == "rebind_parameter")
            {
                // The replacement parameter must exist and have the same unit as the one it
                // replaces.
                var target = program.Parameters.SingleOrDefault(x => x.Id == change.NewSourceParameterId) ?? throw new InvalidDataException("REFERENCE_LOST: new parameter");
                var previous = program.Parameters.Single(x => x.Id == change.SourceParameterId);
                if (target.Unit != previous.Unit) throw new InvalidDataException("PARAMETER_INVALID: rebind unit");
                program = Rebind(program, state.OutputBindings, change);
                features.Add(change.FeatureId);
            }
            else
            {
                // Any other op is handled as an override write anchored after a feature node,
                // which must exist.
                var anchor = change.AfterFeatureId;
                if (anchor is null || !program.Nodes.Any(n => n.Id == anchor)) throw new InvalidDataException("REFERENCE_LOST: override anchor");
                features.Add(anchor);
                // Edits are keyed by object and anchor node; when none matches, a fresh edit is
                // created and appended.
                var index = edits.FindIndex(x => x.ObjectId == change.ObjectId && x.AfterNodeId == anchor);
                var existing = index < 0 ? new CadDirectObjectEdit(change.ObjectId, anchor) : edits[index];
                // Clearing passes a null value; the origin becomes "user" for the human actor and
                // "ai" otherwise.
                var updated = CadTransformProperty.WriteOverride(existing, document.GetRequiredObject(change.ObjectId),
                    change.PropertyPath, change.Op == "clear_direct_override" ? null : change.NewValue, executionActor == "human" ? "user" : "ai");
                if (index < 0) edits.Add(updated); else edits[index] = updated;
            }
        }
        CadProceduralGraph.ResolveParameters(program);
        // Expands the seed features to the full set affected in the program.
        var affected = CadProceduralGraph.Affected(program, features);
        // Expected scope is every object changed or removed by the cached output of an affected
        // node, plus each change's own object.
        var expectedScope = state.Caches.Where(x => affected.Contains(x.NodeId)).SelectMany(x => x.ChangedObjects.Select(o => o.Id).Concat(x.RemovedObjectIds))
            .Concat(patch.Changes.Select(x => x.ObjectId)).ToHashSet();
        // Runs before evaluation, so a patch whose declared scope differs or reaches into
        // protected or locked content fails before any rebuild.
        CheckScope(document, patch, trustedAuthorization, affected, expectedScope);
        CadDesignCapabilities.RequireRebuild(program, capability, affected);
        // Re-evaluates from the base document with the updated program and edits rather than
        // patching the current document.
        var evaluated = await CadProceduralEvaluator.EvaluateAsync(state.BaseDocument, program,
            state with { DirectEdits = edits.ToArray() }, executors?.Boolean, executors?.Profile, state.EnvironmentFingerprint, executors?.Advanced, cancellationToken: cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The rebuilt document keeps the original project id, revision and design data.
        var result = evaluated.Document with
        {
            ProjectId = document.ProjectId, Revision = document.Revision,
            DesignData = document.DesignData
        };
        // Compares object hashes over the union of ids; an object present on only one side hashes
        // against null, so additions and removals count as changes and must also fall inside the
        // expected scope.
        if (!document.Objects.Select(x => x.Id).Union(result.Objects.Select(x => x.Id))
                .Where(id => CadProceduralGraph.HashJson(document.Objects.SingleOrDefault(x => x.Id == id)) != CadProceduralGraph.HashJson(result.Objects.SingleOrDefault(x => x.Id == id))).ToHashSet()
                .IsSubsetOf(expectedScope))
            throw new InvalidDataException("CONSTRAINT_VIOLATION: unexpected output scope");
        // The commit guard's return value replaces the result used for receipts and hashing.
        result = CadDesignCommitGuard.Validate(document, result, CadCommitBaseline.Capture(document), trustedAuthorization.Actor);
        var receipts = patch.Changes.Select(change => Receipt(document, result, change)).ToArray();
        // Geometry hashes before and after; their inequality becomes the result's geometry-changed
        // flag.
        var state0 = CadDesignHashes.Geometry(source);
        var state1 = CadDesignHashes.Geometry(source with { Document = result });
        // Affected features are sorted ordinally so the result's order does not depend on set
        // iteration.
        return new CadDesignPatchResult(result, receipts, state0 != state1, state0, state1, affected.Order(StringComparer.Ordinal).ToArray(),
            new Dictionary<string, Guid>(result.Procedural.OutputBindings, StringComparer.Ordinal));
    }

    /// <summary>
    /// Verifies that a change still refers to what it claims and that every expected before-value
    /// matches the document; any mismatch throws.
    /// </summary>
    private static void CheckExpected(CadDocument document, CadParameterChange change)
    {
        if (!CadTransformProperty.Paths.Contains(change.PropertyPath, StringComparer.Ordinal)) throw new InvalidDataException("PARAMETER_INVALID: property");
        var state = document.Procedural!;
        var obj = document.Objects.SingleOrDefault(x => x.Id == change.ObjectId) ?? throw new InvalidDataException("REFERENCE_LOST: object");
        var parameter = state.Program.Parameters.SingleOrDefault(x => x.Id == change.SourceParameterId) ?? throw new InvalidDataException("REFERENCE_LOST: parameter");
        if (change.Op == "set_source_parameter" && change.NewValue is { } supplied)
        {
            // The new value must sit within the program parameter's range and within the range of
            // every public interface for that parameter in the design data.
            if (supplied < parameter.Minimum || supplied > parameter.Maximum || document.DesignData is { } archive &&
                archive.DesignSemantics.ParameterInterfaces.Any(x => x.ParameterId == parameter.Id && (supplied < x.Minimum || supplied > x.Maximum)))
                throw new InvalidDataException("PARAMETER_INVALID: public parameter range");
        }
        // A unit of "mm" must match enum value 1; any other unit string must match value 2.
        if ((int)parameter.Unit != (change.Unit == "mm" ? 1 : 2)) throw new InvalidDataException("PARAMETER_INVALID: source unit");
        // Exactly one code block in the named feature may target the object through its output
        // bindings and bind the property to a number variable named after the source parameter;
        // none or several throw different codes.
        var bindings = (state.Program.Nodes.SingleOrDefault(x => x.Id == change.FeatureId)
            ?? throw new InvalidDataException("REFERENCE_LOST: feature")).Blocks.OfType<CadCodeOperationBlock>()
            .Where(block => IsTarget(block, state.OutputBindings, change.ObjectId) && block.Bindings is { } blockBindings &&
                   CadTransformProperty.Binding(blockBindings, change.PropertyPath) is CadNumberVariable binding && binding.Name == change.SourceParameterId).ToArray();
        if (bindings.Length != 1) throw new InvalidDataException(bindings.Length == 0 ? "REFERENCE_LOST: parameter binding" : "REFERENCE_AMBIGUOUS");
        // The feature, object, property and anchor combination must be one the patch factory lists
        // as a target of this parameter.
        if (!CadDesignPatchFactory.Targets(document, change.SourceParameterId).Any(x =>
                x.FeatureId == change.FeatureId && x.ObjectId == change.ObjectId && x.PropertyPath == change.PropertyPath && x.AfterFeatureId == change.AfterFeatureId))
            throw new InvalidDataException("REFERENCE_LOST: override anchor");
        var edit = state.DirectEdits?.SingleOrDefault(x => x.ObjectId == change.ObjectId && x.AfterNodeId == change.AfterFeatureId);
        var originalOverride = CadTransformProperty.Override(edit, change.PropertyPath);
        // All recorded values must still hold: source value, effective property value, override
        // value and presence, and, when an override exists, its origin, with a missing origin
        // treated as "user".
        if (CadDesignParameterEditor.Read(document, change.SourceParameterId) != change.ExpectedSourceValue ||
            CadTransformProperty.Read(obj, change.PropertyPath) != change.ExpectedEffectiveBefore ||
            originalOverride != change.ExpectedOverride.Value ||
            (originalOverride.HasValue ? "present" : "absent") != change.ExpectedOverride.State ||
            originalOverride.HasValue && (edit?.Origin ?? "user") != change.ExpectedOverride.Origin)
            throw new InvalidDataException("EFFECTIVE_VALUE_CONFLICT");
        // Under "require_absent" the change is refused whenever an override is already present.
        if (change.OverridePolicy == "require_absent" && originalOverride.HasValue) throw new InvalidDataException("OVERRIDE_PROTECTED");
    }

    /// <summary>
    /// Computes the feature and object scope of a list of changes from the document's current
    /// program without executing them; objects come back distinct and sorted.
    /// </summary>
    public static (string[] Features, Guid[] Objects) AffectedScope(CadDocument document, IReadOnlyList<CadParameterChange> changes)
    {
        var state = document.Procedural ?? throw new InvalidDataException("CAPABILITY_MISSING: program");
        var features = new HashSet<string>(StringComparer.Ordinal);
        foreach (var change in changes)
            if (change.Op == "set_source_parameter")
                features.UnionWith(state.Program.Nodes.Where(n => CadProceduralGraph.ReferencedParameters(n).Contains(change.SourceParameterId)).Select(n => n.Id));
            else features.Add(change.Op == "rebind_parameter" ? change.FeatureId : change.AfterFeatureId ?? throw new InvalidDataException("REFERENCE_LOST: anchor"));
        var affected = CadProceduralGraph.Affected(state.Program, features);
        var objects = state.Caches.Where(x => affected.Contains(x.NodeId)).SelectMany(x => x.ChangedObjects.Select(o => o.Id).Concat(x.RemovedObjectIds))
            .Concat(changes.Select(x => x.ObjectId)).Distinct().Order().ToArray();
        return (affected.Order(StringComparer.Ordinal).ToArray(), objects);
    }

    /// <summary>
    /// Throws unless the derived features and objects equal the patch's declared sets exactly, each
    /// is editable and not protected, and no affected object is locked or belongs to a locked
    /// group.
    /// </summary>
    private static void CheckScope(CadDocument document, CadDesignPatch patch, CadEditAuthorization authorization, IReadOnlySet<string> features, HashSet<Guid> objects)
    {
        if (!features.SetEquals(patch.AffectedFeatureIds) || !objects.SetEquals(patch.AffectedObjectIds) ||
            features.Any(x => !authorization.EditableFeatureIds.Contains(x, StringComparer.Ordinal) || authorization.ProtectedFeatureIds.Contains(x, StringComparer.Ordinal)) ||
            objects.Any(x => !authorization.EditableObjectIds.Contains(x) || authorization.ProtectedObjectIds.Contains(x)) ||
            document.Objects.Any(x => objects.Contains(x.Id) && x.IsLocked) || document.Groups.Any(g => g.IsLocked && g.MemberObjectIds.Any(objects.Contains)))
            throw new InvalidDataException("CONSTRAINT_VIOLATION: affected scope");
    }

    /// <summary>
    /// Rewrites only the blocks in the named feature that CheckExpected would match, pointing the
    /// property's binding at the new parameter; every other block and node is kept as it was.
    /// </summary>
    private static CadProceduralProgram Rebind(CadProceduralProgram program, IReadOnlyDictionary<string, Guid> outputs, CadParameterChange change) => program with
    {
        Nodes = program.Nodes.Select(node => node.Id != change.FeatureId ? node : node with
        {
            Blocks = node.Blocks.Select(block => block is not CadCodeOperationBlock operation || !IsTarget(operation, outputs, change.ObjectId) ||
                operation.Bindings is not { } bindings || CadTransformProperty.Binding(bindings, change.PropertyPath) is not CadNumberVariable binding || binding.Name != change.SourceParameterId
                    ? block : operation with { Bindings = CadTransformProperty.Rebind(bindings, change.PropertyPath, change.NewSourceParameterId) }).ToArray()
        }).ToArray()
    };

    /// <summary>
    /// A block targets the object when its result reference, or, when no result reference is set,
    /// any of its target references, maps to that object id in the output bindings.
    /// </summary>
    private static bool IsTarget(CadCodeOperationBlock block, IReadOnlyDictionary<string, Guid> outputs, Guid objectId) =>
        (block.Template.ResultRef is { } result ? new[] { result } : block.Template.TargetRefs).Any(reference => outputs.TryGetValue(reference, out var id) && id == objectId);

    /// <summary>
    /// Builds the receipt for one change. If the source value changed but the property did not and
    /// an override remains afterwards, the status is "masked_by_override"; otherwise a changed
    /// property gives "effective" and anything else "unchanged".
    /// </summary>
    private static CadParameterReceipt Receipt(CadDocument before, CadDocument after, CadParameterChange change)
    {
        var beforeEdit = before.Procedural!.DirectEdits?.SingleOrDefault(x => x.ObjectId == change.ObjectId && x.AfterNodeId == change.AfterFeatureId);
        var afterEdit = after.Procedural!.DirectEdits?.SingleOrDefault(x => x.ObjectId == change.ObjectId && x.AfterNodeId == change.AfterFeatureId);
        var sourceBefore = CadDesignParameterEditor.Read(before, change.SourceParameterId);
        // After a rebind, the after value is read from the new parameter, not the old one.
        var sourceAfter = CadDesignParameterEditor.Read(after, change.Op == "rebind_parameter" ? change.NewSourceParameterId! : change.SourceParameterId);
        var b = CadTransformProperty.Read(before.GetRequiredObject(change.ObjectId), change.PropertyPath);
        var a = CadTransformProperty.Read(after.GetRequiredObject(change.ObjectId), change.PropertyPath);
        var o = CadTransformProperty.Override(afterEdit, change.PropertyPath);
        var status = sourceBefore != sourceAfter && b == a && o is not null ? "masked_by_override" : b != a ? "effective" : "unchanged";
        return new CadParameterReceipt(change.ObjectId, change.AfterFeatureId, change.PropertyPath, change.Unit,
            sourceBefore, sourceAfter, CadTransformProperty.Override(beforeEdit, change.PropertyPath), o,
            b, a, status);
    }
}
