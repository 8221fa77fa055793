/*
 * Builds the pen holder's item card and summary text, runs the card's suite actions, and refreshes
 * the pen holder settings panel header for the open template edit session. The item card and the
 * settings panel both draw on PenHolderParameterResolver for the evaluated model and on the
 * instance's measured envelope for sizes. Every action first passes through
 * EnsurePenHolderReadyAsync, which can revert or close the open edit session. After a successful
 * action, the action method redraws the object tree, preview, card and viewport. The panel refresh
 * rebuilds the header chips and then calls the block refreshers in a fixed order.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

  /// <summary>
  /// Puts together the card for one pen holder item: a source line, a structure line, the summary
  /// lines and a short item id, plus warning and info notices and two groups of actions whose
  /// commands are set only when their conditions hold.
  /// </summary>
  private DeskPlateItemCardViewModel PenHolderItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
  {
    string blocked;
    // A non-null reason means the session blocks this part set, and it becomes the warning text
    // for the card.
    string reason = _session.GetPartSetBlockReason(instance.InstanceId);
    blocked = ((reason != null) ? (PartSetBlockText(reason, "B-LOCKED-MEMBER")) : null);
    List<DeskPlateLine> lines = [new DeskPlateLine(CadTexts["DeskPlate.Card.Source"], CadTexts["PenHolder.Card.SourceValue"], "Design.PenHolder.Card.Source"), new DeskPlateLine(CadTexts["DoorSign.Rules.Structure"], PenHolderDetail(instance), "Design.PenHolder.Card.Structure")];
    lines.AddRange(PenHolderSummaryLines(instance));
    // The "N" format gives 32 hex digits with no hyphens, so the card shows only the first 8 of
    // them.
    lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.PenHolder.Card.ItemId"));
    // Editing also needs the template settings panel to be closed, so opening a second editor from
    // the card is not possible.
    bool canEdit = blocked == null && !IsTemplateSettingsOpen;
    var notices = new List<DeskPlateNotice>();
    if (blocked != null) notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, blocked, "Design.PenHolder.Card.Blocked"));
    // Outlines whose font is unavailable give one info notice per font family, so three outlines
    // in the same missing family produce a single notice.
    foreach (TemplateTextOutline outline in instance.TextOutlines.Values.Where((TemplateTextOutline o) => !FontAvailable(o)).DistinctBy((TemplateTextOutline o) => o.Font.Family))
      notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("PenHolder.Card.FontMissing", outline.Font.Family), "Design.PenHolder.Card.FontMissing"));
    // Edit needs canEdit, while output and every suite action need CanModifyFormalDocument; the
    // edit action shows the block reason or a finish-session hint as its extra text.
    return new DeskPlateItemCardViewModel
    {
      Title = CadTexts.Format("PenHolder.Card.Title", instance.SuiteName),
      Lines = lines,
      Notices = notices,
      PrimaryActions =
      [
        new DeskPlateAction(CadTexts["Template.Card.EditTemplate"], canEdit ? new AsyncRelayCommand(() => EditPenHolderAsync(instance)) : null, "Design.PenHolder.Card.EditTemplate", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
        new DeskPlateAction(CadTexts["PenHolder.Card.Output"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null, "Design.PenHolder.Card.Output", "soft")
      ],
      SuiteActions =
      [
        new DeskPlateAction(CadTexts["PenHolder.Card.Copy"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPenHolderActionAsync("copy", instance, item.Id)) : null, "Design.PenHolder.Card.Copy", "ghost"),
        new DeskPlateAction(CadTexts["DeskPlate.Card.CopyMemberConfirm"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPenHolderActionAsync("copy-geometry", instance, item.Id)) : null, "Design.PenHolder.Card.CopyGeometry", "ghost"),
        new DeskPlateAction(CadTexts["DoorSign.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPenHolderActionAsync("detach", instance, item.Id)) : null, "Design.PenHolder.Card.Detach", "ghost"),
        new DeskPlateAction(CadTexts["Template.Card.Delete"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPenHolderActionAsync("delete", instance, item.Id)) : null, "Design.PenHolder.Card.Delete", "danger")
      ]
    };
  }
  /// <summary>
  /// Returns true when the action may go ahead. That is the case when no edit session is open, when
  /// the open session is for another instance, or when the session can already produce output.
  /// </summary>
  private async Task<bool> EnsurePenHolderReadyAsync(Guid instanceId, string action)
  {
    TemplateEditSession<CadPartSetTemplateInstance> edit = _penEdit;
    if (edit == null || edit.InstanceId != instanceId || edit.CanOutput)
      return true;
    // The user picks between continue and revert; any answer other than "revert" stops the action
    // by returning false. The revert label names the committed version when one exists.
    if (await DeskPlateDialog.AskAsync(CadTexts["PenHolder.Card.NotReadyTitle"], CadTexts.Format("PenHolder.Card.NotReadyBody", action), "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"], [("revert", edit.Committed == null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]) != "revert")
      return false;
    // With nothing committed there is nothing to revert to, so the editor is closed and the action
    // is still cancelled.
    if (edit.Committed == null)
    {
      ClosePenHolder();
      return false;
    }
    RevertPenHolderToCommitted();
    // After the revert the session may be gone; null then counts as ready.
    return _penEdit?.CanOutput ?? true;
  }
  /// <summary>
  /// Runs a copy, geometry copy, detach or delete for the set that owns the item. The readiness
  /// check is shared by all of them, and the shared refresh runs only when a branch reaches its
  /// break.
  /// </summary>
  private async Task RunPenHolderActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
  {
    try
    {
      // Picks the action word for the readiness dialog; both "copy" and "copy-geometry" fall
      // through to the copy label.
      if (!await EnsurePenHolderReadyAsync(instance.InstanceId, CadTexts[action switch
      {
        "delete" => "DoorSign.Card.Action.Delete",
        "detach" => "Template.Card.DetachConfirm",
        _ => "DeskPlate.Card.Action.Copy"
      }]))
        return;
      switch (action)
      {
        case "copy":
          {
            // The copy gets the next free set name built from the default pen holder name, and its
            // first output is selected afterwards.
            CadPartSetTemplateInstance copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.PenHolder"]));
            SelectDesignItems([copy.Outputs[0].ItemId]);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("PenHolder.Card.Copied", copy.SuiteName));
            break;
          }
        case "copy-geometry":
          {
            // Copies only this member as plain geometry and selects the new item id that the
            // session returns.
            SelectDesignItems([await _session.CopyPartSetMemberAsGeometryAsync(itemId)]);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
            break;
          }
        case "detach":
          // Detach and delete each ask again for confirmation; declining returns before the
          // refresh calls below.
          if (await DeskPlateDialog.AskAsync(CadTexts["DoorSign.Card.DetachTitle"], CadTexts.Format("PenHolder.Card.DetachBody", instance.SuiteName), "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach")
            return;
          // An editor open on this same instance is closed before the session detaches the set.
          if (_penEdit?.InstanceId == instance.InstanceId)
            ClosePenHolder();
          await _session.DetachPartSetAsync(instance.InstanceId);
          SetCadDisplayStatus(DesktopDisplayMessage.Resource("PenHolder.Card.Detached"));
          break;
        case "delete":
          if (await DeskPlateDialog.AskAsync(CadTexts["PenHolder.Card.DeleteTitle"], CadTexts.Format("PenHolder.Card.DeleteBody", instance.SuiteName), "delete", CadTexts["PenHolder.Card.DeleteTitle"], []) != "delete")
            return;
          // Same closing rule as detach, applied before deletion; the selection is cleared
          // afterwards.
          if (_penEdit?.InstanceId == instance.InstanceId)
            ClosePenHolder();
          await _session.DeletePartSetAsync(instance.InstanceId);
          ClearDesignItemSelection();
          SetCadDisplayStatus(DesktopDisplayMessage.Resource("PenHolder.Card.Deleted"));
          break;
      }
      // These refreshes run after every completed action so the tree, preview, card and viewport
      // show the new document state.
      RefreshObjectTree();
      SchedulePreviewRefresh(true);
      RefreshDeskPlateItemCard();
      RefreshViewportDimensions();
    }
    catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
    {
      // Only these three exception types are turned into a status message; any other exception
      // propagates to the caller.
      SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
    }
  }
  /// <summary>
  /// Returns the cached block for an id, creating and storing it with a "pen."-prefixed key on
  /// first use, so repeated calls give the same instance.
  /// </summary>
  private DeskPlateBlockViewModel PenBlock(string id)
  {
    if (!_penBlocks.TryGetValue(id, out var line))
    {
      return _penBlocks[id] = new DeskPlateBlockViewModel("pen." + id);
    }
    return line;
  }
  /// <summary>
  /// Turns the cached block into a note: its lines are cleared and it holds exactly one notice
  /// whose automation id includes the block id.
  /// </summary>
  private DeskPlateBlockViewModel PenNote(string id, PpNoticeKind kind, string message) { var block = PenBlock(id); block.Lines = Array.Empty<DeskPlateLine>(); block.Notices = [new DeskPlateNotice(kind, message, $"Design.PenHolder.Note.{id}")]; return block; }
  /// <summary>
  /// Rounds to two decimals before formatting, so 12.3456 is shown from 12.35.
  /// </summary>
  private static string PenMm(double value) => PenHolderParameterResolver.F(Math.Round(value, 2));
  private static string PenT2(double x, double y) => $"{PenMm(x)} × {PenMm(y)}";
  /// <summary>
  /// Only the three-value form appends the unit; callers of PenT2 add " mm" themselves where they
  /// want it.
  /// </summary>
  private static string PenT3(double x, double y, double z) => $"{PenMm(x)} × {PenMm(y)} × {PenMm(z)} mm";
  internal static string PenHolderDetail(CadPartSetTemplateInstance instance)
  {
    string structure = PenHolderParameterResolver.Structure(instance.Parameters);
    // Structure "S01" is described by its shape name, and every other structure by its number of
    // cells.
    string text = ((structure == "S01") ? PenHolderShapeName(PenHolderParameterResolver.E(instance.Parameters, "shape")) : UiTexts.Format("PenHolder.Panel.CellCount", PenHolderParameterResolver.CellIds(instance.Parameters).Count));
    // Gives text such as "structure name · cell count text · v3", where the last part is the
    // instance's result version.
    return $"{PenHolderStructureName(structure)} · {text} · v{instance.ResultVersion}";
  }
  private static string PenOutlineText(PenHolderModel model)
  {
    // Circle shows only W, hex shows S and W, and any other shape shows W × D in mm.
    return model.Shape switch
    {
      "circle" => UiTexts.Format("PenHolder.Panel.OutlineCircle", PenMm(model.W)),
      "hex" => UiTexts.Format("PenHolder.Panel.OutlineHex", PenMm(model.S), PenMm(model.W)),
      _ => PenT2(model.W, model.D) + " mm",
    };
  }
  private static string PenEnvelopeSources(System.Collections.Generic.IReadOnlyDictionary<string, string> sources)
  {
    // Sides whose source is "body" or "wall" are left out, and each remaining side is shown with
    // its side name and source kind.
    string[] array = sources.Where(p => p.Value != "body" && p.Value != "wall").Select(p => UiTexts.Format("PenHolder.Panel.Source", UiTexts["PenHolder.Panel.Side." + p.Key], UiTexts["PenHolder.Panel.SourceKind." + p.Value])).ToArray();
    // If every side came from the body or a wall, one generic body text is shown instead of an
    // empty list.
    return array.Length == 0 ? UiTexts["PenHolder.Panel.SourceBody"] : string.Join(UiTexts["Template.Host.ListSeparator"], array);
  }
  internal IReadOnlyList<DeskPlateLine> PenHolderSummaryLines(CadPartSetTemplateInstance shown)
  {
    // The body outline, heights and regions come from the evaluated parameters, but the envelope
    // sizes come from the instance's measurements.
    PenHolderModel evaluated = PenHolderParameterResolver.Evaluate(shown.Parameters);
    // A missing measurement key reads as 0, which then also counts as within the limits below.
    double exactX = shown.Measurements.GetValueOrDefault("env.x"), exactY = shown.Measurements.GetValueOrDefault("env.y"), exactZ = shown.Measurements.GetValueOrDefault("env.z");
    // Without an envelope the source dictionary stays empty, so the sources line falls back to the
    // body text.
    System.Collections.Generic.Dictionary<string, string> sources = evaluated.Envelope is { } envelope ? envelope.Sources.ToDictionary(p => p.Key, p => p.Value) : new System.Collections.Generic.Dictionary<string, string>();
    // The default-size line passes when every axis is at most 90 mm, with a 1e-6 tolerance for
    // rounding.
    return
    [
      new DeskPlateLine(CadTexts["PenHolder.Panel.Body"], PenOutlineText(evaluated), "Design.PenHolder.Summary.Body"),
      new DeskPlateLine(CadTexts["PenHolder.Panel.Envelope"], CadTexts.Format("PenHolder.Panel.EnvelopeValue", PenT3(exactX, exactY, exactZ), shown.ResultVersion), "Design.PenHolder.Summary.Envelope"),
      new DeskPlateLine(CadTexts["PenHolder.Panel.EnvelopeSources"], PenEnvelopeSources(sources), "Design.PenHolder.Summary.Sources"),
      new DeskPlateLine(CadTexts["PenHolder.Panel.Heights"], CadTexts.Format("PenHolder.Panel.HeightsValue", PenMm(evaluated.H), PenMm(evaluated.TotalHeight)), "Design.PenHolder.Summary.Heights"),
      new DeskPlateLine(CadTexts["PenHolder.Panel.Regions"], string.Join(CadTexts["Template.Host.ListSeparator"], evaluated.Cells.Select(c => CadTexts.Format("PenHolder.Panel.RegionItem", c.Id, PenT2(c.Width, c.Depth), PenMm(c.Height)))), "Design.PenHolder.Summary.Regions"),
      new DeskPlateLine(CadTexts["PenHolder.Panel.Judge.Model"], CadTexts["PenHolder.Panel.Judge.ModelYes"], "Design.PenHolder.Summary.Model"),
      new DeskPlateLine(CadTexts["PenHolder.Panel.Judge.Default"], new[] { exactX, exactY, exactZ }.All(v => v <= 90.000001d) ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes", PenHolderParameterResolver.F(90d)) : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver", PenHolderParameterResolver.F(90d)), "Design.PenHolder.Summary.Default"),
      new DeskPlateLine(CadTexts["PenHolder.Panel.Judge.Device"], PenDeviceText(exactX, exactY, exactZ), "Design.PenHolder.Summary.Device"),
      new DeskPlateLine(CadTexts["DeskPlate.Summary.Count"], CadTexts["PenHolder.Summary.CountValue"], "Design.PenHolder.Summary.Count")
    ];
  }
  private string PenDeviceText(double x, double y, double z)
  {
    // Checks the measured size against the preview printer's build volume, axis by axis.
    BuildVolume build = _previewBuildVolume;
    double[] excess = [x - build.Width, y - build.Depth, z - build.Height];
    string printer = PreviewPrinterDisplayName;
    // Each axis must stay within the build volume plus a tolerance of 1e-6 for the size to count
    // as fitting.
    if (excess.All(v => v <= 0.000001d))
      return CadTexts.Format("PenHolder.Panel.Judge.DeviceFits", printer, PenHolderParameterResolver.F(build.Width), PenHolderParameterResolver.F(build.Depth), PenHolderParameterResolver.F(build.Height));
    string[] axes = [CadTexts["PenHolder.Panel.Axis.W"], CadTexts["PenHolder.Panel.Axis.D"], CadTexts["PenHolder.Panel.Axis.H"]];
    // Lists only the axes that are over; for example, x = 120 against a width of 100 gives an
    // excess of 20 on the W axis, while axes that fit are left out.
    string over = string.Join(CadTexts["Template.Host.ListSeparator"], excess.Select((v, i) => new { v, i }).Where(p => p.v > 0.000001d).Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess", axes[p.i], PenMm(p.v))));
    return CadTexts.Format("PenHolder.Panel.Judge.DeviceOver", printer, PenHolderParameterResolver.F(build.Width), PenHolderParameterResolver.F(build.Depth), PenHolderParameterResolver.F(build.Height), over);
  }
  private void RefreshPenHolderPanel()
  {
    // Redraws only while the pen holder panel is the one being shown as TemplateSettings and an
    // edit session exists.
    TemplateSettingsViewModel panel = _penPanel;
    if (panel == null || panel != TemplateSettings) return;
    TemplateEditSession<CadPartSetTemplateInstance> edit = _penEdit;
    if (edit == null) return;
    Dictionary<string, TemplateParameterValue> values = PenHolderValues();
    PenHolderModel model = PenHolderParameterResolver.Evaluate(values);
    // Prefers the latest build result and falls back to the committed instance; both may be null,
    // which selects the no-result summary.
    CadPartSetTemplateInstance shown = _penResult ?? edit.Committed;
    // A blocked session overrides every edit state; a draft with errors reads as uncommitted, and
    // a clean draft or a stale one reads as pending.
    string label = CadTexts[(_penBlocked != null) ? "DeskPlate.State.Blocked" : edit.State switch
    {
      TemplateEditState.Building => "DeskPlate.State.Building",
      TemplateEditState.Invalid => "Template.Host.State.Invalid",
      TemplateEditState.Draft => (edit.DraftErrors.Count > 0) ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
      TemplateEditState.Stale => "DeskPlate.State.Pending",
      _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed"
    }];
    _penHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
    _penHeader.SuiteLine = CadTexts.Format("DoorSign.Panel.SuiteLine", _penName, PenHolderStructureName(model.Structure), (model.Structure == "S01") ? PenHolderShapeName(model.Shape) : CadTexts.Format("PenHolder.Panel.CellCount", PenHolderParameterResolver.CellIds(values).Count));
    _penHeader.SummaryLine = ((shown != null) ? CadTexts.Format("PenHolder.Panel.HeaderSummary", PenOutlineText(PenHolderParameterResolver.Evaluate(shown.Parameters)), PenT3(shown.Measurements.GetValueOrDefault("env.x"), shown.Measurements.GetValueOrDefault("env.y"), shown.Measurements.GetValueOrDefault("env.z")), shown.ResultVersion, label) : CadTexts.Format("DeskPlate.Header.NoResult", label));
    // The member chips are rebuilt from scratch on each refresh; the body chip always jumps to the
    // "style" tab.
    _penHeader.Members.Clear();
    _penHeader.Members.Add(new DeskPlateChip(CadTexts["PenHolder.Member.Body"], "", "Design.PenHolder.Member.body", new RelayCommand(() =>
    {
      TemplateSettingsViewModel penPanel = _penPanel;
      if (penPanel != null)
      {
        penPanel.SelectedTab = penPanel.Tabs.First((TemplateSettingsTabViewModel t) => t.Id == "style");
      }
    }), false));
    string path = _penRegion;
    // The region chip appears only when a region is selected and the structure is not S01, and it
    // jumps to the "cells" tab.
    if (path != null && model.Structure != "S01")
      _penHeader.Members.Add(new DeskPlateChip(CadTexts.Format("PenHolder.Panel.RegionChip", path), "", "Design.PenHolder.Member.region", new RelayCommand(() =>
      {
        TemplateSettingsViewModel penPanel = _penPanel;
        if (penPanel != null)
        {
          penPanel.SelectedTab = penPanel.Tabs.First((TemplateSettingsTabViewModel t) => t.Id == "cells");
        }
      }), false));
    // NotifyMembers runs after the rebuild, once the chips are in place.
    _penHeader.NotifyMembers();
    panel.HeaderContent = _penHeader;
    // The issue and block refreshers receive the same values, model and shown result that were
    // computed above, so the header and every block show one state.
    RefreshPenHolderIssues(panel, values, model, edit);
    RefreshPenHolderStyleBlocks(panel, values, model, shown);
    RefreshPenHolderCellBlocks(panel, values, model, shown);
    RefreshPenHolderLookBlocks(panel, values, model, shown);
  }
}
