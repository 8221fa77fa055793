/*
 * Finds hole objects that are outside every group and are not archived procedural inputs, and can
 * return a copy of the document without them.
 */
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// 简单模式下的输出规则。独立挖孔不能自动并入底板，因为并集后无法分辨它们是否来自
/// 批量挖孔；简单模式保持显式的“并集 → 差集”两步。
/// </summary>
public static class CadSimpleOutputPolicy
{
    public static IReadOnlyList<CadObject> GetLooseHoles(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var grouped = document.Groups.SelectMany(group => group.MemberObjectIds).ToHashSet();
        // When there is no procedural state or presentation, the archived set is empty, so only
        // group membership keeps a hole from being counted as loose.
        var archived = document.Procedural?.Presentation?.Objects
            .Where(item => item.IsArchivedInput)
            .Select(item => item.ObjectId)
            .ToHashSet() ?? [];
        return document.Objects.Where(item =>
            item.Role == CadObjectRole.Hole &&
            !grouped.Contains(item.Id) &&
            !archived.Contains(item.Id)).ToArray();
    }

    public static CadDocument ExcludeLooseHoles(CadDocument document)
    {
        var ignored = GetLooseHoles(document).Select(item => item.Id).ToHashSet();
        // With no loose holes, the same document instance is returned unchanged.
        if (ignored.Count == 0)
        {
            return document;
        }

        // The copy also removes those ids from the selection and clears the procedural state.
        return document with
        {
            Objects = document.Objects.Where(item => !ignored.Contains(item.Id)).ToArray(),
            SelectedObjectIds = document.SelectedObjectIds.Where(id => !ignored.Contains(id)).ToHashSet(),
            Procedural = null
        };
    }
}
