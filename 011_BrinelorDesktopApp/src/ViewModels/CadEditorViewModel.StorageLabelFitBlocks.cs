/*
 * Builds the storage-label settings panel's information blocks from the current parameter values
 * and the last shown built instance. Each refresh method writes blocks into _labelPanel by id
 * through SetBlock, and passes null for ids that do not apply to the current structure or insert
 * mode, which clears them from the panel. Values derived from the parameters are always shown.
 * Measurements from the shown instance are shown only when that instance matches what the block
 * describes. The fit refresh ends by refreshing the coupon block. Small helpers map layout ids to
 * names, switch the insert mode, and fill graphic choice fields from the template definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Panel that receives every block. The summary and mode methods check it for null, but the fit
    /// and text refresh methods dereference it with !, so it must be assigned before they run.
    /// </summary>
    private TemplateSettingsViewModel? _labelPanel;

    /// <summary>
    /// Fills the "summary" block with lines from the shown instance, or with no lines when nothing
    /// is shown. It adds one notice when the shown parameters differ from the current ones, and one
    /// notice per output part that is too large for the build volume.
    /// </summary>
    private void RefreshStorageLabelSummary(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance? shown)
    {
        var summary = LabelBlock("summary");
        summary.Lines = shown == null ? Array.Empty<DeskPlateLine>() : StorageLabelSummaryLines(shown);
        // The two hashes compare current values and shown parameters with fontMain and fontSub
        // removed. Both sides are sorted by key with ordinal comparison, so dictionary order
        // cannot change the hash. A change to only the two font keys never raises this notice, and
        // a null shown instance gives false.
        var expectedChanged = shown != null &&
                              TorviNia.Core.Templates.CadTemplateInstance.Hash(
                                  values.Where(p => p.Key != "fontMain" && p.Key != "fontSub")
                                      .OrderBy(p => p.Key, StringComparer.Ordinal)) !=
                              TorviNia.Core.Templates.CadTemplateInstance.Hash(
                                  shown.Parameters.Where(p => p.Key != "fontMain" && p.Key != "fontSub")
                                      .OrderBy(p => p.Key, StringComparer.Ordinal));
        var notices = new List<DeskPlateNotice>();
        // A valid resolution gives a Warning with the pending text. An invalid resolution, or a
        // null panel, gives a Danger with the conflict text. shown! holds here because
        // expectedChanged is only true when shown is not null.
        if (expectedChanged)
            notices.Add(new DeskPlateNotice(_labelPanel?.Resolution.IsValid ?? false
                ? PpNoticeKind.Warning : PpNoticeKind.Danger,
                CadTexts.Format(_labelPanel?.Resolution.IsValid ?? false
                    ? "Template.Host.ExpectedShort.Pending" : "Template.Host.ExpectedShort.Conflict",
                    shown!.ResultVersion), "Design.StorageLabel.Summary.Expected"));
        if (shown != null)
        {
            var bed = _previewBuildVolume;
            foreach (var part in shown.Outputs)
            {
                // The part's x and y, and the bed's width and depth, are each sorted ascending so
                // that a part rotated by 90° still counts as fitting. Example: a 250×180 part on a
                // 220×300 bed gives size [180,250] and limit [220,300]. Since 250≤300 and 180≤220,
                // no notice is added, even though 250 exceeds the bed width.
                var size = new[] { shown.Measurements[part.Role + ".x"], shown.Measurements[part.Role + ".y"] }
                    .Order().ToArray();
                var limit = new[] { bed.Width, bed.Depth }.Order().ToArray();
                // The 1e-6 tolerance keeps floating-point rounding from flagging a part that
                // exactly matches the bed. Height is compared unsorted against bed height, because
                // parts are not rotated onto their side.
                if (size[1] <= limit[1] + 1e-6 && size[0] <= limit[0] + 1e-6 &&
                    shown.Measurements[part.Role + ".z"] <= bed.Height + 1e-6) continue;
                // The automation id ends with the part role, so each oversized part gets its own
                // distinct notice.
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                    CadTexts.Format("StorageLabel.Panel.BedExceeded", StorageLabelRole(part.Role),
                        L(bed.Width), L(bed.Depth), L(bed.Height)), "Design.StorageLabel.Summary.Bed." + part.Role));
            }
        }
        summary.Notices = notices;
        _labelPanel?.SetBlock("summary", summary);
    }

    /// <summary>
    /// Reads the structure code from the current values. It then builds the blocks for that
    /// structure, clears the blocks of the other structures, and finishes with the coupon block.
    /// </summary>
    private void RefreshStorageLabelFitBlocks(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance? shown)
    {
        var panel = _labelPanel!;
        var structure = TorviNia.Core.Templates.StorageLabelParameterResolver.Structure(values);
        // Measurements are used only when the shown instance has the same structure as the current
        // values. Otherwise they are null, so keys belonging to another structure are never read.
        var measurements = shown != null && TorviNia.Core.Templates.StorageLabelParameterResolver.Structure(shown.Parameters) == structure ? shown.Measurements : null;
        // The mount note is always set. S03 appends the paper-slot text only in paper mode, and
        // any structure other than S01–S03 gets the S04 note.
        panel.SetBlock("mount-note", LabelNote("mount-note", PpNoticeKind.Info, structure switch
        {
            "S01" => CadTexts["StorageLabel.Panel.MountNote.S01"],
            "S02" => CadTexts["StorageLabel.Panel.MountNote.S02"],
            "S03" => CadTexts.Format("StorageLabel.Panel.MountNote.S03", TorviNia.Core.Templates.StorageLabelParameterResolver.IsPaper(values) ? CadTexts["StorageLabel.Panel.MountNote.PaperSlot"] : ""),
            _ => CadTexts["StorageLabel.Panel.MountNote.S04"]
        }));
        // The hole block always has its rule notice. Its lines appear only with matching
        // measurements. hole.gap is optional, while hole.margin, hole.setMargin and hole.zone are
        // read directly.
        if (structure == "S02")
        {
            var hole = LabelBlock("hole-measure");
            var lines = new List<DeskPlateLine>();
            if (measurements != null)
            {
                lines.Add(new DeskPlateLine(CadTexts.Format("StorageLabel.Panel.HoleMargin", shown!.ResultVersion),
                    CadTexts.Format("StorageLabel.Panel.HoleMarginValue", L(measurements["hole.margin"]), L(measurements["hole.setMargin"])), "Design.StorageLabel.Hole.Margin"));
                if (measurements.TryGetValue("hole.gap", out var gap)) lines.Add(new(CadTexts["StorageLabel.Panel.HoleGap"], CadTexts.Format("StorageLabel.Panel.HoleGapValue", L(gap)), "Design.StorageLabel.Hole.Gap"));
                lines.Add(new(CadTexts["StorageLabel.Panel.HoleZone"], CadTexts.Format("StorageLabel.Panel.HoleZoneValue", L(measurements["hole.zone"])), "Design.StorageLabel.Hole.Zone"));
            }
            hole.Lines = lines;
            hole.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["StorageLabel.Panel.HoleRule"], "Design.StorageLabel.Hole.Rule") };
            // The figure is drawn from the shown parameters, not the current values, and only when
            // the shown instance is S02. The caption is left empty when there is no figure.
            hole.Figure = shown != null && TorviNia.Core.Templates.StorageLabelParameterResolver.Structure(shown.Parameters) == "S02" ? FrontFigure(shown.Parameters) : null;
            hole.FigureCaption = hole.Figure == null ? "" : CadTexts["StorageLabel.Panel.FrontFigure"];
            panel.SetBlock("hole-measure", hole);
        }
        else panel.SetBlock("hole-measure", null);
        // All four S03 blocks are derived from HolderFit on the current values, so they appear
        // even before any build. Only the path-check line depends on measurements.
        if (structure == "S03")
        {
            var fit = TorviNia.Core.Templates.StorageLabelParameterResolver.HolderFit(values);
            var slot = LabelBlock("slot-measure");
            slot.Lines = new[]
            {
                new DeskPlateLine(CadTexts["StorageLabel.Slot.NormalAuto"],
                    CadTexts.Format("StorageLabel.Slot.NormalValue", L(fit.SlotNormal),
                        CadTexts[fit.Paper ? "StorageLabel.Slot.PaperThickness" : "StorageLabel.Slot.InsertThickness"], L(fit.MediaThickness),
                        L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "clearance"))), "Design.StorageLabel.Slot.Normal"),
                new DeskPlateLine(CadTexts["StorageLabel.Panel.InsertNominal"],
                    CadTexts.Format("StorageLabel.Panel.InsertNominalValue",
                        L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "insertWidth")),
                        L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "insertHeight"))), "Design.StorageLabel.Slot.Nominal")
            };
            slot.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["StorageLabel.Slot.Rule"], "Design.StorageLabel.Slot.Rule") };
            // SectionFigure also returns, through the out parameter, the accent assigned to the
            // figure.
            slot.Figure = SectionFigure(values, out var slotAccent);
            slot.FigureAccent = slotAccent;
            slot.FigureCaption = CadTexts["StorageLabel.Panel.SectionFigure"];
            panel.SetBlock("slot-measure", slot);
            var gapBlock = LabelBlock("gap-measure");
            gapBlock.Lines = new[]
            {
                new DeskPlateLine(CadTexts["StorageLabel.Panel.Channel"], CadTexts.Format("StorageLabel.Panel.ChannelValue", L(fit.ChannelWidth), L(fit.ChannelDepth)), "Design.StorageLabel.Gap.Channel"),
                new DeskPlateLine(CadTexts["StorageLabel.Panel.InsertTop"], CadTexts.Format("StorageLabel.Panel.InsertTopValue",
                    L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "topClearance"))), "Design.StorageLabel.Gap.Top")
            };
            gapBlock.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["StorageLabel.Gap.Rule"], "Design.StorageLabel.Gap.Rule") };
            panel.SetBlock("gap-measure", gapBlock);
            var rail = LabelBlock("rail-measure");
            rail.Lines = new[]
            {
                new DeskPlateLine(CadTexts["StorageLabel.Panel.LipOverlap"], CadTexts.Format("StorageLabel.Panel.LipOverlapValue", L(fit.LipOverlap)), "Design.StorageLabel.Rail.Overlap"),
                new DeskPlateLine(CadTexts["StorageLabel.Panel.Visible"], L(fit.VisibleWidth) + " × " + L(fit.VisibleHeight) + " mm", "Design.StorageLabel.Rail.Visible"),
                new DeskPlateLine(CadTexts["StorageLabel.Panel.HolderOutline"], CadTexts.Format("StorageLabel.Panel.WhdValue", L(fit.HolderWidth), L(fit.HolderHeight), L(fit.HolderDepth)), "Design.StorageLabel.Rail.Holder")
            };
            panel.SetBlock("rail-measure", rail);
            var path = LabelBlock("path-measure");
            var pathLines = new List<DeskPlateLine>();
            pathLines.Add(new(CadTexts["StorageLabel.Panel.InsertDirection"], CadTexts.Format("StorageLabel.Panel.InsertDirectionValue", L(fit.ChannelDepth)), "Design.StorageLabel.Path.Direction"));
            pathLines.Add(new(CadTexts["StorageLabel.Panel.Notch"], CadTexts.Format("StorageLabel.Panel.NotchValue",
                L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "notchWidth")), L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "notchDepth"))), "Design.StorageLabel.Path.Notch"));
            // The path check is added only when path.clear exists; path.stop is then read
            // directly. The title carries the shown result version.
            if (measurements != null && measurements.TryGetValue("path.clear", out var clear)) pathLines.Add(new(CadTexts.Format("StorageLabel.Panel.PathCheck", shown!.ResultVersion), CadTexts.Format("StorageLabel.Panel.PathCheckValue", L(clear), L(measurements["path.stop"])), "Design.StorageLabel.Path.Check"));
            path.Lines = pathLines;
            path.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["StorageLabel.Panel.PathRule"], "Design.StorageLabel.Path.Rule") };
            // Both commands capture state differently. "View parts" checks CanObserveParts when
            // clicked. The progress button's label is chosen from IsInsertProgressVisible when the
            // block is built, so it changes only on the next refresh.
            path.Actions = new[]
            {
                new DeskPlateAction(CadTexts["StorageLabel.Panel.ViewParts"],
                    new RelayCommand(() => { if (CanObserveParts) IsPartsObservation = true; }), "Design.StorageLabel.Path.Parts", "ghost"),
                new DeskPlateAction(CadTexts[IsInsertProgressVisible ? "StorageLabel.Panel.ProgressOff" : "StorageLabel.Panel.ProgressOn"],
                    new RelayCommand(ToggleInsertProgress), "Design.StorageLabel.Path.Progress", "ghost")
            };
            panel.SetBlock("path-measure", path);
        }
        else foreach (var id in new[] { "slot-measure", "gap-measure", "rail-measure", "path-measure" }) panel.SetBlock(id, null);
        if (structure == "S04")
        {
            var clip = LabelBlock("clip-measure");
            var hook = TorviNia.Core.Templates.StorageLabelParameterResolver.HookGap(values);
            var thickness = TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "edgeThickness");
            var clipLines = new List<DeskPlateLine>();
            // In manual gap mode, the line shows the total gap as hook minus edge thickness (hook
            // 3.2, thickness 2.0 shows 1.2). Otherwise it shows hook, thickness and hookClearance
            // as separate values.
            clipLines.Add(new(CadTexts[TorviNia.Core.Templates.StorageLabelParameterResolver.E(values, "gapMode") == "manual" ? "StorageLabel.Clip.TotalGap" : "StorageLabel.Clip.NetGap"],
                TorviNia.Core.Templates.StorageLabelParameterResolver.E(values, "gapMode") == "manual" ? CadTexts.Format("StorageLabel.Clip.TotalGapValue", L(hook - thickness)) : CadTexts.Format("StorageLabel.Clip.NetGapValue", L(hook),
                    L(thickness), L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "hookClearance"))), "Design.StorageLabel.Clip.Derived"));
            clipLines.Add(new(CadTexts["StorageLabel.Panel.FlatTop"], CadTexts.Format("StorageLabel.Panel.FlatTopValue", L(TorviNia.Core.Templates.StorageLabelParameterResolver.FlatTop(values))), "Design.StorageLabel.Clip.Flat"));
            // lines is the same list as clipLines, so the depth line below is appended to it.
            var lines = clipLines;
            // plate.relief is read with GetValueOrDefault, so a missing relief shows the default
            // value. The other clip keys are read directly.
            if (measurements != null) lines.Add(new(CadTexts.Format("StorageLabel.Panel.ClipDepth", shown!.ResultVersion),
                CadTexts.Format("StorageLabel.Panel.ClipDepthValue", L(measurements["use.y"]), L(measurements.GetValueOrDefault("plate.relief")), L(measurements["plate.t"]), L(measurements["clip.g"]), L(measurements["clip.wall"])), "Design.StorageLabel.Clip.Depth"));
            clip.Lines = lines;
            clip.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["StorageLabel.Clip.Rule"], "Design.StorageLabel.Clip.Rule") };
            clip.Figure = ClipFigure(values, out var clipAccent);
            clip.FigureAccent = clipAccent;
            clip.FigureCaption = CadTexts["StorageLabel.Panel.ClipFigure"];
            panel.SetBlock("clip-measure", clip);
        }
        else panel.SetBlock("clip-measure", null);
        // Refreshed last, after the structure blocks, using the same values and shown instance.
        RefreshStorageLabelCouponBlock(values, shown);
    }

    /// <summary>
    /// In paper mode, shows only the paper note, clears the six content blocks and returns early.
    /// Otherwise it clears the paper note and builds the content, text-height, reset, pattern and
    /// relief blocks.
    /// </summary>
    private void RefreshStorageLabelTextBlocks(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance? shown)
    {
        var panel = _labelPanel!;
        if (TorviNia.Core.Templates.StorageLabelParameterResolver.IsPaper(values))
        {
            // The visible line includes lipWidth minus sideClearance and stopLip. The last line
            // lists settings kept while in paper mode: the title, plus the subtitle only when
            // subOn is set, the layout name, and the pattern label. The pattern label falls back
            // to PatternLabels and then to the raw pattern id.
            var fit = TorviNia.Core.Templates.StorageLabelParameterResolver.HolderFit(values);
            var paper = LabelBlock("paper-note");
            paper.Lines = new[]
            {
                new DeskPlateLine(CadTexts["StorageLabel.Panel.PaperSize"],
                    L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "insertWidth")) + " × " + L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "insertHeight")) + " mm", "Design.StorageLabel.Paper.Size"),
                new DeskPlateLine(CadTexts["StorageLabel.Panel.PaperThickness"],
                    CadTexts.Format("StorageLabel.Panel.PaperThicknessValue", L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "paperThickness")), L(fit.SlotNormal)), "Design.StorageLabel.Paper.Thickness"),
                new DeskPlateLine(CadTexts["StorageLabel.Panel.Visible"],
                    CadTexts.Format("StorageLabel.Panel.PaperVisibleValue", L(fit.VisibleWidth), L(fit.VisibleHeight), L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "lipWidth") - TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "sideClearance")), L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "stopLip"))), "Design.StorageLabel.Paper.Visible"),
                new DeskPlateLine(CadTexts["StorageLabel.Panel.Dormant"],
                    CadTexts.Format("StorageLabel.Panel.DormantValue", TorviNia.Core.Templates.StorageLabelParameterResolver.T(values, "title") + (TorviNia.Core.Templates.StorageLabelParameterResolver.B(values, "subOn") ? " / " + TorviNia.Core.Templates.StorageLabelParameterResolver.T(values, "subtitle") : ""), LayoutName(TorviNia.Core.Templates.StorageLabelParameterResolver.E(values, "layout")), TemplateUiText.Resolve(TemplateUiText.ChoiceKey("Design.StorageLabel", "pattern", TorviNia.Core.Templates.StorageLabelParameterResolver.E(values, "pattern")), DoorSignSettingsPresentation.PatternLabels.GetValueOrDefault(TorviNia.Core.Templates.StorageLabelParameterResolver.E(values, "pattern"), TorviNia.Core.Templates.StorageLabelParameterResolver.E(values, "pattern")))), "Design.StorageLabel.Paper.Dormant")
            };
            paper.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["StorageLabel.Panel.PaperRule"], "Design.StorageLabel.Paper.Rule") };
            // Restoring sets insertMode to "print" through SetStorageLabelMode, which does nothing
            // while the panel is null.
            paper.Actions = new[] { new DeskPlateAction(CadTexts["StorageLabel.Panel.PaperRestore"], new RelayCommand(() => SetStorageLabelMode("print")), "Design.StorageLabel.Paper.Restore", "soft") };
            panel.SetBlock("paper-note", paper);
            // Returning here keeps the content blocks cleared; the code below would otherwise set
            // them again.
            foreach (var id in new[] { "content-note", "text-height", "reset-position", "pattern-tools", "import-editor", "relief-note" }) panel.SetBlock(id, null);
            return;
        }
        panel.SetBlock("paper-note", null);
        panel.SetBlock("content-note", LabelNote("content-note", PpNoticeKind.Info, CadTexts["StorageLabel.Panel.ContentNote"]));
        var heights = LabelBlock("text-height");
        var heightLines = new List<DeskPlateLine>();
        // Height lines need a shown instance with measurements and active content in its
        // parameters. Each line depends on its lead key. badge.w, badge.h and area.h are read
        // directly once that key exists.
        var m = shown?.Measurements;
        if (m != null && TorviNia.Core.Templates.StorageLabelParameterResolver.ContentActive(shown!.Parameters))
        {
            if (m.TryGetValue("title.h", out var titleHeight)) heightLines.Add(new(CadTexts["StorageLabel.Panel.ActualHeight"],
                CadTexts.Format("DoorSign.Panel.ActualHeightValue", L(titleHeight), m.TryGetValue("subtitle.h", out var subHeight) ? CadTexts.Format("DoorSign.Panel.SubHeight", L(subHeight)) : "", shown.ResultVersion), "Design.StorageLabel.Text.Actual"));
            if (m.TryGetValue("number.h", out var numberHeight)) heightLines.Add(new(CadTexts["StorageLabel.Panel.NumberHeight"],
                CadTexts.Format("StorageLabel.Panel.NumberHeightValue", L(numberHeight), L(m["badge.w"]), L(m["badge.h"])), "Design.StorageLabel.Text.Number"));
            // The area caption follows the shown instance's structure, while the relief note below
            // follows the current values.
            if (m.TryGetValue("area.w", out var areaWidth)) heightLines.Add(new(CadTexts[TorviNia.Core.Templates.StorageLabelParameterResolver.Structure(shown!.Parameters) == "S03" ? "StorageLabel.Panel.AreaInsert" : "StorageLabel.Panel.AreaLabel"], CadTexts.Format("StorageLabel.Panel.AreaValue", L(areaWidth), L(m["area.h"])), "Design.StorageLabel.Text.Area"));
        }
        heights.Lines = heightLines;
        // The rule notice depends on sizeMode: "auto" shows the automatic-sizing rule, and any
        // other mode shows the custom rule.
        heights.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, TorviNia.Core.Templates.StorageLabelParameterResolver.E(values, "sizeMode") == "auto" ? CadTexts["StorageLabel.Panel.TextAutoRule"] : CadTexts["StorageLabel.Text.CustomRule"], "Design.StorageLabel.Text.Rule") };
        panel.SetBlock("text-height", heights);
        var reorder = LabelBlock("reset-position");
        reorder.Actions = new[] { new DeskPlateAction(CadTexts["StorageLabel.Panel.ResetText"], new RelayCommand(() => CorrectStorageLabel("auto-position")), "Design.StorageLabel.ResetText", "ghost") };
        panel.SetBlock("reset-position", reorder);
        // When no pattern host is available, this method neither sets nor clears the pattern-tools
        // block.
        var host = StorageLabelPatternHost();
        if (host != null)
        {
            var patternTools = PatternTools(host, "front");
            var pattern = TorviNia.Core.Templates.StorageLabelParameterResolver.E(values, "pattern");
            patternTools.Caption = TorviNia.Core.Templates.StorageLabelParameterResolver.LayoutUsesPattern(values)
                ? CadTexts[TorviNia.Core.Templates.StorageLabelParameterResolver.Structure(values) == "S03" ? "StorageLabel.Panel.PatternCaption.Insert" : "StorageLabel.Panel.PatternCaption.Label"]
                : CadTexts["StorageLabel.Panel.PatternCaption.Dormant"];
            // The last argument tells the tool actions whether the selected pattern is one of the
            // definition's import pattern ids.
            patternTools.Actions = PatternToolActions(host, "front", pattern, TorviNia.Core.Templates.StorageLabelTemplateDefinition.ImportPatternIds.Contains(pattern));
            RefreshPatternOptions(host, "front");
            // The pattern editor block is refreshed even when pattern-tools is cleared because the
            // layout does not use a pattern.
            panel.SetBlock("pattern-tools", TorviNia.Core.Templates.StorageLabelParameterResolver.LayoutUsesPattern(values) ? patternTools : null);
            RefreshPatternEditorBlock(host);
        }
        // S03 reports the insert thickness and relief; every other structure reports the label
        // thickness.
        panel.SetBlock("relief-note", LabelNote("relief-note", PpNoticeKind.Info, TorviNia.Core.Templates.StorageLabelParameterResolver.Structure(values) == "S03"
            ? CadTexts.Format("StorageLabel.Panel.ReliefNote.Insert", L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "insertThickness")), L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "relief")))
            : CadTexts.Format("StorageLabel.Panel.ReliefNote.Label", L(TorviNia.Core.Templates.StorageLabelParameterResolver.N(values, "thickness")))));
    }

    /// <summary>
    /// Maps layout ids to display text, and any unrecognised id falls back to the number-and-name
    /// text. Two of the cases reuse Nameplate choice texts.
    /// </summary>
    private static string LayoutName(string layout) => layout switch
    {
        "textOnly" => UiTexts["StorageLabel.Layout.TextOnly"],
        "patLeft" => UiTexts["Nameplate.Choice.pattern-left"],
        "textTop" => UiTexts["Nameplate.Choice.text-top"],
        _ => UiTexts["StorageLabel.Layout.NumberName"]
    };

    /// <summary>
    /// Changes the mode by selecting an option on the insertMode field. It does nothing without a
    /// panel, and it expects that field to exist in Fields.
    /// </summary>
    private void SetStorageLabelMode(string mode)
    {
        if (_labelPanel == null) return;
        _labelPanel.Fields["insertMode"].Parameter.SelectedOption = mode;
    }

    /// <summary>
    /// Fills options for every graphic field. The pattern field gets its options from the pattern
    /// host, or none when there is no host. Every other field lists the definition's AllowedValues,
    /// using each value as both id and label, with no image, and with an automation id suffixed by
    /// the value. Single throws unless exactly one definition parameter has the field's id.
    /// </summary>
    private void FillStorageLabelChoices(TemplateSettingsViewModel vm)
    {
        foreach (var field in vm.Fields.Values.Where(f => f.IsGraphic))
        {
            var id = field.Parameter.Id;
            if (id == "pattern")
            {
                var host = StorageLabelPatternHost();
                if (host != null) RefreshPatternOptions(host, "front");
                continue;
            }
            var ids = TorviNia.Core.Templates.StorageLabelTemplateDefinition.Definition.Parameters
                .Single(p => p.Id == id).AllowedValues.ToArray();
            field.GraphicOptions = ids.Select(value => new TemplateSettingsGraphicOption(value, value, null, field.AutomationId + "." + value)).ToArray();
            // Called after the options are replaced so that the field reloads the resources for
            // the new options.
            field.RefreshResources();
        }
    }
}
