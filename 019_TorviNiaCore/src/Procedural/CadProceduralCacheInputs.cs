/*
 * Computes the input fingerprints stamped on a procedural state's node caches, in two schemes.
 * ForStorage moves a state to scheme 1, where each node hashes against the base document and
 * direct edits plus its dependencies' fingerprints. ForRuntime moves it to scheme 2: it replays
 * the caches in order over the edited document, so each node's hash covers the objects, references
 * and workplane that node actually sees. Both fill a map from node id to fingerprint as they go.
 * Caches must therefore come after the nodes they depend on, or the dependency lookup throws
 * KeyNotFoundException.
 */
namespace TorviNia.Core.Procedural;

/// <summary>Converts v1 cache fingerprints once and revalidates v2 cache inputs.</summary>
internal static class CadProceduralCacheInputs
{
    /// <summary>Builds the exact source fingerprint consumed by one generated node.</summary>
    internal static string Fingerprint(
        Models.CadDocument current,
        CadFeatureNode node,
        IReadOnlyList<Operations.CadOperation> operations,
        IReadOnlyDictionary<string, Guid> references,
        Models.CadWorkplane workplane,
        IReadOnlyList<CadDirectObjectEdit> edits)
    {
        // If every operation is one of these kinds, the node counts as local and only the objects
        // it targets enter the hash. Any other kind makes the hash cover all objects.
        var local = operations.All(operation => operation.Kind is
            Operations.CadOperationKind.AddShape or
            Operations.CadOperationKind.SetTransform or
            Operations.CadOperationKind.SetRole or
            Operations.CadOperationKind.Mirror or
            Operations.CadOperationKind.MoveToPlate or
            Operations.CadOperationKind.SetPrimitiveParameters or
            Operations.CadOperationKind.SetAppearance or
            Operations.CadOperationKind.SetText or
            Operations.CadOperationKind.Rename or
            Operations.CadOperationKind.ExtrudeProfile or
            Operations.CadOperationKind.AdvancedGeometry or
            Operations.CadOperationKind.Fillet or
            Operations.CadOperationKind.Chamfer);
        // Target refs missing from the reference map are dropped rather than failing, and repeated
        // targets collapse into one id.
        var ids = operations.SelectMany(operation => operation.TargetRefs)
            .Where(references.ContainsKey)
            .Select(reference => references[reference])
            .ToHashSet();
        // Objects, groups and edits are sorted by id so that list order cannot change the hash,
        // and v = 2 tags the scheme. Only edits recorded after this node are hashed, and null
        // edits count as empty.
        return CadProceduralGraph.HashJson(new
        {
            v = 2,
            current.ProjectId,
            workplane,
            objects = current.Objects.Where(item => !local || ids.Contains(item.Id))
                .OrderBy(item => item.Id).ToArray(),
            groups = current.Groups.OrderBy(group => group.Id).ToArray(),
            edits = (edits ?? []).Where(edit => edit.AfterNodeId == node.Id)
                .OrderBy(edit => edit.ObjectId).ToArray(),
        });
    }

    /// <summary>Prepares a desktop project control for storage by an unversioned artifact consumer.</summary>
    internal static CadProceduralState ForStorage(CadProceduralState state)
    {
        if (state.Program.OutputOwnership is not null ||
            state.LocalAdoption is not null || state.LocalOrigin is not null)
        {
            throw new InvalidOperationException("本地原生 v2 必须保存在桌面工程容器中。");
        }
        // A state already on scheme 1 is returned unchanged.
        if (state.CacheFingerprintVersion == 1) return state;
        var values = CadProceduralGraph.ResolveParameters(state.Program);
        var source = CadProceduralEvaluator.InputSourceFingerprint(state.BaseDocument, state.DirectEdits);
        var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        var caches = state.Caches.Select(cache =>
        {
            // Single throws if a cache names a node id that is missing or appears twice in the
            // program.
            var node = state.Program.Nodes.Single(item => item.Id == cache.NodeId);
            // The shared source fingerprint goes first, followed by the dependencies' fingerprints
            // in declared order. A change upstream therefore changes every downstream fingerprint.
            var intrinsic = CadProceduralGraph.Fingerprint(
                node,
                state.Program,
                values,
                node.Dependencies.Select(id => fingerprints[id]).Prepend(source),
                state.EnvironmentFingerprint);
            fingerprints[node.Id] = intrinsic;
            return cache with { InputFingerprint = intrinsic };
        }).ToArray();
        return state with { Caches = caches, CacheFingerprintVersion = 1 };
    }

    /// <summary>Returns a bounded-work state whose intrinsic inputs use the current production identity.</summary>
    internal static CadProceduralState ForRuntime(
        CadProceduralState state,
        bool refreshValidatedInputs = false)
    {
        // A scheme 2 state is left alone unless a refresh is requested, and a read-only state is
        // never rewritten.
        if ((state.CacheFingerprintVersion == 2 && !refreshValidatedInputs) || state.ReadOnlyReason is not null)
        {
            return state;
        }
        var values = CadProceduralGraph.ResolveParameters(state.Program);
        var current = CadProceduralDirectEditing.ApplyAt(state.BaseDocument, null, state.DirectEdits);
        var references = current.Objects.ToDictionary(
            item => CadNativeDraft.ReferenceFor(item.Id), item => item.Id);
        // The first node sees the build plate; after each cache, its workplane carries over to the
        // next node.
        var workplane = Models.CadWorkplane.BuildPlate;
        var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        var caches = new List<CadFeatureCache>();
        foreach (var cache in state.Caches)
        {
            var node = state.Program.Nodes.Single(item => item.Id == cache.NodeId);
            var operations = CadProceduralGraph.Compile(node, state.Program, values).Operations;
            var dependencies = node.Dependencies.Select(id => fingerprints[id]).Prepend(
                Fingerprint(current, node, operations, references, workplane, state.DirectEdits));
            var fingerprint = CadProceduralGraph.Fingerprint(
                node, state.Program, values, dependencies, state.EnvironmentFingerprint);
            // When output ownership is set, the owners map and the ownership fingerprint of the
            // current document are folded into the hash.
            if (state.Program.OutputOwnership is not null)
            {
                fingerprint = CadProceduralGraph.HashJson(new
                {
                    graph = fingerprint,
                    owners = state.Program.OutputOwnership,
                    ownership = CadNativeOwnership.Fingerprint(current),
                });
            }
            // Add throws on a second cache for the same node, whereas ForStorage's indexer
            // silently overwrites it.
            fingerprints.Add(node.Id, fingerprint);
            caches.Add(cache with { InputFingerprint = fingerprint });
            // Applying this cache advances the document, so the next node is fingerprinted against
            // this node's result.
            current = CadProceduralEvaluator.ApplyCache(current, cache);
            var ids = current.Objects.Select(item => item.Id).ToHashSet();
            // References to objects this cache removed are pruned. This cache's references to
            // surviving objects are then added, replacing any existing key.
            foreach (var key in references.Keys
                .Where(key => !ids.Contains(references[key])).ToArray())
            {
                references.Remove(key);
            }
            foreach (var entry in cache.References.Where(entry => ids.Contains(entry.Value)))
            {
                references[entry.Key] = entry.Value;
            }
            workplane = cache.Workplane;
        }
        return state with { Caches = caches, CacheFingerprintVersion = 2 };
    }
}
