/*
 * Turns picks in the object tree into a selection and offers two ways to save the project. A pick
 * is handled as whole design items, as one group, or as a set of objects built from the picked
 * objects and group members. Each path checks its rules before the session changes. Group
 * selection also records the first selected object id as the primary one. Both save methods hand
 * off to the same compressed save routine.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Set during group selection to the first id in the session's selected objects, or null when
    /// none are selected.
    /// </summary>
    private System.Guid? _primarySelectedObjectId;

    public void SelectTreeItems(IReadOnlyList<CadObjectTreeItem> items)
    {
        var wholeItems = items.Where(static item => item.IsItem).Select(static item => item.ItemId!.Value).Distinct().ToArray();
        if (wholeItems.Length > 0)
        {
            // Mixing whole items with objects or groups is refused with a status message rather
            // than acting on only part of the pick.
            if (items.Any(static item => !item.IsItem))
            {
                SetCadDisplayStatus(
                        DesktopDisplayMessage.Resource(
                            "Cad.Status.OperationFailed",
                            DesktopDisplayMessage.Resource("Cad.Status.TreeMixedSelection")));
                return;
            }

            SelectDesignItems(wholeItems);
            return;
        }

        // Non-item entries must share one item id; for example, objects from two different items
        // fail here, while two objects with the same item id pass.
        if (items.Where(static item => !item.IsItem).Select(static item => item.ItemId).Distinct().Count() > 1)
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    DesktopDisplayMessage.Resource("Cad.Status.ToolSingleItem")));
            return;
        }

        if (items.Count == 1 && items[0] is { IsGroup: true, GroupId: { } treeGroupId })
        {
            SelectGroup(treeGroupId);
            return;
        }

        var groups = _session.EditableDocument.Groups.ToDictionary(static group => group.Id);
        // Each entry adds its object id, or else the member ids of its group if the document has
        // that group; unknown groups add nothing, and duplicates are removed.
        SelectObjects(items.SelectMany(item => item.ObjectId is { } objectId
            ? (IEnumerable<System.Guid>)new[] { objectId }
            : item.GroupId is { } groupId && groups.TryGetValue(groupId, out var group) ? group.MemberObjectIds : Enumerable.Empty<System.Guid>()).Distinct());
    }

    public void SelectGroup(System.Guid groupId)
    {
        if (!CanSelectActiveDocument)
        {
            return;
        }

        // An unknown group id returns silently and leaves the selection unchanged.
        if (_session.EditableDocument.Groups.All(group => group.Id != groupId))
        {
            return;
        }

        var group = _session.EditableDocument.Groups.FirstOrDefault(group => group.Id == groupId);
        // Both preparation steps must succeed before any existing selection is cleared.
        if (group is not null && !TryLeaveNameplateForSelection(group.MemberObjectIds))
        {
            return;
        }

        if (group is not null && !PrepareInternalItemSelection(group.MemberObjectIds))
        {
            return;
        }

        ClearDesignItemSelection();
        _session.SelectGroup(groupId);
        _primarySelectedObjectId = _session.EditableDocument.SelectedObjectIds.Select(id => (System.Guid?)id).FirstOrDefault();
        GroupName = ActiveGroup?.Name ?? string.Empty;
        RefreshObjectTree();
    }

    public async System.Threading.Tasks.Task SaveProjectAsync(System.String path, System.Threading.CancellationToken cancellationToken = default)
    {
        // No large-project confirmation callback is passed, so a false result is raised as
        // OperationCanceledException.
        if (!await SaveProjectCoreAsync(path, null, compressed: true, cancellationToken))
        {
            throw new System.OperationCanceledException("工程保存未得到大文件确认。", cancellationToken);
        }
    }

    /// <summary>
    /// Unlike SaveProjectAsync, a refused save comes back as false, and the caller supplies its own
    /// confirmation callback.
    /// </summary>
    public System.Threading.Tasks.Task<bool> SaveCompressedProjectAsync(
        System.String path,
        System.Func<System.Int64, System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>> confirmLargeProject,
        System.Threading.CancellationToken cancellationToken = default) =>
        SaveProjectCoreAsync(path, confirmLargeProject, compressed: true, cancellationToken);
}
