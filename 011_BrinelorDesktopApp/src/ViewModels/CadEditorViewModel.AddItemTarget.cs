/*
 * Handles item-level selection in the CAD editor and picks which design item a new shape goes
 * into. Viewport picks are mapped from object ids to the design item that owns them. In
 * item-selection context a pick selects whole items; otherwise only objects of the active item can
 * be selected. Adding a shape first predicts a target item. If exactly one fits, that item is
 * activated at once; otherwise the action and a document baseline are stored and a picker opens,
 * which ConfirmAddItemTargetAsync completes and CancelAddItemTarget discards. Print-pose options
 * and delete summaries are also derived here.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Single item id used by DeleteDesignItemSummary when _deleteDesignItemIds holds one id or
    /// none.
    /// </summary>
    private Guid? _deleteDesignItemId;
    /// <summary>
    /// Deferred add action, set only while the target picker is open; it receives whether to create
    /// a new item.
    /// </summary>
    private Func<bool, CancellationToken, Task>? _pendingAddItemAction;
    /// <summary>
    /// Document instance captured when the picker opens; confirmation compares it by reference to
    /// detect any edit made in between.
    /// </summary>
    private CadDocument? _addTargetBaseline;
    /// <summary>
    /// Project id for which item-selection context is on; set to null whenever an item is
    /// activated, so clicks then target objects inside that item.
    /// </summary>
    private Guid? _itemSelectionContextDocumentId;

    /// <summary>
    /// Order matters: PrintPoseValue skips the first two entries, so only the face names from index
    /// 2 onward are matched against poses.
    /// </summary>
    private static readonly string[] PrintPoseValues = new[]
    {
        "none", "current", "top", "front", "back", "left", "right",
    };

    /// <summary>
    /// Yields an item only when exactly one is selected and it is neither auxiliary nor
    /// template-controlled; every other case yields null.
    /// </summary>
    private TorviNia.Core.Models.CadDesignItem PrintPoseItem()
    {
        if (_selectedDesignItemIds.Length != 1) return null;
        var item = _session.Items.FirstOrDefault(i => i.Id == _selectedDesignItemIds[0]);
        return item is null || item.Auxiliary is not null || _session.IsTemplateControlledItem(item.Id)
            ? null : item;
    }
    /// <summary>
    /// Raises change notifications for the three print-pose properties together.
    /// </summary>
    private void NotifyItemPrintPose()
    {
        OnPropertyChanged(nameof(ShowsItemPrintPose));
        OnPropertyChanged(nameof(CanSetItemPrintPose));
        OnPropertyChanged(nameof(SelectedItemPrintPoseOption));
    }

    /// <summary>
    /// A missing pose maps to "none". A pose whose axes match a face-down pose maps to that face,
    /// and any other rotation maps to "current". Translation is ignored because SameRotation
    /// compares only axes.
    /// </summary>
    private static string PrintPoseValue(TorviNia.Core.Models.CadDesignItem item)
    {
        if (item.PrintPose is not { } pose) return "none";
        foreach (var face in PrintPoseValues.Skip(2))
            if (SameRotation(pose, FaceDownPose(face))) return face;
        return "current";
    }

    // ── 打印体位朝向（纯数学，确定性） ──
    internal static TorviNia.Core.Models.CadRigidPose FaceDownPose(string face) => face switch
    {
        "top" => new TorviNia.Core.Models.CadRigidPose(
            TorviNia.Core.Models.CadVector3.Zero,
            new TorviNia.Core.Models.CadVector3(1, 0, 0), new TorviNia.Core.Models.CadVector3(0, -1, 0), new TorviNia.Core.Models.CadVector3(0, 0, -1)),
        "front" => new TorviNia.Core.Models.CadRigidPose(
            TorviNia.Core.Models.CadVector3.Zero,
            new TorviNia.Core.Models.CadVector3(1, 0, 0), new TorviNia.Core.Models.CadVector3(0, 0, 1), new TorviNia.Core.Models.CadVector3(0, -1, 0)),
        "back" => new TorviNia.Core.Models.CadRigidPose(
            TorviNia.Core.Models.CadVector3.Zero,
            new TorviNia.Core.Models.CadVector3(1, 0, 0), new TorviNia.Core.Models.CadVector3(0, 0, -1), new TorviNia.Core.Models.CadVector3(0, 1, 0)),
        "left" => new TorviNia.Core.Models.CadRigidPose(
            TorviNia.Core.Models.CadVector3.Zero,
            new TorviNia.Core.Models.CadVector3(0, 0, 1), new TorviNia.Core.Models.CadVector3(0, 1, 0), new TorviNia.Core.Models.CadVector3(-1, 0, 0)),
        "right" => new TorviNia.Core.Models.CadRigidPose(
            TorviNia.Core.Models.CadVector3.Zero,
            new TorviNia.Core.Models.CadVector3(0, 0, -1), new TorviNia.Core.Models.CadVector3(0, 1, 0), new TorviNia.Core.Models.CadVector3(1, 0, 0)),
        _ => TorviNia.Core.Models.CadRigidPose.Identity,
    };

    /// <summary>
    /// Sums the absolute component differences of the three axis vectors. For identity versus the
    /// "top" pose, Y differs by 2 and Z by 2, giving 4, so the rotations differ. Origins are not
    /// compared.
    /// </summary>
    private static bool SameRotation(TorviNia.Core.Models.CadRigidPose a, TorviNia.Core.Models.CadRigidPose b)
    {
        static double D(TorviNia.Core.Models.CadVector3 u, TorviNia.Core.Models.CadVector3 v)
            => Math.Abs(u.X - v.X) + Math.Abs(u.Y - v.Y) + Math.Abs(u.Z - v.Z);

        return D(a.X, b.X) + D(a.Y, b.Y) + D(a.Z, b.Z) < 1e-6;
    }

    /// <summary>
    /// True when the document has items and either the recorded context project id matches or no
    /// item is active.
    /// </summary>
    private bool IsItemSelectionContext => _session.Document.Items is not null
        && (_itemSelectionContextDocumentId == _session.Document.ProjectId || _session.Document.ActiveItemId is null);

    /// <summary>
    /// A hit point with Replace mode is first offered to the cable route and cable end pickers;
    /// normal selection still runs afterwards.
    /// </summary>
    public void SelectViewportObject(Guid objectId, WorkspaceSelectionMode mode = WorkspaceSelectionMode.Replace, WorkspacePoint3? hitPoint = default)
    {
        if (hitPoint is { } candidatePointForCableRoute && mode == WorkspaceSelectionMode.Replace)
            SelectCableOrganizerRouteAt(objectId, candidatePointForCableRoute);
        if (hitPoint is { } candidatePointForCableEnd && mode == WorkspaceSelectionMode.Replace)
            SelectCableWinderEndAt(objectId, candidatePointForCableEnd);

        // Assembly editing, documents without items and template preview use plain object
        // selection.
        if (IsAssemblyEditor || _session.Document.Items is null || IsTemplatePreviewActive)
        {
            SelectObject(objectId, mode);
            return;
        }

        // When the active document cannot be selected, or a template is being observed, the click
        // is ignored.
        if (!CanSelectActiveDocument || IsTemplateObservation)
        {
            return;
        }

        // Objects that belong to no item resolve to null and are ignored.
        var itemId = _session.Document.Objects
            .SingleOrDefault(item => item.Id == objectId)?.ItemId;
        if (itemId is not { } selectedItemId)
        {
            return;
        }
        // Outside item context, only objects of the active item can be selected; clicks on other
        // items do nothing.
        if (!IsItemSelectionContext)
        {
            if (_session.Document.ActiveItemId == selectedItemId) SelectObject(objectId, mode);
            return;
        }
        // Replace keeps just the clicked item, Toggle flips its membership, and other modes add
        // it. Example: with {A} selected, toggling A gives an empty set.
        var selection = _selectedDesignItemIds.ToHashSet();
        if (mode == WorkspaceSelectionMode.Replace) selection = [selectedItemId];
        else if (mode == WorkspaceSelectionMode.Toggle) { if (!selection.Remove(selectedItemId)) selection.Add(selectedItemId); }
        else selection.Add(selectedItemId);
        SelectDesignItems(selection);
        RefreshObjectTree();
    }

    /// <summary>
    /// Batch form of SelectViewportObject, using the same gates but with no cable picking.
    /// </summary>
    public void SelectViewportObjects(IEnumerable<Guid> objectIds)
    {
        if (IsAssemblyEditor || _session.Document.Items is null || IsTemplatePreviewActive)
        {
            SelectObjects(objectIds);
            return;
        }

        if (!CanSelectActiveDocument || IsTemplateObservation)
        {
            return;
        }

        var ids = objectIds.ToHashSet();
        var objects = _session.Document.Objects.Where(item => ids.Contains(item.Id)).ToArray();
        if (IsItemSelectionContext)
        {
            // Objects with no item id are dropped; the remaining ids name whole items.
            SelectDesignItems(objects.Where(item => item.ItemId is not null).Select(item => item.ItemId!.Value));
            RefreshObjectTree();
            return;
        }

        // Outside item context, objects of other items are filtered out.
        SelectObjects(objects.Where(item => item.ItemId == _session.Document.ActiveItemId).Select(item => item.Id));
    }

    /// <summary>
    /// After a selection restore, removes selected objects that lie outside the active item. If
    /// nothing is removed, the selection is left as is. Otherwise the primary selection becomes the
    /// first survivor, or null.
    /// </summary>
    private void KeepRestoredSelectionWithinActiveItem()
    {
        var document = _session.Document;
        if (IsAssemblyEditor || document.Items is null || document.ActiveItemId is not { } active) return;
        var selected = document.SelectedObjectIds
            .Where(id => document.Objects.FirstOrDefault(item => item.Id == id)?.ItemId == active)
            .ToArray();
        // The filtered list is a subset of the selection, so equal counts mean nothing was
        // removed.
        if (selected.Length == document.SelectedObjectIds.Count) return;
        _session.Select(selected);
        _primarySelectedObjectId = selected.Select<Guid, Guid?>(id => id).FirstOrDefault();
    }

    /// <summary>
    /// Fails with a status message when the objects span more than one item; a null item id counts
    /// as its own value. For example, objects from item A plus one with no item give two values and
    /// fail. A single item is activated and leaves item context, and no objects pass unchanged.
    /// </summary>
    private bool PrepareInternalItemSelection(IEnumerable<Guid> objectIds)
    {
        if (IsAssemblyEditor || _session.Document.Items is null || IsTemplatePreviewActive) return true;
        var ids = objectIds.ToHashSet();
        var itemIds = _session.Document.Objects
            .Where(item => ids.Contains(item.Id))
            .Select(item => item.ItemId)
            .Distinct()
            .ToArray();
        if (itemIds.Length > 1)
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopDisplayMessage.Resource("Design.Item.CrossItemSelection")),
                false);
            return false;
        }
        if (itemIds is [{ } itemId])
        {
            _session.ActivateItem(itemId);
            _itemSelectionContextDocumentId = null;
        }
        return true;
    }

    public bool CanConfirmAddItemTarget => SelectedAddItemTarget is not null;

    /// <summary>
    /// Wraps the shape add as the deferred action, so it can run later with the picker's choice.
    /// </summary>
    private bool ResolveAddShapeTarget(string kind) => ResolveAddItemTarget((createNewItem, token) => AddShapeToResolvedItemAsync(kind, createNewItem, token));

    /// <summary>
    /// Template-controlled items are the outputs of multi-template nodes plus the item of each
    /// template node's generated object. Locked and controlled items are excluded. The target is
    /// the one selected candidate. With nothing selected, it is the active item when outside item
    /// context and active is a candidate, otherwise the sole candidate. Example: item context, no
    /// selection and two candidates gives null, which opens the picker.
    /// </summary>
    private (Guid? ItemId, CadDesignItem[] Items) PredictAddItemTarget()
    {
        var document = _session.Document;
        var controlled = document.Procedural?.Program.Nodes
            .SelectMany(node => node.MultiTemplate is { } multiTemplate
                ? multiTemplate.Outputs.Select(output => output.ItemId)
                : node.Template is null
                    ? []
                    : document.Objects.Where(value => value.Id == CadProceduralGraph.ObjectId(document.Procedural!.Program.Id, node.Id, $"template_{node.Id}")).Select(value => value.ItemId!.Value))
            .ToHashSet() ?? [];
        var items = _session.Items.Where(item => !item.IsLocked && !controlled.Contains(item.Id)).ToArray();
        var selectedId = _selectedDesignItemIds.Length == 1 && items.Any(item => item.Id == _selectedDesignItemIds[0])
            ? _selectedDesignItemIds[0]
            : _selectedDesignItemIds.Length == 0
                ? IsItemSelectionContext || !items.Any(item => item.Id == document.ActiveItemId)
                    ? items.Length == 1 ? items[0].Id : null
                    : document.ActiveItemId
                : null;
        return (selectedId, items);
    }

    /// <summary>
    /// Returns true once the target is settled without running the action itself. Returns false
    /// when the picker was opened instead.
    /// </summary>
    private bool ResolveAddItemTarget(Func<bool, CancellationToken, Task> action)
    {
        if (_session.Document.Items is null) return true;
        // The baseline is taken before activation or the picker changes anything.
        var baseline = _session.Document;
        var (selectedId, items) = PredictAddItemTarget();
        if (selectedId is { } id)
        {
            _session.ActivateItem(id);
            _itemSelectionContextDocumentId = null;
            ClearDesignItemSelection();
            return true;
        }
        _pendingAddItemAction = action;
        _addTargetBaseline = baseline;
        // Candidates are listed first, then a trailing "new item" entry whose null id means
        // create.
        AddItemTargets = items
            .Select(item => new CadAddItemTarget(item.Id, item.Name))
            .Append(new CadAddItemTarget(null, CadTexts["Design.Item.New"]))
            .ToArray();
        // Cleared so confirmation stays disabled until the user picks.
        SelectedAddItemTarget = null;
        OnPropertyChanged(nameof(AddItemTargets));
        IsAddItemTargetOpen = true;
        return false;
    }

    public void CancelAddItemTarget()
    {
        IsAddItemTargetOpen = false;
        _pendingAddItemAction = null;
        _addTargetBaseline = null;
    }

    public async Task ConfirmAddItemTargetAsync(CancellationToken cancellationToken = default)
    {
        // Does nothing unless an action is pending and a target is chosen. It throws if the
        // document was replaced while the picker was open.
        if (_pendingAddItemAction is not { } action || SelectedAddItemTarget is not { } target) return;
        // 既存零件命中已在对话框启动时完成；这里只处理「新建零件」或显式选择目标创建。
        if (!ReferenceEquals(_addTargetBaseline, _session.Document)) throw new InvalidOperationException("选择目标期间工程已变化，请重新添加。"); CancelAddItemTarget();
        // An existing target is activated before the action runs; a null target makes the action
        // create a new item.
        if (target.ItemId is { } itemId) { _session.ActivateItem(itemId); _itemSelectionContextDocumentId = null; ClearDesignItemSelection(); }
        await action(target.ItemId is null, cancellationToken);
    }

    /// <summary>
    /// When not creating a new item, the shape goes to the already activated item through
    /// AddCadShapeAsync.
    /// </summary>
    private async Task AddShapeToResolvedItemAsync(string kind, bool createNewItem, CancellationToken cancellationToken)
    {
        if (IsOrdinaryShapeBlocked)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Shape.ExactProjectBlocked"), true);
            return;
        }
        if (!createNewItem)
        {
            await AddCadShapeAsync(kind, cancellationToken);
            return;
        }
        // 传入值可以是稳定 DefinitionId（专属物品的 kind）或历史形状枚举名。
        var definition = TorviNia.Core.Models.CadShapeCatalog.Entries
            .FirstOrDefault(entry => string.Equals(entry.DefinitionId, kind, StringComparison.OrdinalIgnoreCase))?.DefinitionId
            ?? (Enum.TryParse<CadShapeKind>(kind, true, out var shapeKind)
                ? TorviNia.Core.Models.CadShapeDefinitionIds.FromLegacyShapeKind(shapeKind)
                : null)
            ?? throw new InvalidOperationException("未知形状。");
        // Single throws if no shape option has the resolved definition id.
        var option = s_shapeOptions.Single(item => item.DefinitionId == definition);
        await _session.AddShapeToNewItemAsync(option.DefinitionId, CadDisplayText.ShapeName(option.DefinitionId, option.Name, CadTexts), cancellationToken);
        // The new item leaves item context and clears item selection before the tree and preview
        // refresh.
        _itemSelectionContextDocumentId = null;
        ClearDesignItemSelection(); RefreshObjectTree();
        await RefreshPreviewAsync(cancellationToken, true, true);
    }
    /// <summary>
    /// Puts "new item" first, then every unlocked item; unlike the add picker, template-controlled
    /// items are not excluded.
    /// </summary>
    public IReadOnlyList<CadAddItemTarget> DesignTransferTargets
    {
        get
        {
            var targets = new List<CadAddItemTarget> { new(null, CadTexts["Design.Item.New"]) };
            targets.AddRange(_session.Items.Where(x=>!x.IsLocked).Select(x=>new CadAddItemTarget(x.Id,x.Name)));
            return targets.AsReadOnly();
        }
    }
    public string DeleteDesignItemSummary
    {
        get
        {
            // Several ids give one summary per line; otherwise the single id is used, or an empty
            // string.
            if (_deleteDesignItemIds.Length > 1)
            {
                return string.Join(Environment.NewLine, _deleteDesignItemIds.Select(DeleteItemSummary));
            }

            return _deleteDesignItemId is { } id ? DeleteItemSummary(id) : string.Empty;
        }
    }

    private string DeleteItemSummary(Guid id)
    {
        // Unknown ids give an empty summary. SingleOrDefault throws if two nodes list the same
        // output item.
        if (_session.Items.FirstOrDefault(x => x.Id == id) is null) return string.Empty;
        var multi = _session.Document.Procedural?.Program.Nodes
            .SingleOrDefault(x => x.MultiTemplate?.Outputs.Any(output => output.ItemId == id) == true)?.MultiTemplate;
        // An output of a multi-template is summarised as a header with the output count, followed
        // by one line per sibling output.
        if (multi is not null)
        {
            return CadTexts.Format("Design.Item.DeleteMultiTemplateSummary", multi.Outputs.Count) + Environment.NewLine +
                   string.Join(Environment.NewLine, multi.Outputs.Select(output => DeleteOrdinaryItemSummary(output.ItemId)));
        }
        return DeleteOrdinaryItemSummary(id);
    }
}
