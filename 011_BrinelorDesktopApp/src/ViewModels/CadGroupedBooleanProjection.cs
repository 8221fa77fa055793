/*
 * Adds group-difference rows to an existing feature tree projection. A group gets rows only when
 * the objects the membership map assigns to it include at least one solid and at least one hole.
 * In that case one entry is attached under each of those solids, and every member of the group is
 * listed as an input. Existing rows are copied into mutable lists first, so the result holds the
 * original rows followed by the new ones. Unbound rows pass through unchanged, and TryGetGroupId
 * turns the generated node id back into the group's Guid.
 */
using TorviNia.Core.Editing;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Groups ordinary solid inputs below their derived group result.</summary>
public static class CadGroupedBooleanProjection
{
    public static CadFeatureTreeProjection Merge(
        CadDocument document,
        CadFeatureTreeProjection existing,
        Func<bool, string>? stateLabel = null,
        Func<bool, string>? inputLabel = null)
    {
        var membership = CadGroupHierarchy.CreateDirectMembership(document);
        var rows = existing.ByObject
            .ToDictionary(pair => pair.Key, pair => pair.Value.ToList());
        foreach (var group in document.Groups)
        {
            var children = document.Objects
                .Where(item => membership.GetValueOrDefault(item.Id) == group.Id)
                .ToArray();
            var solids = children
                .Where(item => item.Role == CadObjectRole.Solid)
                .ToArray();
            // A group holding only solids, or only holes, adds no entry.
            if (solids.Length == 0 || !children.Any(item => item.Role == CadObjectRole.Hole)) continue;
            // The "N" format writes the Guid as 32 hex digits without hyphens, which is the exact
            // form TryGetGroupId parses back.
            var nodeId = "group-difference:" + group.Id.ToString("N");
            // Holes are flagged and labelled as input B and solids as input A, unless an
            // inputLabel callback supplies the text. The next flag marks hidden members.
            var inputs = children
                .Select(item => new CadFeatureInputTreeEntry(
                    nodeId,
                    item.Id,
                    item.Name,
                    item.Role == CadObjectRole.Hole,
                    !item.IsVisible,
                    true)
                { RoleText = inputLabel?.Invoke(item.Role == CadObjectRole.Hole)
                    ?? (item.Role == CadObjectRole.Hole ? "Input B" : "Input A") })
                .ToArray();
            // Each solid gets its own entry under the same node id and the same full list of solid
            // ids. A group with two solids therefore yields two entries, and each one's inputs are
            // record copies re-owned by that solid.
            foreach (var solid in solids)
            {
                var entry = new CadFeatureTreeEntry(
                    nodeId,
                    "GroupDifference",
                    group.Name,
                    !group.IsBooleanDisabled,
                    solids.Select(item => item.Id).ToArray())
                {
                    OwnerObjectId = solid.Id,
                    Inputs = inputs.Select(input => input with { OwnerObjectId = solid.Id }).ToArray()
                };
                entry.SetStateText(stateLabel?.Invoke(entry.Enabled)
                    ?? (entry.Enabled ? "Enabled" : "Disabled"));
                // A solid with no rows in the existing projection gets a new list. Otherwise the
                // entry is appended after the solid's existing rows.
                if (!rows.TryGetValue(solid.Id, out var solidRows)) rows[solid.Id] = solidRows = [];
                solidRows.Add(entry);
            }
        }

        return new CadFeatureTreeProjection(
            rows.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<CadFeatureTreeEntry>)pair.Value.ToArray()),
            existing.Unbound);
    }

    /// <summary>
    /// Returns false with Guid.Empty when the prefix is missing, because the match is ordinal and
    /// so case-sensitive, or when the remainder is not a 32-digit N-format Guid.
    /// </summary>
    public static bool TryGetGroupId(string id, out Guid groupId)
    {
        groupId = Guid.Empty;
        const string prefix = "group-difference:";
        return id.StartsWith(prefix, StringComparison.Ordinal)
            && Guid.TryParseExact(id[prefix.Length..], "N", out groupId);
    }
}
