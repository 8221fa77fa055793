/*
 * Supports editing the door-sign template inside the CAD editor view model. It keeps an open
 * door-sign edit in step with each new document snapshot and decides whether the user may leave
 * that edit. It turns a template instance's measurements into viewport dimension sets, and it
 * builds the item card whose copy, detach and delete actions change the session. The methods share
 * `_doorEdit`, `_doorPanel`, `_doorItemId`, `_doorObservedDocument` and `_doorBlocks`. Actions
 * from the card first pass through `EnsureDoorSignReadyAsync`, then change the session and refresh
 * the tree, preview, card and dimensions.
 */
using System.IO;
using System.Numerics;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.DoorSign;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Reacts to a possibly new `_session.Document`. Cheap checks come first, then lookup of the
    /// edited instance, and a full reload runs only when the instance has really changed.
    /// </summary>
    private void SynchronizeDoorSignSession()
    {
        var edit = _doorEdit;
        // Nothing is done while a commit is in progress or when no edit or panel is open.
        if (_doorCommitting || edit is null || _doorPanel is null) return;
        var doc = _session.Document;
        // A document from another project ends the edit outright.
        if (doc.ProjectId != edit.ProjectId)
        {
            CloseDoorSign();
            return;
        }

        // Seeing the same document reference again means nothing changed since the last call, so
        // the observed snapshot is only replaced when it differs.
        if (ReferenceEquals(doc, _doorObservedDocument)) return;
        var previous = _doorObservedDocument;
        _doorObservedDocument = doc;
        // When objects, procedural data and items are all the same references as before, only
        // non-content state moved, so only the dimensions are redrawn.
        if (previous is not null && ReferenceEquals(previous.Objects, doc.Objects) &&
            ReferenceEquals(previous.Procedural, doc.Procedural) && ReferenceEquals(previous.Items, doc.Items))
        {
            RefreshViewportDimensions();
            return;
        }

        var current = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // A preview not yet applied has no committed instance to compare against. If its instance
        // has vanished, the preview is re-anchored in the background and the call does not wait
        // for it.
        if (!edit.IsApplied)
        {
            if (current is null) _ = ReanchorDoorSignPreviewAsync(edit);
            return;
        }

        // The applied instance was removed from the document. The status message tells whether an
        // unready draft was thrown away with it.
        if (current is null)
        {
            var discardedPreview = !edit.CanOutput;
            CloseDoorSign();
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(discardedPreview ? "DoorSign.Host.RemovedPending" : "DoorSign.Host.Removed"), false);
            return;
        }

        var committed = edit.Committed;
        // A matching input fingerprint and result version mean the document change did not touch
        // this instance, so panel state is refreshed instead of reloaded.
        if (committed is not null && current.InputFingerprint == committed.InputFingerprint && current.ResultVersion == committed.ResultVersion)
        {
            UpdateDoorSignEligibility();
            RefreshDoorSignPanel();
            RefreshViewportDimensions();
            return;
        }
        // The instance changed elsewhere, so the edit is reloaded from it, and the status notes
        // when an unready draft was dropped.
        var discardedDraft = !edit.CanOutput;
        ReloadDoorSignFrom(current, discardedDraft ? "DoorSign.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }
    /// <summary>
    /// Returns true when the selection may move to `itemIds` now. A false result means either
    /// switching is blocked or a confirmation dialog will decide later.
    /// </summary>
    private bool TryLeaveDoorSignForItems(IReadOnlyCollection<Guid> itemIds)
    {
        var edit = _doorEdit;
        if (edit is null) return true;
        // Reselecting only the door-sign's own item is not leaving. An empty collection fails the
        // count check and is treated as leaving.
        if (itemIds.Count > 0 && itemIds.All(id => id == _doorItemId)) return true;
        // An unapplied preview blocks switching, and the user gets a status message instead of a
        // dialog.
        if (!edit.IsApplied)
        {
            TemplateSettings.SetStatusResource("DoorSign.Host.PreviewSwitchBlocked");
            return false;
        }
        // A ready edit with no pending pattern draft loses nothing, so it closes without asking.
        if (edit.CanOutput && !HasPendingPatternDraft)
        {
            CloseDoorSign();
            return true;
        }
        // The dialog runs without being awaited and the switch is refused for now.
        // `AskLeaveDoorSignAsync` performs the switch itself if the user discards.
        _ = AskLeaveDoorSignAsync(itemIds.ToArray());
        return false;
    }
    private async Task AskLeaveDoorSignAsync(Guid[] targetItems)
    {
        var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.DoorSign"],
            CadTexts.Format("DoorSign.Host.SwitchBody", _doorEdit is null ? CadTexts["Template.Host.Pending.DraftShort"] : TemplatePendingText(_doorEdit)),
            "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        // Only an explicit "discard" leaves. "continue" or any other result keeps the edit open.
        if (!string.Equals(choice, "discard", StringComparison.Ordinal)) return;
        CloseDoorSign();
        // The requested items are selected only if every one still exists in the session, because
        // closing the edit may have changed the items. Otherwise the selection is cleared.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id))) SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }
    /// <summary>
    /// Builds a new group list on every read, with "auto" first.
    /// </summary>
    private static ViewportDimensionGroupOption[] DoorSignDimensionGroups => DimensionGroups("doorsign",
        ("auto", "Template.Dim.Group.Auto"), ("main", "Template.Dim.Group.Main"), ("mount", "Template.Dim.Group.Mount"), ("deco", "Template.Dim.Group.Deco"), ("thickness", "Template.Dim.Group.Thickness"));
    /// <summary>
    /// Picks the item whose dimensions are shown. The door-sign edit's item wins, any other open
    /// template edit suppresses door-sign dimensions, and otherwise a single selected door-sign
    /// item is used.
    /// </summary>
    private Guid? DoorSignDimensionTarget()
    {
        if (_doorEdit is not null) return _doorItemId;
        if (_pcoEdit is not null || _plqEdit is not null || _hpdEdit is not null || _pfrEdit is not null || _ffgEdit is not null || _pclEdit is not null || _plnEdit is not null || _pltEdit is not null || _shwEdit is not null || _tcapEdit is not null || _kplEdit is not null || _lhkEdit is not null || _bgcEdit is not null || _tbrEdit is not null || _srkEdit is not null || _sdhEdit is not null || _hphEdit is not null || _windEdit is not null || _clipEdit is not null || _standEdit is not null || _lidEdit is not null || _labelEdit is not null || _boxEdit is not null || _trayEdit is not null || _penEdit is not null || _deskEdit is not null || _nameplateEdit is not null) return null;
        var ids = _selectedDesignItemIds;
        return ids is not null && ids.Length == 1 && _session.FindPartSetByItem(ids[0])?.Instance.TemplateId == "text-signage.door-sign"
            ? ids[0] : null;
    }
    /// <summary>
    /// Returns a banner only when the displayed dimensions do not come from the current result. It
    /// names the committed version if one exists, otherwise a preview label when a preview result
    /// exists.
    /// </summary>
    private string? DoorSignDimensionBanner()
    {
        var edit = _doorEdit;
        if (edit is null || edit.CanUseCurrentResult || edit.State == TemplateEditState.Building) return null;
        if (edit.Committed is { } committed)
            return CadTexts.Format("Template.Dim.Banner.CommittedVersion", committed.ResultVersion);
        return _doorResult is null ? null : CadTexts["Template.Dim.Banner.Preview"];
    }
    internal static TemplateWorldMapping? DoorSignWorldMap(CadDocument document, Guid itemId, bool assemblyView)
        => TemplateWorldMapping.Create(document, itemId, assemblyView, "text-signage.door-sign");
    /// <summary>
    /// Builds one dimension group in template-local millimetres. Each point is mapped into world
    /// space through the template mapping.
    /// </summary>
    internal static ViewportDimensionSet? BuildDoorSignDimensions(CadDocument document, Guid itemId,
        string group, bool assemblyView)
    {
        var map = DoorSignWorldMap(document, itemId, assemblyView);
        // Returns no dimensions when the mapping fails or the item is hidden.
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance; var root = map.Object; var basic = map.Size;
        var scale = new Vector3((float)(root.Transform.Size.X / basic.X), (float)(root.Transform.Size.Y / basic.Y), (float)(root.Transform.Size.Z / basic.Z));
        var scaled = Math.Abs(scale.X - 1) > 1e-4 || Math.Abs(scale.Y - 1) > 1e-4 || Math.Abs(scale.Z - 1) > 1e-4;
        var m = instance.Measurements; var v = instance.Parameters;
        var shape = DoorSignParameterResolver.EffectiveShape(v); var mount = DoorSignParameterResolver.E(v, "mount");
        // Front and back Z default when absent. The plate and envelope bounds are read with the
        // indexer, so they are expected to be present.
        var zf = m.GetValueOrDefault("z.front"); var zb = m.GetValueOrDefault("z.back");
        var pl = m["plate.minX"]; var pr = m["plate.maxX"]; var pb = m["plate.minY"]; var pt = m["plate.maxY"];
        var el = m["env.minX"]; var er = m["env.maxX"]; var eb = m["env.minY"]; var et = m["env.maxY"];
        // The offset between a dimension and its geometry is 8% of the larger of plate width and
        // envelope height, clamped from 5 up to the shared explode gap. For example, a plate 200
        // wide and 150 tall gives 16, provided the cap is at least 16.
        var gap = Math.Clamp(Math.Max(pr - pl, et - eb) * 0.08, 5, BearingHousingExplodeGap);
        var items = new List<ViewportDimension>(); var references = new List<ViewportReference>();
        void line(string id, string title, (double X, double Y, double Z) p0, (double X, double Y, double Z) p1, (double X, double Y, double Z) off, string? text)
            => AddDim(items, references, map, id, title, p0, p1, off, text);
        // Draws a radius from the centre toward `angle` degrees, lifts its label in Z by 0.45 r
        // and uses r as the text. For example, r = 4 at 45° ends at about (cx + 2.83, cy + 2.83).
        void radius(string id, string title, double cx, double cy, double r, double angle)
        {
            var rad = angle * Math.PI / 180;
            line(id, title, (cx, cy, 0), (cx + r * Math.Cos(rad), cy + r * Math.Sin(rad), 0), (0, 0, r * .45), Mm(r));
        }
        Vector3 p(double x, double y, double z) => map.Point(x, y, z);
        // Only screw mounts have hole dimensions. The pair gives hole spacing in X and Y, and the
        // title carries the minimum hole clearance.
        void mountDimensions()
        {
            if (mount != "screw") return;
            AddLinePair(items, references, p,
                UiTexts["Template.Dim.Group.Mount"], "mount.holeX",
                (m["hole.left"], m["hole.bottom"], zf), (m["hole.right"], m["hole.bottom"], zf), (0, -gap, 0),
                UiTexts.Format("DoorSign.Dim.MountTitle", Mm(m.GetValueOrDefault("hole.minClear"))),
                "mount.holeY", (m["hole.left"], m["hole.bottom"], zf), (m["hole.left"], m["hole.top"], zf), (gap, 0, 0), null);
            // The offset line runs from a point 10 mm left of and below the bottom-left hole to
            // that hole.
            line("mount.offset", UiTexts["DoorSign.Dim.MountOffset"], (m["hole.left"] - 10, m["hole.bottom"] - 10, zf),
                (m["hole.left"], m["hole.bottom"], zf), (-gap * 1.2, -gap * 1.2, 0), null);
        }
        // The thickness is measured 1 mm inside the right plate edge at mid-height, from the front
        // face to the back face, and labelled zf − zb.
        void thicknessDimensions()
            => line("thk.panel", UiTexts["DoorSign.Dim.PanelThickness"], (pr - 1, (pb+pt)/2, zf), (pr-1, (pb+pt)/2, zb), (gap, 0, -gap), Mm(zf-zb));
        string title;
        switch (group)
        {
        case "mount":
            title = mount == "screw"
                ? UiTexts.Format("DoorSign.Dim.MountTitle", Mm(m.GetValueOrDefault("hole.minClear")))
                : UiTexts["Template.Dim.Group.Mount"];
            mountDimensions();
            break;
        // "deco" is honoured only for the deco shape. Other shapes fall to the default branch, and
        // the returned group is then reported as "main".
        case "deco" when shape == "deco":
            title = UiTexts["Template.Dim.Group.Deco"];
            line("deco.plateW", UiTexts["DoorSign.Dim.PlateWidth"], (pl, pb, zf), (pr, pb, zf), (0, -gap, 0), Mm(pr - pl));
            line("deco.plateH", UiTexts["DoorSign.Dim.PlateHeight"], (pr, pb, zf), (pr, pt, zf), (gap, 0, 0), Mm(pt - pb));
            // The top piece is dimensioned only when its height was measured. Its width is centred
            // on x = 0, so it spans ±topW/2.
            if (m.ContainsKey("deco.topH"))
            {
                line("deco.total", UiTexts["DoorSign.Dim.TotalWithTop"], (el, eb, zf), (el, et, zf), (-gap, 0, 0), Mm(et - eb));
                line("deco.topH", UiTexts["DoorSign.Dim.TopOverhang"], (m["deco.topW"] / 2 + 2, pt, zf), (m["deco.topW"] / 2 + 2, et, zf), (gap * 0.6, 0, 0), Mm(et-pt));
                line("deco.topW", UiTexts["DoorSign.Dim.TopWidth"], (-m["deco.topW"] / 2, et, zf), (m["deco.topW"] / 2, et, zf), (0, gap * 0.7, 0), Mm(m["deco.topW"]));
            }
            // The side band is measured from pr − ls to pr − 0.8, so its label is ls − 0.8.
            if (m.TryGetValue("deco.sideW", out var ls))
                line("deco.sideW", UiTexts["DoorSign.Panel.DecoSide"], (pr - ls, pb + 1, zf),
                    (pr - .8, pb + 1, zf), (0, -gap * .45, 0), Mm(ls - .8));
            break;
        case "thickness":
            title = UiTexts["Template.Dim.Group.Thickness"];
            thicknessDimensions();
            break;
        default:
            title = UiTexts["Template.Dim.Group.Main"];
            if (shape == "circle")
            {
                // The diameter spans the plate's horizontal centre line. Its offset pushes it
                // below the circle by half the height plus the gap.
                line("main.d", UiTexts["TemplateUi.Design.DoorSign.Field.diameter"],
                    (pl, (pb+pt)/2, zf), (pr, (pb+pt)/2, zf),
                    (0, -(pt-pb)/2-gap, 0), Mm(pr-pl));
            }
            else
            {
                // A 0.01 tolerance stops rounding noise from counting as an envelope larger than
                // the plate. When it is larger, plate-specific labels tell the plate size apart
                // from the total.
                var envelopeLarger = er-el > pr-pl + .01 || et-eb > pt-pb + .01;
                line("main.w", UiTexts[envelopeLarger ? "DoorSign.Dim.PlateWidth" : "Nameplate.Dim.Width"],
                    (pl, pb, zf), (pr, pb, zf), (0, -gap, 0), Mm(pr-pl));
                line("main.h", UiTexts[envelopeLarger ? "DoorSign.Dim.PlateHeight" : "Nameplate.Dim.Height"],
                    (pr, pb, zf), (pr, pt, zf), (gap, 0, 0), Mm(pt-pb));
            }
            var hasTop = shape == "deco" && m.ContainsKey("deco.topH");
            // An overall height is added only when the envelope is taller than the plate. Its
            // label depends on the case: knob mounts, a deco top, or a plain envelope.
            if (et - eb > pt - pb + .01)
                line("main.total",
                    UiTexts[mount == "knob" ? "DoorSign.Dim.OverallHeight" : hasTop ? "DoorSign.Dim.TotalWithTop" : "Nameplate.Dim.EnvelopeHeight"],
                    (el, eb, zf), (el, et, zf), (-gap, 0, 0), Mm(et - eb));
            // The knob's through-hole radius is drawn at 45° from the ring centre, which lies on x
            // = 0.
            if (mount == "knob")
                radius("main.dh", UiTexts["DoorSign.Dim.ThroughHole"], 0, m["ring.cy"], m["ring.r"], 45);
            break;
        }
        return new ViewportDimensionSet(itemId, group == "deco" && shape != "deco" ? "main" : group, title,
            items, references, null);
    }
    /// <summary>
    /// Builds the one-line summary "shape · mount · face mode · vN". Any face mode other than front
    /// or same is shown as separate faces.
    /// </summary>
    internal static string DoorSignDetail(CadPartSetTemplateInstance instance)
    {
        var p = instance.Parameters;
        var mode = DoorSignParameterResolver.EffectiveFaceMode(p) switch
        {
            "front" => "TemplateUi.Design.DoorSign.Choice.faceMode.front",
            "same" => "TemplateUi.Design.DeskPlate.Choice.faceMode.same",
            _ => "DoorSign.Card.FacesSeparate",
        };
        return $"{DoorShapeName(DoorSignParameterResolver.EffectiveShape(p))} · {MountName(DoorSignParameterResolver.E(p, "mount"))} · {UiTexts[mode]} · v{instance.ResultVersion}";
    }
    /// <summary>
    /// Builds the card for one door-sign item. Commands set to null disable their buttons, and the
    /// fifth argument gives the reason the edit button is disabled.
    /// </summary>
    private DeskPlateItemCardViewModel DoorSignItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        var blocked = _session.GetPartSetBlockReason(instance.InstanceId) is { } reason ? PartSetBlockText(reason, "B-LOCKED-MEMBER") : null;
        var rows = new List<DeskPlateLine> { new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("DoorSign.Card.SourceValue", PurposeName(DoorSignParameterResolver.E(instance.Parameters, "purpose"))), "Design.DoorSign.Card.Source"), new(CadTexts["DoorSign.Rules.Structure"], DoorSignDetail(instance), "Design.DoorSign.Card.Structure") };
        rows.AddRange(DoorSignSummaryLines(instance));
        // Shows the first 8 hex digits of the item id.
        rows.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.DoorSign.Card.ItemId"));
        // Editing is offered only when the instance is not blocked and no template settings
        // session is open. The other actions depend only on whether the formal document may be
        // modified.
        var idle = blocked is null && !IsTemplateSettingsOpen;
        return new()
        {
            Title = CadTexts.Format("DoorSign.Card.Title", instance.SuiteName),
            Lines = rows,
            Notices = blocked is null ? [] : [new(PpNoticeKind.Warning, blocked, "Design.DoorSign.Card.Blocked")],
            PrimaryActions =
            [
                new(CadTexts["Template.Card.EditTemplate"], idle ? new AsyncRelayCommand(() => EditDoorSignAsync(instance)) : null, "Design.DoorSign.Card.EditTemplate", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
                new(CadTexts["DoorSign.Card.Output"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null, "Design.DoorSign.Card.Output", "soft"),
            ],
            SuiteActions =
            [
                new(CadTexts["DoorSign.Card.Copy"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDoorSignActionAsync("copy", instance, item.Id)) : null, "Design.DoorSign.Card.Copy", "ghost"),
                new(CadTexts["DeskPlate.Card.CopyMemberConfirm"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDoorSignActionAsync("copy-geometry", instance, item.Id)) : null, "Design.DoorSign.Card.CopyGeometry", "ghost"),
                new(CadTexts["DoorSign.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDoorSignActionAsync("detach", instance, item.Id)) : null, "Design.DoorSign.Card.Detach", "ghost"),
                new(CadTexts["Template.Card.Delete"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDoorSignActionAsync("delete", instance, item.Id)) : null, "Design.DoorSign.Card.Delete", "danger"),
            ],
        };
    }
    /// <summary>
    /// Returns true when `action` may proceed. That holds when no edit of this instance is open or
    /// the edit can output; otherwise the user may revert first.
    /// </summary>
    private async Task<bool> EnsureDoorSignReadyAsync(Guid instanceId, string action)
    {
        var edit = _doorEdit;
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput) return true;
        var choice = await DeskPlateDialog.AskAsync(CadTexts["DoorSign.Card.NotReadyTitle"],
            CadTexts.Format("DoorSign.Card.NotReadyBody", action), "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"], [("revert", edit.Committed is null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]);
        if (!string.Equals(choice, "revert", StringComparison.Ordinal)) return false;
        // With nothing committed, reverting means discarding the preview. The edit closes and the
        // action is still cancelled.
        if (edit.Committed is null)
        {
            CloseDoorSign();
            return false;
        }
        RevertDoorSignToCommitted();
        // After a revert, the result follows the restored edit's readiness. It is true if the
        // revert closed the edit.
        return _doorEdit?.CanOutput ?? true;
    }
    /// <summary>
    /// Runs one card action after the readiness check. Refreshes happen only on success, because a
    /// declined dialog returns before them.
    /// </summary>
    private async Task RunDoorSignActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // Picks the wording that names the pending action inside the not-ready dialog. Any
            // action other than delete or detach uses the copy text.
            if (!await EnsureDoorSignReadyAsync(instance.InstanceId, CadTexts[action switch { "delete" => "DoorSign.Card.Action.Delete", "detach" => "Template.Card.DetachConfirm", _ => "DeskPlate.Card.Action.Copy" }]))
                return;
            switch (action)
            {
            case "copy":
                var copied = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.DoorSign"]));
                // The copy's first output item becomes the selection.
                SelectDesignItems([copied.Outputs[0].ItemId]);
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("DoorSign.Card.Copied", copied.SuiteName), false);
                break;
            case "copy-geometry":
                var geometryId = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                SelectDesignItems([geometryId]);
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"), false);
                break;
            case "detach":
                if (await DeskPlateDialog.AskAsync(CadTexts["DoorSign.Card.DetachTitle"],
                    CadTexts.Format("DoorSign.Card.DetachBody", instance.SuiteName), "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                    return;
                // An open edit of this instance is closed before the instance is detached.
                if (_doorEdit?.InstanceId == instance.InstanceId) CloseDoorSign();
                await _session.DetachPartSetAsync(instance.InstanceId);
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("DoorSign.Card.Detached"), false);
                break;
            case "delete":
                if (await DeskPlateDialog.AskAsync(CadTexts["DoorSign.Card.DeleteTitle"],
                    CadTexts.Format("DoorSign.Card.DeleteBody", instance.SuiteName), "delete", CadTexts["DoorSign.Card.DeleteTitle"], []) != "delete")
                    return;
                // The edit is closed before deletion, and the selection is cleared afterwards
                // because the deleted item can no longer be selected.
                if (_doorEdit?.InstanceId == instance.InstanceId) CloseDoorSign();
                await _session.DeletePartSetAsync(instance.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("DoorSign.Card.Deleted"), false);
                break;
            }
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)), false);
        }
    }
    /// <summary>
    /// Creates blocks lazily and caches them by id, with "door." prefixed to the key.
    /// </summary>
    private DeskPlateBlockViewModel DoorBlock(string id) => _doorBlocks.TryGetValue(id, out var block) ? block : _doorBlocks[id] = new("door." + id);
    /// <summary>
    /// Replaces the block's notices with this single message.
    /// </summary>
    private DeskPlateBlockViewModel DoorNote(string id, PpNoticeKind kind, string message)
    {
        var block = DoorBlock(id);
        block.Notices = [new(kind, message, "Design.DoorSign.Note." + id)];
        return block;
    }
    private static string Mm(double value) => DoorSignParameterResolver.F(value);
    /// <summary>
    /// Uses the localized choice text for the shape, falling back to the geometry's own shape name.
    /// </summary>
    private static string DoorShapeName(string shape) => TemplateUiText.Resolve(TemplateUiText.ChoiceKey("Design.DoorSign", "shape", shape), DoorSignGeometry.ShapeName(shape));
}
