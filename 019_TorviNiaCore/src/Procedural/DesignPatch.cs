/*
 * Builds parameter-edit patches for procedural documents. Targets finds every object property
 * bound to a parameter through code-operation blocks, and records the node after which an override
 * of that property belongs. Change uses one such target to describe a single edit, with its unit,
 * frame and any existing override. ForHuman bundles changes into a patch with hashes of the
 * snapshot and assumptions and an authorization covering every unlocked object.
 */
using System.Runtime.Versioning;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Services;

namespace TorviNia.Core.Procedural;

/// <summary>
/// AfterFeatureId is the anchor node chosen in Targets, and Change uses it to find an existing
/// direct edit.
/// </summary>
public sealed record CadParameterBindingTarget(string FeatureId, Guid ObjectId, string PropertyPath, string AfterFeatureId);

public static class CadDesignPatchFactory
{
    public static IReadOnlyList<CadParameterBindingTarget> Targets(CadDocument document, string parameterId)
    {
        var state = document.Procedural;
        if (state is null) return [];
        var targets = new List<CadParameterBindingTarget>();
        foreach (var feature in state.Program.Nodes)
            foreach (var block in feature.Blocks.OfType<CadCodeOperationBlock>())
            {
                var bindings = block.Bindings;
                if (bindings is null) continue;
                foreach (var path in CadTransformProperty.Paths)
                {
                    if (CadTransformProperty.Binding(bindings, path) is not CadNumberVariable variable || variable.Name != parameterId) continue;
                    // A block's ResultRef is used alone when present; otherwise each of its target
                    // references is tried.
                    foreach (var resultReference in block.Template.ResultRef is null ? (IReadOnlyList<string>)block.Template.TargetRefs : [block.Template.ResultRef])
                    {
                        // References with no output binding, or whose object is no longer in the
                        // document, give no target.
                        if (!state.OutputBindings.TryGetValue(resultReference, out var objectId) || !document.Objects.Any(o => o.Id == objectId)) continue;
                        // The anchor is the object's direct edit latest in program node order,
                        // else the last cache that changed the object, else the binding feature.
                        // An edit whose node id is unknown gets index -1 and sorts first.
                        string afterNodeId = state.DirectEdits?
                            .Where(x => x.ObjectId == objectId)
                            .OrderBy(x => state.Program.Nodes.ToList().FindIndex(n => n.Id == x.AfterNodeId))
                            .LastOrDefault()?.AfterNodeId
                            ?? state.Caches
                                .Where(c => c.ChangedObjects.Any(o => o.Id == objectId))
                                .LastOrDefault()?.NodeId ?? feature.Id;
                        targets.Add(new CadParameterBindingTarget(feature.Id, objectId, path, afterNodeId));
                    }
                }
            }
        // Record equality collapses identical targets reached through more than one block or
        // reference.
        return targets.Distinct().ToArray();
    }
    public static CadParameterChange Change(CadDocument document, string parameterId, CadParameterBindingTarget target,
        string operation, double? newValue = null, string? newSourceParameterId = null, string overridePolicy = "preserve")
    {
        // More than one edit matching the object and anchor makes SingleOrDefault throw.
        var edit = document.Procedural?.DirectEdits?.SingleOrDefault(x => x.ObjectId == target.ObjectId && x.AfterNodeId == target.AfterFeatureId);
        double? previous = CadTransformProperty.Override(edit, target.PropertyPath);
        // Size paths use the object-local frame and other paths the design world. Rotation is in
        // degrees and everything else in millimetres. The override policy only applies to
        // set_source_parameter and is "explicit" otherwise. An existing override with no origin is
        // reported as "user".
        return new(operation, target.FeatureId, target.ObjectId, target.AfterFeatureId, target.PropertyPath,
            target.PropertyPath.StartsWith("transform.size.", StringComparison.Ordinal) ? "object_local" : "design_world",
            parameterId, CadDesignParameterEditor.Read(document, parameterId), new(previous is null ? "absent" : "present", previous, previous is null ? null : edit?.Origin ?? "user"), CadTransformProperty.Read(document.GetRequiredObject(target.ObjectId), target.PropertyPath), newValue,
            target.PropertyPath.StartsWith("transform.rotation.", StringComparison.Ordinal) ? "deg" : "mm",
            operation == "set_source_parameter" ? overridePolicy : "explicit", newSourceParameterId);
    }
    public static CadDesignPatch ForHuman(CadProjectSnapshot snapshot, IReadOnlyList<CadParameterChange> changes, CadCapabilityManifest capability, string reason)
    {
        CadDocument document = snapshot.Document;
        // An object counts as locked if it is locked itself or belongs to a locked group.
        var locked = document.Objects.Where(x => x.IsLocked).Select(x => x.Id)
            .Concat(document.Groups.Where(x => x.IsLocked).SelectMany(x => x.MemberObjectIds)).Distinct().ToArray();
        // The human may touch every unlocked object, every program node and the assisted parameter
        // operations.
        var owner = new CadEditAuthorization("human", document.Objects.Select(x => x.Id).Except(locked).ToArray(), document.Procedural?.Program.Nodes.Select(x => x.Id).ToArray() ?? [], locked, [], CadAssistedOutputValidator.ParameterOperations.ToArray(), false);
        var affected = CadDesignPatchExecutor.AffectedScope(document, changes);
        // Each patch gets a fresh id. The goal-set hash is always that of an empty goal set.
        return new("2.0", Guid.NewGuid().ToString("N"), CadDesignHashes.Snapshot(snapshot), CadCanonicalJson.Hash("goal-set", new CadGoalSet(1, [])),
            CadDesignRecordService.AssumptionsHash(document), CadCapabilityNegotiation.Digest(capability), owner, [.. changes], affected.Features, affected.Objects, reason);
    }
}
