/*
 * Runs card actions on a desk-tray suite through the session and fills the desk-tray settings
 * panel. The panel is filled from two sources: the resolver's evaluation of the current parameter
 * values and the measurements stored on a built or committed instance. RefreshDeskTrayPanel is the
 * entry point. It evaluates the current values once and picks the latest result, else the
 * committed instance, as the shown tray. It then passes these to the header, issue, shape, zone
 * and deco refreshers in a fixed order. Blocks are cached by id through TrayBlock, so repeated
 * refreshes update the same block view models instead of creating new ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;

// Desk-tray tab: card actions, the section header, the issue/fix overview and
// the shape/size blocks of the tray settings panel.
namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Latest built result of the open edit; when set, the panel prefers it over the committed
        /// instance as the tray it shows.
        /// </summary>
        private CadPartSetTemplateInstance? _trayResult;
        /// <summary>
        /// Any non-null value makes the state label read Blocked, whatever the edit state is.
        /// </summary>
        private string? _trayBlocked;
        /// <summary>
        /// Last geometry failure: the field it belongs to, if any, and a message built only when
        /// the issues block is refreshed.
        /// </summary>
        private (string? Field, Func<string> Message)? _trayFailure;
        /// <summary>
        /// Shape for which the layout choice options were last built; it starts null, so the first
        /// panel refresh always builds them.
        /// </summary>
        private string? _trayLayoutOptionsShape;

        /// <summary>
        /// Runs a card action (copy, copy as geometry, detach, delete) on a
        /// desk-tray suite.
        /// </summary>
        private async Task RunDeskTrayActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
        {
            // Only invalid-operation, invalid-data and argument exceptions become a failure
            // status; any other exception propagates to the caller.
            try
            {
                var guid = instance.InstanceId;
                var texts = CadTexts;
                // The readiness check gets a caption chosen by action: delete and detach have
                // their own texts, while copy, copy-geometry and any other action use the copy
                // text. A false result ends the action with no session call and no refresh.
                if (!await EnsureDeskTrayReadyAsync(guid, texts[action switch
                {
                    "delete" => "DoorSign.Card.Action.Delete",
                    "detach" => "Template.Card.DetachConfirm",
                    _ => "DeskPlate.Card.Action.Copy"
                }]))
                    return;
                switch (action)
                {
                    case "copy":
                        // The copy is named with the session's next free part-set name based on
                        // the default tray name, and its first output item is selected.
                        var copy = await _session.CopyPartSetAsync(instance.InstanceId,
                            _session.NextPartSetName(CadTexts["Template.DefaultName.DeskTray"]));
                        SelectDesignItems(new[] { copy.Outputs[0].ItemId });
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskTray.Card.Copied",
                            copy.SuiteName), false);
                        break;
                    case "copy-geometry":
                        // Copies only the one member given by itemId as plain geometry, not the
                        // whole suite, and selects the new item.
                        var geometry = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                        SelectDesignItems(new[] { geometry });
                        SetCadDisplayStatus(
                            DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"),
                            false);
                        break;
                    case "detach":
                        // The dialog returns the chosen key; a cancel or any other answer leaves
                        // the method before the detach and the refreshes.
                        if (await DeskPlateDialog.AskAsync(CadTexts["DoorSign.Card.DetachTitle"],
                                CadTexts.Format("DeskTray.Card.DetachBody", instance.SuiteName),
                                "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                            return;
                        // Only an editor bound to this same instance is closed; an editor open on
                        // another tray stays open.
                        if (_trayEdit?.InstanceId == instance.InstanceId)
                            CloseDeskTray();
                        // Close first, then the shared detach.
                        await _session.DetachPartSetAsync(instance.InstanceId);
                        SetCadDisplayStatus(
                            DesktopDisplayMessage.Resource("DeskTray.Card.Detached"),
                            false);
                        break;
                    case "delete":
                        // The confirm button reuses the delete title text as its label.
                        if (await DeskPlateDialog.AskAsync(CadTexts["DeskTray.Card.DeleteTitle"],
                                CadTexts.Format("DeskTray.Card.DeleteBody", instance.SuiteName),
                                "delete", CadTexts["DeskTray.Card.DeleteTitle"], []) != "delete")
                            return;
                        if (_trayEdit?.InstanceId == instance.InstanceId)
                            CloseDeskTray();
                        await _session.DeletePartSetAsync(instance.InstanceId);
                        // Selection is cleared because the deleted suite's items no longer exist.
                        ClearDesignItemSelection();
                        SetCadDisplayStatus(
                            DesktopDisplayMessage.Resource("DeskTray.Card.Deleted"),
                            false);
                        break;
                }
                // Every action that gets past its dialog ends here. An unknown action string also
                // lands here with no session call, so it only refreshes the tree, preview, card
                // and viewport dimensions.
                RefreshObjectTree();
                SchedulePreviewRefresh(true);
                RefreshDeskPlateItemCard();
                RefreshViewportDimensions();
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
            {
                // The exception becomes a readable message inside the generic operation-failed
                // status.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    DesktopErrorPresentation.CreateMessage(ex)), false);
            }
        }

        /// <summary>Existing block by id, or create one id-keyed inside its section.</summary>
        private DeskPlateBlockViewModel TrayBlock(string id) =>
            _trayBlocks.TryGetValue(id, out var block)
                ? block
                : _trayBlocks[id] = new DeskPlateBlockViewModel("tray." + id);

        /// <summary>
        /// Replaces the cached block's notices with exactly one notice of the given kind; its
        /// automation id is built from the block id.
        /// </summary>
        private DeskPlateBlockViewModel TrayNote(string id, PpNoticeKind kind, string message)
        {
            var block = TrayBlock(id);
            block.Notices = [new DeskPlateNotice(kind, message, $"Design.DeskTray.Note.{id}")];
            return block;
        }

        /// <summary>Millimetres rounded to 0.01 in the resolver's number format.</summary>
        private static string TrayMm(double value) =>
            TorviNia.Core.Templates.DeskTrayParameterResolver.F(Math.Round(value, 2));

        /// <summary>
        /// Width × depth with no unit; callers append " mm" themselves. For example, 80.456 is
        /// first rounded to 80.46 and then formatted.
        /// </summary>
        private static string T2(double x, double y) => TrayMm(x) + " × " + TrayMm(y);
        /// <summary>
        /// Unlike T2, this one adds the mm unit, so callers pass the result on as it is.
        /// </summary>
        private static string T3(double x, double y, double z) =>
            $"{TrayMm(x)} × {TrayMm(y)} × {TrayMm(z)} mm";

        /// <summary>Card-detail one-liner: the tray's shape, layout and result version.</summary>
        internal static string DeskTrayDetail(CadPartSetTemplateInstance instance)
        {
            // Joins the display names of the shape and layout parameters with the result version,
            // in the form shape · layout · v followed by the number.
            return
                $"{DeskTrayShapeName(TorviNia.Core.Templates.DeskTrayParameterResolver.E(instance.Parameters, "shape"))}"
                + $" · {DeskTrayLayoutName(TorviNia.Core.Templates.DeskTrayParameterResolver.E(instance.Parameters, "layout"))}"
                + $" · v{instance.ResultVersion}";
        }

        /// <summary>Summary lines of a committed tray, read from its measurements.</summary>
        internal static IReadOnlyList<DeskPlateLine> DeskTraySummaryLines(CadPartSetTemplateInstance shown)
        {
            // The evaluated model supplies only the outline and zone counts. Every other size
            // comes from the stored measurements, and a missing measurement key reads as 0.
            var model = TorviNia.Core.Templates.DeskTrayParameterResolver.Evaluate(shown.Parameters);
            var measurements = shown.Measurements;
            var lines = new List<DeskPlateLine>
            {
                new DeskPlateLine(UiTexts["DeskTray.Panel.Outline"], OutlineText(model), "Design.DeskTray.Summary.Outline"),
                new DeskPlateLine(UiTexts["DeskTray.Panel.Opening"],
                    T2(measurements.GetValueOrDefault("open.w"), measurements.GetValueOrDefault("open.d")) + " mm",
                    "Design.DeskTray.Summary.Opening"),
                new DeskPlateLine(UiTexts["DeskTray.Panel.Floor"],
                    T2(measurements.GetValueOrDefault("floor.w"), measurements.GetValueOrDefault("floor.d")) + " mm",
                    "Design.DeskTray.Summary.Floor"),
                new DeskPlateLine(UiTexts["DeskTray.Panel.NetDepth"],
                    UiTexts.Format("DeskTray.Panel.NetDepthValue", TrayMm(measurements.GetValueOrDefault("net.depth"))),
                    "Design.DeskTray.Summary.NetDepth"),
                new DeskPlateLine(UiTexts["DeskTray.Panel.Envelope"],
                    UiTexts.Format("DeskTray.Panel.EnvelopeValue",
                        T3(measurements.GetValueOrDefault("env.x"),
                            measurements.GetValueOrDefault("env.y"),
                            measurements.GetValueOrDefault("env.z")),
                        shown.ResultVersion),
                    "Design.DeskTray.Summary.Envelope"),
            };
            // The front protrusion line appears only when the front.relief measurement is
            // positive. Its value is the outer front edge minus the mesh's lowest Y, clamped at 0.
            // For example, Y0 = 0 and mesh.minY = -3.5 give 3.5.
            if (measurements.GetValueOrDefault("front.relief") > 0)
                lines.Add(new DeskPlateLine(UiTexts["DeskTray.Panel.FrontProtrusion"],
                    UiTexts.Format("DeskTray.Panel.FrontProtrusionValue",
                        TrayMm(Math.Max(0, model.Outer.Y0 - measurements.GetValueOrDefault("mesh.minY")))),
                    "Design.DeskTray.Summary.Front"));
            // Zone and divider counts come from the model evaluated from the instance's
            // parameters.
            lines.Add(new DeskPlateLine(UiTexts["DeskTray.Panel.Zones"],
                UiTexts.Format("DeskTray.Panel.ZonesValue", DeskTrayLayoutName(model.LayoutId),
                    model.Zones.Count, model.Dividers.Count),
                "Design.DeskTray.Summary.Zones"));
            // The count line always shows the same fixed value text.
            lines.Add(new DeskPlateLine(UiTexts["DeskPlate.Summary.Count"], UiTexts["DeskTray.Summary.CountValue"],
                "Design.DeskTray.Summary.Count"));
            return lines;
        }

        /// <summary>Headline outline cell: a circle reads its diameter and height,
        /// a hex its across-flats span, vertex diameter and height, any other
        /// shape W × D × H.</summary>
        private static string OutlineText(
            TorviNia.Core.Templates.DeskTrayModel model) => model.Shape switch
        {
            "circle" => UiTexts.Format("DeskTray.Panel.OutlineCircle",
                TorviNia.Core.Templates.DeskTrayParameterResolver.F(model.W),
                TorviNia.Core.Templates.DeskTrayParameterResolver.F(model.H)),
            "hex" => UiTexts.Format("DeskTray.Panel.OutlineHex",
                TorviNia.Core.Templates.DeskTrayParameterResolver.F(model.S), TrayMm(model.W),
                TorviNia.Core.Templates.DeskTrayParameterResolver.F(model.H)),
            _ => T3(model.W, model.D, model.H)
        };

        private void RefreshDeskTrayPanel()
        {
            // Does nothing unless the tray panel exists, is the very settings panel now shown
            // (reference check) and an edit is open. A refresh while another template's panel is
            // shown leaves that panel untouched.
            if (_trayPanel is null || !ReferenceEquals(_trayPanel, TemplateSettings) || _trayEdit is null) return;
            // Every number the section shows comes from the resolver: the latest
            // result, else the committed instance.
            var results = DeskTrayValues();
            // The model is evaluated once here and handed to every block refresher, so all blocks
            // describe the same values.
            var model = TorviNia.Core.Templates.DeskTrayParameterResolver.Evaluate(results);
            // This stays null when there is neither a fresh result nor a committed instance; the
            // header and summary then fall back to their no-result forms.
            var shown = _trayResult ?? _trayEdit.Committed;
            var vm = _trayPanel;
            var texts = CadTexts;
            // Blocked takes priority over the edit state. A draft with errors reads Uncommitted,
            // while a draft without errors and a stale edit both read Pending. Any other state
            // reads Valid only if the current result is usable, else Failed.
            var state = texts[_trayBlocked is not null ? "DeskPlate.State.Blocked"
                : _trayEdit.State switch
                {
                    TemplateEditState.Building => "DeskPlate.State.Building",
                    TemplateEditState.Invalid => "Template.Host.State.Invalid",
                    TemplateEditState.Draft => _trayEdit.DraftErrors.Count > 0
                        ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                    TemplateEditState.Stale => "DeskPlate.State.Pending",
                    _ => _trayEdit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed"
                }];
            // The header summary reads the outline exactly as the panel outline cell does.
            _trayHeader.Phase = texts[_trayEdit.IsApplied
                ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
            // The suite line follows the current edited shape and layout, not the shown instance.
            _trayHeader.SuiteLine = texts.Format("DoorSign.Panel.SuiteLine", _trayName,
                DeskTrayShapeName(model.Shape),
                DeskTrayLayoutName(model.LayoutId));
            // The summary re-evaluates the shown instance's own parameters, so it can lag behind
            // unsaved edits. Without a shown instance it shows only the state.
            _trayHeader.SummaryLine = shown is null
                ? texts.Format("DeskPlate.Header.NoResult", state)
                : texts.Format("DeskTray.Panel.HeaderSummary",
                    OutlineText(TorviNia.Core.Templates.DeskTrayParameterResolver.Evaluate(shown.Parameters)),
                    T3(shown.Measurements.GetValueOrDefault("env.x"),
                        shown.Measurements.GetValueOrDefault("env.y"),
                        shown.Measurements.GetValueOrDefault("env.z")),
                    shown.ResultVersion, state);
            // The member chips are rebuilt on every refresh. The body chip is always present and
            // switches to the shape tab when used.
            _trayHeader.Members.Clear();
            _trayHeader.Members.Add(new DeskPlateChip(texts["DeskTray.Member.Body"], "",
                "Design.DeskTray.Member.body",
                new RelayCommand(() => { if (_trayPanel is { } p) p.SelectedTab = p.Tabs.First(t => t.Id == "shape"); }),
                true));
            // A region chip is added only when a region is set and the layout is not L01; it
            // switches to the zone tab.
            if (_trayRegion is { } region && model.LayoutId != "L01")
                _trayHeader.Members.Add(new DeskPlateChip(texts.Format("DeskTray.Panel.RegionChip", region), "",
                    "Design.DeskTray.Member.region", new RelayCommand(() =>
                    { if (_trayPanel is { } p) p.SelectedTab = p.Tabs.First(t => t.Id == "zone"); }), false));
            // A single notification is sent after the batch of clear and add calls.
            _trayHeader.NotifyMembers();
            vm.HeaderContent = _trayHeader;
            // The issues block comes first, then the shape, zone and deco blocks, all fed the same
            // values and model.
            RefreshDeskTrayIssues(vm, results, model);
            RefreshDeskTrayShapeBlocks(vm, results, model, shown);
            RefreshDeskTrayZoneBlocks(vm, results, model, shown);
            RefreshDeskTrayDecoBlocks(vm, results, model, shown);
            // The layout choice's options follow the current shape; they are
            // rebuilt only when the shape changes.
            if (_trayLayoutOptionsShape != model.Shape)
            {
                _trayLayoutOptionsShape = model.Shape;
                vm.Fields["layout"].RefreshGraphicOptions(TrayChoiceOptions(vm, vm.Fields["layout"]));
            }
        }

        private void RefreshDeskTrayIssues(TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            TorviNia.Core.Templates.DeskTrayModel model)
        {
            var notices = new List<DeskPlateNotice>();
            var actions = new List<DeskPlateAction>();
            // At most four resolver issues are shown, each as a danger notice naming the field it
            // belongs to.
            foreach (var issue in model.Issues.Take(4))
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, issue.ParameterId),
                        TemplateIssueText(vm, issue.Code, issue.Message)),
                    $"Design.DeskTray.Issue.{issue.Code}"));
            // The geometry failure is shown only when the resolver finds the values valid but the
            // edit state is Invalid. The failure message is built at this point.
            if (model.IsValid && _trayEdit?.State == TemplateEditState.Invalid && _trayFailure is { } failure)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, failure.Field), failure.Message()),
                    "Design.DeskTray.Issue.Geometry"));
                // A fix is offered only when the failure names a field whose view model has a
                // correction action. Its automation id swaps ':', '=' and ';' for dots, so
                // "set:frMode=none" becomes "set.frMode.none".
                if (failure.Field is not null && vm.Fields.TryGetValue(failure.Field, out var geometryField)
                    && geometryField.CorrectionAction is { } geometryFix)
                    actions.Add(new DeskPlateAction(DeskTrayFixLabel(geometryFix),
                        new RelayCommand(() => CorrectDeskTray(geometryFix)),
                        $"Design.DeskTray.Fix.Geometry.{geometryFix.Replace(':', '.').Replace('=', '.').Replace(';', '.')}"));
            }
            // Each resolver fix becomes a soft action. An incomplete fix gets the remaining count
            // appended to its label, and its remaining text is localized as the tooltip.
            foreach (var fix in TorviNia.Core.Templates.DeskTrayParameterResolver.Fixes(values, model))
                actions.Add(new DeskPlateAction(
                    TemplateIssueText(vm, "Fix." + fix.IssueCode, fix.Label)
                        + (fix.Complete ? "" : CadTexts.Format("DeskTray.Panel.FixIncomplete", fix.RemainingCount)),
                    new RelayCommand(() => CorrectDeskTray(fix.Action)),
                    $"Design.DeskTray.Fix.{fix.IssueCode}.{fix.Action.Replace(':', '.').Replace('=', '.').Replace(';', '.')}", "soft",
                    fix.Remaining is { } remaining ? vm.LocalizeAny(remaining) : ""));
            // Without notices the issues block is removed, even if fix actions exist. Otherwise
            // the caption says whether any fix is offered.
            if (notices.Count == 0) vm.SetBlock("issues", null);
            else
                vm.SetBlock("issues", new DeskPlateBlockViewModel("tray.issues")
                {
                    Caption = CadTexts[actions.Count > 0 ? "DeskTray.Panel.FixCaption" : "DeskTray.Panel.FixNone"],
                    Notices = notices, Actions = actions
                });
        }

        /// <summary>Readable label for a fix action token list.</summary>
        private string DeskTrayFixLabel(string action) => action switch
        {
            FontCoverCorrection => CadTexts["Template.Font.UseCoveringFont"],
            _ => string.Join(CadTexts["Template.Host.ListSeparator"], action.Replace("set:", "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(pair =>
            {
                // The token list loses every "set:" and is split on ';', and each pair is split at
                // its first '='. For example, "set:flHm=auto;frMode=none" yields the auto-height
                // and front-off texts joined by the list separator.
                var pieces = pair.Split('=', 2); var key = pieces[0]; var value = pieces.Length > 1 ? pieces[1] : "";
                // Unknown keys use the panel field's label if that field exists, else the
                // resolver's label for the key.
                string text = (key, value) switch
                {
                    ("flHm" or "frHm", "auto") => CadTexts["DeskTray.Panel.FixAutoHeight"],
                    ("frMode", "none") => CadTexts["DeskTray.Panel.FixFrontOff"],
                    ("flZone", _) => CadTexts.Format("DeskTray.Panel.FixFloorZone", value),
                    _ => CadTexts.Format("DeskTray.Panel.FixSet",
                        (_trayPanel?.Fields.TryGetValue(key, out var allotted) ?? false)
                            ? allotted.Label : TorviNia.Core.Templates.DeskTrayParameterResolver.Label(key), value)
                };
                return text;
            }))
        };

        private void RefreshDeskTrayShapeBlocks(TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            TorviNia.Core.Templates.DeskTrayModel model,
            CadPartSetTemplateInstance? shown)
        {
            var shape = model.Shape;
            // The shape note is the chosen shape's description with the general shape rule text
            // appended after it.
            vm.SetBlock("shape-note", TrayNote("shape-note", PpNoticeKind.Info,
                CadTexts["DeskTray.Panel.Choice.shape." + shape]
                + CadTexts["DeskTray.Panel.ShapeRule"]));
            // The basis note names the selected size basis and how to switch it.
            vm.SetBlock("basis-note", TrayNote("basis-note", PpNoticeKind.Info,
                CadTexts[model.Basis == "inner" ? "DeskTray.Panel.BasisNote.Inner"
                    : "DeskTray.Panel.BasisNote.Outer"]
                + CadTexts["DeskTray.Panel.BasisNote.Switch"]));
            // Resolved dimensions: the outline (inner basis) or floor (outer basis),
            // the hex vertex diameter, the opening, the net depth and the envelope.
            var derived = TrayBlock("dims-derived");
            // Lines are added only when the model has an outline; otherwise the derived block is
            // kept with no lines.
            var derivedLines = new List<DeskPlateLine>();
            if (model.Outline is not null)
            {
                if (model.Basis == "inner")
                    derivedLines.Add(new DeskPlateLine(CadTexts["DeskTray.Panel.Outline"],
                        OutlineText(model), "Design.DeskTray.Derived.Outline"));
                else
                    derivedLines.Add(new DeskPlateLine(CadTexts["DeskTray.Panel.Floor"],
                        T2(model.Floor.Width, model.Floor.Depth) + " mm", "Design.DeskTray.Derived.Floor"));
                // For a hex, W is the vertex diameter, matching the outline text, where S is the
                // across-flats span.
                if (shape == "hex")
                    derivedLines.Add(new DeskPlateLine(CadTexts["DeskTray.Panel.HexVertex"],
                        TrayMm(model.W) + " mm", "Design.DeskTray.Derived.Vertex"));
                derivedLines.Add(new DeskPlateLine(CadTexts["DeskTray.Panel.Opening"],
                    T2(model.Opening.Width, model.Opening.Depth) + " mm", "Design.DeskTray.Derived.Opening"));
                derivedLines.Add(new DeskPlateLine(CadTexts["DeskTray.Panel.NetDepth"],
                    CadTexts.Format("DeskTray.Panel.NetDepthValue", TrayMm(model.NetDepth)), "Design.DeskTray.Derived.NetDepth"));
                derivedLines.Add(new DeskPlateLine(CadTexts["DeskTray.Panel.EnvelopeCurrent"],
                    T3(model.EnvelopeX, model.EnvelopeY, model.EnvelopeZ), "Design.DeskTray.Derived.Envelope"));
            }
            derived.Lines = derivedLines;
            // The curved notice appears only when the resolver emits N-TRAY-CURVED; a heart shape
            // gets its own wording.
            derived.Notices = model.Notes.Any(n => n.Code == "N-TRAY-CURVED")
                ? [new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts[shape == "heart" ? "DeskTray.Panel.HeartNote" : "DeskTray.Panel.CurvedNote"], "Design.DeskTray.Derived.Curved")] : Array.Empty<DeskPlateNotice>();
            vm.SetBlock("dims-derived", derived);
            // The summary: the committed lines, plus a notice while the current
            // values differ from the committed ones.
            var summary = TrayBlock("summary");
            summary.Lines = shown is not null ? DeskTraySummaryLines(shown) : [];
            // The hashes compare current and committed values in ordinal key order with flFont and
            // frFont left out, so a font change alone never flags the summary as pending. The
            // value is false when there is no shown instance.
            var changed = shown is not null
                && CadTemplateInstance.Hash(values.Where(p => p.Key is not "flFont" and not "frFont")
                    .OrderBy(p => p.Key, StringComparer.Ordinal))
                != CadTemplateInstance.Hash(shown.Parameters.Where(p => p.Key is not "flFont" and not "frFont")
                    .OrderBy(p => p.Key, StringComparer.Ordinal));
            var expectedNotices = new List<DeskPlateNotice>();
            // Valid values give an info notice and invalid ones a warning. The expected outline
            // and envelope are appended only when an outline exists, and shown is non-null here
            // because changed requires it.
            if (changed)
                expectedNotices.Add(new DeskPlateNotice(model.IsValid ? PpNoticeKind.Info : PpNoticeKind.Warning,
                    CadTexts[model.IsValid ? "DeskTray.Panel.Expected.Pending" : "DeskTray.Panel.Expected.Conflict"]
                    + (model.Outline is null ? "" : CadTexts.Format("DeskTray.Panel.Expected.Value",
                        OutlineText(model), T3(model.EnvelopeX, model.EnvelopeY, model.EnvelopeZ), shown!.ResultVersion)), "Design.DeskTray.Summary.Expected"));
            // Any reference kind other than "none" adds a reference note, whether or not the
            // values changed.
            if (TorviNia.Core.Templates.DeskTrayParameterResolver.E(values, "refKind") != "none")
                expectedNotices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts["DeskTray.Panel.ReferenceNote"], "Design.DeskTray.Summary.Reference"));
            summary.Notices = expectedNotices;
            vm.SetBlock("summary", summary);
            // The measure figure draws the current model when it has geometry,
            // else the committed one.
            var figureBlock = TrayBlock("measure-figure");
            // When the current model lacks geometry, the committed parameters are evaluated again
            // so the figure still has something to draw.
            var help = model.HasGeometry ? model : shown is null ? null : TorviNia.Core.Templates.DeskTrayParameterResolver.Evaluate(shown.Parameters);
            if (help?.Outline is not null)
            {
                // MeasureFigure returns the drawing together with its accent through the out
                // parameter.
                figureBlock.Figure = MeasureFigure(help, out var accent);
                figureBlock.FigureAccent = accent;
                figureBlock.FigureCaption = CadTexts[help.Shape == "heart"
                    ? "DeskTray.Panel.Measure.CaptionHeart" : "DeskTray.Panel.Measure.Caption"];
                // The lines come from the same model as the figure, so the numbers match the
                // drawing even when it is the committed one.
                figureBlock.Lines =
                [
                    new DeskPlateLine(CadTexts["DeskTray.Panel.Outline"],
                        T2(help.Outer.Width, help.Outer.Depth) + " mm", "Design.DeskTray.Measure.Outline"),
                    new DeskPlateLine(CadTexts["DeskTray.Panel.Opening"],
                        T2(help.Opening.Width, help.Opening.Depth) + " mm", "Design.DeskTray.Measure.Opening"),
                    new DeskPlateLine(CadTexts["DeskTray.Panel.Floor"],
                        T2(help.Floor.Width, help.Floor.Depth) + " mm", "Design.DeskTray.Measure.Floor"),
                ];
                vm.SetBlock("measure-figure", figureBlock);
            }
            else vm.SetBlock("measure-figure", null);
        }
    }
}
