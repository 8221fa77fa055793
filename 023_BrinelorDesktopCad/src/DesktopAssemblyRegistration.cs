using TorviNia.Core.Editing;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Registers the selected final outputs as assembly parts in one batch, for preview before the
/// result is committed.
/// </summary>
public static class DesktopAssemblyRegistration
{
    /// <summary>
    /// One part per selected output root that no part owns yet, widened to the whole hole group it
    /// shares an evaluation with; each part is named after its outputs. The source document is not
    /// changed.
    /// </summary>
    public static CadDocument PreviewSelection(CadDocument document, IReadOnlyCollection<Guid> selectedObjectIds,
        CadPartPurpose purpose)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(selectedObjectIds);
        var roots = CadAssemblyService.OutputRoots(document).ToHashSet();
        var owned = document.Assembly?.Definitions.SelectMany(d => d.OutputIds).ToHashSet() ?? [];
        var selected = selectedObjectIds.Where(roots.Contains).ToHashSet();
        if (selected.Count == 0) throw new InvalidOperationException("请选择最终实体输出；孔洞和后台输入不能登记为零件。");
        var remaining = selected.Where(id => !owned.Contains(id)).ToHashSet();
        if (remaining.Count == 0) throw new InvalidOperationException("最终输出已经属于另一零件，不能重复登记。");
        var result = document;
        while (remaining.Count > 0)
        {
            // Seeding from the smallest id keeps the grouping and the order the same on every run.
            // Outputs are read from the unchanged source, so earlier registrations do not shift
            // later groups.
            var seed = remaining.Order().First();
            var outputs = CadAssemblyService.RegistrationOutputs(document, HoleGroup(document, roots, seed));
            var name = string.Join("、", outputs.Select(id => document.GetRequiredObject(id).Name));
            result = CadAssemblyService.Register(result, outputs, name, purpose);
            remaining.ExceptWith(outputs);
        }
        return result;
    }

    /// <summary>
    /// In an enabled boolean group that holds a hole, every output root of the group goes with
    /// the seed, so the hole and what it cuts stay in one part.
    /// </summary>
    private static HashSet<Guid> HoleGroup(CadDocument document, IReadOnlySet<Guid> roots, Guid seed)
    {
        var ids = new HashSet<Guid> { seed };
        var membership = CadGroupHierarchy.CreateDirectMembership(document);
        foreach (var group in document.Groups.Where(x => !x.IsBooleanDisabled))
        {
            var objects = document.Objects.Where(x => membership.TryGetValue(x.Id, out var g) && g == group.Id).ToArray();
            if (objects.Any(x => ids.Contains(x.Id)) && objects.Any(x => x.Role == CadObjectRole.Hole))
                ids.UnionWith(objects.Where(x => roots.Contains(x.Id)).Select(x => x.Id));
        }
        return ids;
    }
}
