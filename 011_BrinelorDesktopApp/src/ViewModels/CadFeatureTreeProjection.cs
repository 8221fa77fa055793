/*
 * Builds a feature tree from a CAD document's procedural program, grouping entries under the live
 * objects each node affected and keeping entries with no owner apart. Build skips nodes made only
 * of print-feature placements. It takes owners from the node's last cache, then overrides them
 * with explicit source ids or a lone scene-read result, and replaces boolean inputs with boolean
 * results. Each labelled entry is copied once per owner, and the projection goes through
 * CadGroupedBooleanProjection.Merge, which is also the only step when there is no procedural
 * state.
 */
#pragma warning disable MA0048
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Feature tree entries grouped by owning object, plus entries without a live owner.</summary>
public sealed record CadFeatureTreeProjection(
    IReadOnlyDictionary<Guid, IReadOnlyList<CadFeatureTreeEntry>> ByObject,
    IReadOnlyList<CadFeatureTreeEntry> Unbound)
{
    /// <summary>
    /// Starting projection handed to Merge when the document has no procedural state.
    /// </summary>
    public static CadFeatureTreeProjection Empty { get; } = new(
        new Dictionary<Guid, IReadOnlyList<CadFeatureTreeEntry>>(),
        []);

    /// <summary>
    /// Each label delegate is optional; when null, built-in English text is used instead.
    /// </summary>
    public static CadFeatureTreeProjection Build(
        TorviNia.Core.Models.CadDocument document,
        Func<bool, string>? stateLabel = null,
        Func<string, string>? featureLabel = null,
        Func<bool, string>? inputLabel = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var state = document.Procedural;
        if (state is null)
        {
            return CadGroupedBooleanProjection.Merge(document, Empty, stateLabel, inputLabel);
        }

        var liveIds = document.Objects.Select(static item => item.Id).ToHashSet();
        // Duplicate node ids keep the first node's name, so building the dictionary cannot throw
        // on repeats.
        var names = state.Program.Nodes.GroupBy(static node => node.Id)
            .ToDictionary(static group => group.Key, static group => group.First().Name);
        // When several caches share a node id, the last one wins.
        var caches = state.Caches.GroupBy(static cache => cache.NodeId)
            .ToDictionary(static group => group.Key, static group => group.Last());
        var booleanProjection = CadBooleanFeatureProjection.Build(document);
        var owned = new Dictionary<Guid, List<CadFeatureTreeEntry>>();
        var unbound = new List<CadFeatureTreeEntry>();
        foreach (var node in state.Program.Nodes)
        {
            if (node.Blocks.Count > 0
                && node.Blocks.All(static block => block is TorviNia.Core.Operations.CadCodeOperationBlock
                {
                    Template.Kind: TorviNia.Core.Operations.CadOperationKind.PlacePrintFeature
                }))
            {
                // Printer marker placements are toolpath receipts, not user
                // objects; they must not appear in the object feature tree.
                continue;
            }

            // With no cache the node starts ownerless; otherwise owners are changed objects plus
            // members of changed groups, filtered to live ids and deduplicated.
            Guid[] owners = caches.TryGetValue(node.Id, out var cache)
                ? cache.ChangedObjects
                    .Select(static item => item.Id)
                    .Concat(cache.ChangedGroups.SelectMany(static group => group.MemberObjectIds))
                    .Where(liveIds.Contains)
                    .Distinct()
                    .ToArray()
                : [];
            // Explicit owners replace the cache-derived set outright, even when filtering leaves
            // it empty.
            if (node.SourceObjectIds is { } explicitOwners)
            {
                // A host/import call owns the source objects it was invoked
                // on that still exist in both the base and the live document.
                owners = explicitOwners
                    .Where(id => liveIds.Contains(id)
                        && state.BaseDocument.Objects.Any(item => item.Id == id))
                    .Distinct()
                    .ToArray();
            }
            else if (node.Blocks is [TorviNia.Core.Operations.CadCodeOperationBlock
                {
                    Template: { Kind: TorviNia.Core.Operations.CadOperationKind.ReadScene } template
                }] && template.ResultRef is { } resultRef)
            {
                // A single scene read owns only the live object its result
                // reference resolved to.
                owners = cache is not null
                    && cache.References.TryGetValue(resultRef, out var changedId)
                    && liveIds.Contains(changedId)
                        ? [changedId]
                        : [];
            }

            // booleanSources stays null for nodes absent from the boolean projection, leaving
            // owners untouched.
            booleanProjection.TryGetValue(node.Id, out var booleanSources);
            if (booleanSources is not null)
            {
                // Example: owners {A, B}, boolean inputs A and B, result R gives owners {R}, so
                // the feature moves from its operands to its output.
                owners = owners
                    .Except(booleanSources.Inputs.Select(static input => input.ObjectId))
                    .Concat(booleanSources.Results)
                    .Distinct()
                    .ToArray();
            }

            // Dependencies are shown by name and fall back to the raw id when no node matches, for
            // example "Sketch · n7".
            var feature = new CadFeatureTreeEntry(
                node.Id,
                node.Name,
                string.Join(" · ",
                    node.Dependencies.Select(id => names.GetValueOrDefault(id, id))),
                node.Enabled,
                owners)
            {
                // An unknown dependency is flagged here as well as shown by its raw id above.
                HasError = node.OperatorVersion != 1
                    || node.Dependencies.Any(id => !names.ContainsKey(id)),
                Inputs = booleanSources?.Inputs.Select(
                    input => input with
                    {
                        RoleText = inputLabel?.Invoke(input.IsCutter) ?? (input.IsCutter ? "Input B" : "Input A")
                    }).ToArray()
                    ?? []
            };
            // Identity and default delegates ensure labels are produced even when no delegate was
            // passed.
            feature.RefreshLabels(
                featureLabel ?? (static name => name),
                inputLabel ?? (static cutter => cutter ? "Input B" : "Input A"));
            feature.SetStateText(stateLabel?.Invoke(node.Enabled)
                ?? (node.Enabled ? "Enabled" : "Disabled"));
            // Ownerless entries go to Unbound; the loop below then does nothing for them.
            if (owners.Length == 0)
            {
                unbound.Add(feature);
            }

            foreach (var id in owners)
            {
                if (!owned.TryGetValue(id, out var entries))
                {
                    owned[id] = entries = new List<CadFeatureTreeEntry>();
                }

                // Each owner gets its own copy, so OwnerObjectId differs per copy, and its inputs
                // are copied too so they carry the same owner.
                entries.Add(feature with
                {
                    OwnerObjectId = id,
                    Inputs = feature.Inputs.Select(
                        input => input with { OwnerObjectId = id }).ToArray()
                });
            }
        }

        // Lists are turned into arrays before the grouped boolean entries are merged in.
        return CadGroupedBooleanProjection.Merge(
            document,
            new CadFeatureTreeProjection(
                owned.ToDictionary(static pair => pair.Key, static pair => (IReadOnlyList<CadFeatureTreeEntry>)pair.Value.ToArray()),
                unbound.ToArray()),
            stateLabel,
            inputLabel);
    }
}
