/*
 * Compares a baseline document with a candidate and throws InvalidDataException at the first
 * difference the authorization does not allow. Two states count as equal only when their canonical
 * JSON hashes match. The checks run in order: objects, groups, procedural features, features
 * reached from changed parameters, direct edits, then design data. A locked-id set built at the
 * start is shared by the object, group and direct-edit checks.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Editing;

/// <summary>Re-verifies diff-wide authorization against canonical state.</summary>
public static class CadEditAuthorizationGuard
{
    public static void Validate(CadDocument baseline, CadDocument candidate, CadEditAuthorization authorization)
    {
        CadAssistedOutputValidator.Authorization(authorization);
        // Locked ids come from explicitly protected ids, objects locked in the baseline and every
        // member of a locked baseline group; locks set only in the candidate play no part.
        var locked = authorization.ProtectedObjectIds
            .Concat(baseline.Objects.Where(x => x.IsLocked).Select(x => x.Id))
            .Concat(baseline.Groups.Where(x => x.IsLocked).SelectMany(x => x.MemberObjectIds))
            .ToHashSet();

        // The union of ids covers additions, removals and changes. A changed locked id always
        // fails. A removed or changed existing object must be editable, and a new one needs
        // AllowCreateObjects. For example, an id found only in the candidate fails when
        // AllowCreateObjects is false.
        foreach (var id in baseline.Objects.Select(x => x.Id).Union(candidate.Objects.Select(x => x.Id)))
        {
            // SingleOrDefault throws InvalidOperationException if a document holds the same id
            // twice.
            var b = baseline.Objects.SingleOrDefault(x => x.Id == id);
            var c = candidate.Objects.SingleOrDefault(x => x.Id == id);
            if (!Same(b, c) && (locked.Contains(id) ||
                                    (b is not null && !authorization.EditableObjectIds.Contains(id)) ||
                                    (b is null && !authorization.AllowCreateObjects)))
                throw new InvalidDataException("CONSTRAINT_VIOLATION: object authorization");
        }
        foreach (var id in baseline.Groups.Select(x => x.Id).Union(candidate.Groups.Select(x => x.Id)))
        {
            var b = baseline.Groups.SingleOrDefault(x => x.Id == id);
            var c = candidate.Groups.SingleOrDefault(x => x.Id == id);
            if (Same(b, c))
            {
                continue;
            }

            // Members from both versions are checked, so adding a locked object to a group fails
            // just as removing one does. Members absent from the baseline objects skip the
            // editable test.
            var members = (b?.MemberObjectIds ?? []).Union(c?.MemberObjectIds ?? []).ToArray();
            // A group new in the candidate has a null baseline, which this comparison treats as
            // unlocked.
            if (b?.IsLocked == true ||
                members.Any(locked.Contains) ||
                members.Any(x => baseline.Objects.Any(o => o.Id == x) && !authorization.EditableObjectIds.Contains(x)))
            {
                throw new InvalidDataException("CONSTRAINT_VIOLATION: group authorization");
            }
        }
        // A missing procedural section becomes an empty list, so adding or dropping the whole
        // program still compares feature by feature. New features are gated by AllowCreateObjects
        // as well.
        var beforeFeatures = baseline.Procedural?.Program.Nodes ?? [];
        var afterFeatures = candidate.Procedural?.Program.Nodes ?? [];
        foreach (var id in beforeFeatures.Select(x => x.Id).Union(afterFeatures.Select(x => x.Id)))
        {
            var b = beforeFeatures.SingleOrDefault(x => x.Id == id);
            var c = afterFeatures.SingleOrDefault(x => x.Id == id);
            if (!Same(b, c) && (authorization.ProtectedFeatureIds.Contains(id, StringComparer.Ordinal) ||
                                    (b is not null && !authorization.EditableFeatureIds.Contains(id, StringComparer.Ordinal)) ||
                                    (b is null && !authorization.AllowCreateObjects)))
            {
                throw new InvalidDataException("CONSTRAINT_VIOLATION: feature authorization");
            }
        }
        var before = baseline.Procedural;
        var after = candidate.Procedural;
        if (before is not null && after is not null)
        {
            var beforeValues = CadProceduralGraph.ResolveParameters(before.Program);
            var afterValues = CadProceduralGraph.ResolveParameters(after.Program);
            // A parameter counts as changed when it exists on only one side or its value differs.
            // For example, width 10 becoming 12 is changed, and so is a newly added parameter.
            var changedParameters = beforeValues.Keys.Union(afterValues.Keys)
                .Where(id => !beforeValues.TryGetValue(id, out var oldValue) ||
                             !afterValues.TryGetValue(id, out var newValue) ||
                             oldValue != newValue)
                .ToHashSet(StringComparer.Ordinal);
            // Seeds are baseline features that reference a changed parameter. Every id that
            // Affected returns must be editable and unprotected, even if its own serialized node
            // is unchanged.
            var seeds = beforeFeatures.Where(x => CadProceduralGraph.ReferencedParameters(x).Any(changedParameters.Contains))
                .Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var affected in CadProceduralGraph.Affected(before.Program, seeds))
            {
                if (authorization.ProtectedFeatureIds.Contains(affected, StringComparer.Ordinal) ||
                    !authorization.EditableFeatureIds.Contains(affected, StringComparer.Ordinal))
                {
                    throw new InvalidDataException("CONSTRAINT_VIOLATION: affected feature authorization");
                }
            }
        }
        // Direct edits are keyed by their object and anchor-node pair from both sides. Any added,
        // removed or altered edit needs both that object and that feature to be editable.
        foreach (var direct in (before?.DirectEdits ?? []).Concat(after?.DirectEdits ?? [])
                     .Select(x => (x.ObjectId, x.AfterNodeId)).Distinct())
        {
            var b = before?.DirectEdits?.SingleOrDefault(x => x.ObjectId == direct.ObjectId && x.AfterNodeId == direct.AfterNodeId);
            var c = after?.DirectEdits?.SingleOrDefault(x => x.ObjectId == direct.ObjectId && x.AfterNodeId == direct.AfterNodeId);
            if (!Same(b, c) && (locked.Contains(direct.ObjectId) ||
                                    !authorization.EditableObjectIds.Contains(direct.ObjectId) ||
                                    authorization.ProtectedFeatureIds.Contains(direct.AfterNodeId, StringComparer.Ordinal) ||
                                    !authorization.EditableFeatureIds.Contains(direct.AfterNodeId, StringComparer.Ordinal)))
            {
                throw new InvalidDataException("CONSTRAINT_VIOLATION: direct edit authorization");
            }
        }
        // No authorization permits a change to DesignData.
        if (!Same(baseline.DesignData, candidate.DesignData))
        {
            throw new InvalidDataException("CONSTRAINT_VIOLATION: archived records");
        }
    }
    /// <summary>
    /// Both sides are hashed under the same label, so only serialized content decides equality, not
    /// reference identity.
    /// </summary>
    private static bool Same<T>(T left, T right) =>
        CadCanonicalJson.Hash("authorization-state", left) == CadCanonicalJson.Hash("authorization-state", right);
}
