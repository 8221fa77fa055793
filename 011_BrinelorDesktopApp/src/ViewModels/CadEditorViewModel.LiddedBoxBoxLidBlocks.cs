/*
 * Fills the lidded-box settings panel by building each named block from the current parameter
 * values, the model evaluated from them and the instance on display, which may be null, then
 * storing it with vm.SetBlock under its key. The first method covers the box side: usage, shape
 * and basis notes, derived dimensions, the cell map and the summary. The second covers the lid
 * side: the lid note, fit figure, optional rail and thread blocks and the grip note, and it
 * finishes by refreshing the coupon block. The _lidRegion field is shared with the cell-map chips
 * and marks which one is drawn as selected.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Id of the selected cell region; it is only read here, where a chip whose cell id equals it
    /// is flagged as selected.
    /// </summary>
    private string? _lidRegion;

    /// <summary>
    /// Rebuilds the box-side blocks in a fixed order; each block is set on every call, so a block
    /// whose condition fails is replaced with an empty or fallback version rather than left out.
    /// </summary>
    private void RefreshLiddedBoxBoxBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel model, CadPartSetTemplateInstance? shown)
    {
        vm.SetBlock("usage-note", LidNote("usage-note", Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.Choice.usage." + model.Usage] + CadTexts["LiddedBox.Panel.UsageRule"]));
        // Appends the lids allowed for the current shape, each turned into its display name and
        // joined with the localized separator.
        vm.SetBlock("shape-note", LidNote("shape-note", Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.Choice.shape." + model.Shape] + CadTexts.Format("LiddedBox.Panel.ShapeLids", string.Join(CadTexts["LiddedBox.NameSeparator"], LiddedBoxTemplateDefinition.LidsFor(model.Shape).Select(l => LiddedBoxChoiceName("lid", l))))));
        // Picks one of four text keys: a heart shape gets its own pair, and within each pair
        // "inner" selects the inner text while any other basis falls to the outer text.
        vm.SetBlock("basis-note", LidNote("basis-note", Controls.PpNoticeKind.Info, CadTexts[model.Shape == "heart" ? (model.Basis == "inner" ? "LiddedBox.Panel.BasisNote.HeartInner" : "LiddedBox.Panel.BasisNote.HeartOuter") : (model.Basis == "inner" ? "LiddedBox.Panel.BasisNote.Inner" : "LiddedBox.Panel.BasisNote.Outer")] + CadTexts["LiddedBox.Panel.BasisNote.Switch"]));

        var derived = LidBlock("dims-derived");
        var dlines = new List<DeskPlateLine>();
        // Without geometry the derived block is still set, but with an empty line list.
        if (model.HasGeometry)
        {
            // The outline line is added only for the inner basis.
            if (model.Basis == "inner")
                dlines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Outline"], LidOutlineText(model, values), "Design.LiddedBox.Derived.Outline"));
            // A circle shows one value through the CavityCircle format; every other shape shows
            // width and depth through LidT2.
            dlines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Cavity"], model.Shape == "circle" ? CadTexts.Format("LiddedBox.Panel.CavityCircle", LidMm(model.Cavity.Width)) : LidT2(model.Cavity.Width, model.Cavity.Depth) + " mm", "Design.LiddedBox.Derived.Cavity"));
            if (model.Shape == "heart")
                dlines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.HeartShort"], CadTexts["LiddedBox.Panel.HeartShortValue"], "Design.LiddedBox.Derived.HeartShort"));
            // Net height shows two figures, the conservative value and the center value, in a
            // single line.
            dlines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.NetHeight"], CadTexts.Format("LiddedBox.Panel.NetHeightValue", LidMm(model.NetConservative), LidMm(model.NetCenter)), "Design.LiddedBox.Derived.NetHeight"));
            dlines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.ClosedHeight"], LidMm(model.Closed.Height) + " mm", "Design.LiddedBox.Derived.ClosedHeight"));
        }
        derived.Lines = dlines;
        derived.Notices = Array.Empty<DeskPlateNotice>();
        vm.SetBlock("dims-derived", derived);

        var cell = LidBlock("cell-map");
        // The map needs both the partition switch on and at least one cell; otherwise the fallback
        // note says partitions are off when the shape supports them, or unavailable when it does
        // not.
        if (LiddedBoxParameterResolver.PartitionOn(values) && model.Cells.Count > 0)
        {
            // Each chip gets its own command bound to its cell's id, so clicking a chip passes
            // that id to SelectLiddedBoxRegion.
            cell.Chips = model.Cells.Select(c => new DeskPlateChip(c.Id, LidT2(c.Width, c.Depth), "Design.LiddedBox.Cell." + c.Id, new RelayCommand(() => SelectLiddedBoxRegion(c.Id)), c.Id == _lidRegion)).ToList();
            var lines = new List<DeskPlateLine>(model.Cells.Select(c => new DeskPlateLine(c.Id, CadTexts.Format(c.Locked ? "LiddedBox.Panel.CellLocked" : "LiddedBox.Panel.CellValue", LidT2(c.Width, c.Depth)), "Design.LiddedBox.CellRow." + c.Id)));
            // After the per-cell rows comes a divider-top row that pairs the divider height with
            // the current lid's name.
            lines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.DividerTop"], CadTexts.Format("LiddedBox.Panel.DividerTopValue", LidMm(model.DividerTop), LiddedBoxChoiceName("lid", model.Lid)), "Design.LiddedBox.Cell.DividerTop"));
            cell.Lines = lines;
            // The plan figure is added only with geometry; the lines and the rule notice are set
            // either way.
            if (model.HasGeometry)
            {
                cell.Figure = LidPlanFigure(model, out var accent);
                cell.FigureAccent = accent;
                cell.FigureCaption = CadTexts["LiddedBox.Panel.CellMap.Caption"];
            }
            cell.Notices = [new DeskPlateNotice(Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.CellRule"], "Design.LiddedBox.Cell.Rule")];
            vm.SetBlock("cell-map", cell);
        }
        else vm.SetBlock("cell-map", LidNote("cell-map", Controls.PpNoticeKind.Info, CadTexts[LiddedBoxTemplateDefinition.ShapePartitions(model.Shape) ? "LiddedBox.Panel.PartitionOff" : "LiddedBox.Panel.PartitionUnavailable"]));

        var summary = LidBlock("summary");
        // With nothing on display the summary has no lines, but its notices are still built.
        summary.Lines = shown is null ? Array.Empty<DeskPlateLine>() : LiddedBoxSummaryLines(shown);
        var snotices = new List<DeskPlateNotice>();
        // The expected-result notice appears only when the displayed instance was built from
        // inputs that differ from the current values; an invalid model makes it a danger notice,
        // and the expected size and result version are appended only when the model is valid and
        // has geometry.
        if (shown is not null && !LiddedBoxSameInput(values, shown))
            snotices.Add(new DeskPlateNotice(model.IsValid ? Controls.PpNoticeKind.Info : Controls.PpNoticeKind.Danger, CadTexts[model.IsValid ? "PenHolder.Panel.Expected.Pending" : "PenHolder.Panel.Expected.Conflict"] + (model.HasGeometry && model.IsValid ? CadTexts.Format("PenHolder.Panel.Expected.Value", LidT3(model.Closed.Width, model.Closed.Depth, model.Closed.Height), shown.ResultVersion) : ""), "Design.LiddedBox.Summary.Expected"));
        snotices.Add(new DeskPlateNotice(Controls.PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", LiddedBoxParameterResolver.F(90)), "Design.LiddedBox.Summary.DefaultRule"));
        // The reference notice is added for any refKind other than "none".
        if (LiddedBoxParameterResolver.E(values, "refKind") != "none")
            snotices.Add(new DeskPlateNotice(Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.ReferenceNote"], "Design.LiddedBox.Summary.Reference"));
        summary.Notices = snotices;
        vm.SetBlock("summary", summary);
    }

    /// <summary>
    /// Rebuilds the lid-side blocks; most content comes from the evaluated model, while the rail
    /// and thread blocks are switched on by the current model's lid.
    /// </summary>
    private void RefreshLiddedBoxLidBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel model, CadPartSetTemplateInstance? shown)
    {
        // Null when nothing is shown; checked later before saved thread measurements are read.
        var shownMeasured = shown?.Measurements;
        vm.SetBlock("lid-note", LidNote("lid-note", Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.Choice.lid." + model.Lid] + CadTexts.Format("LiddedBox.Panel.LidShapes", LiddedBoxChoiceName("shape", model.Shape), string.Join(CadTexts["LiddedBox.NameSeparator"], LiddedBoxTemplateDefinition.LidsFor(model.Shape).Select(l => LiddedBoxChoiceName("lid", l))))));

        var fit = LidBlock("fit-figure");
        // Uses the current model when it is valid and has geometry, otherwise re-evaluates the
        // displayed instance's parameters, and only with neither falls back to the current model.
        var evaluated = model.HasGeometry && model.IsValid ? model : shown is not null ? LiddedBoxParameterResolver.Evaluate(shown.Parameters) : model;
        // The lid family line always comes first, followed by one group of lines for each fit part
        // the evaluated model carries.
        var flines = new List<DeskPlateLine> { new DeskPlateLine(CadTexts["LiddedBox.Panel.Fit.Family"], LiddedBoxChoiceName("lid", evaluated.Lid), "Design.LiddedBox.Fit.Family") };
        if (evaluated.Skirt is { } sk)
        {
            flines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Fit.LidInner"], LidT2(sk.Inner.Width, sk.Inner.Depth) + " mm", "Design.LiddedBox.Fit.Inner"));
            flines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Fit.LidOuter"], LidT2(sk.Outer.Width, sk.Outer.Depth) + " mm", "Design.LiddedBox.Fit.Outer"));
            flines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Fit.Skirt"], CadTexts.Format("LiddedBox.Panel.Fit.SkirtValue", LiddedBoxParameterResolver.F(sk.C), LiddedBoxParameterResolver.F(sk.Lo), LidMm(sk.ZSkirt)), "Design.LiddedBox.Fit.Skirt"));
        }
        if (evaluated.Plug is { } p)
        {
            flines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Fit.PlugOuter"], LidT2(p.SkirtOuter.Width, p.SkirtOuter.Depth) + " mm", "Design.LiddedBox.Fit.PlugOuter"));
            flines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Fit.Plug"], CadTexts.Format("LiddedBox.Panel.Fit.PlugValue", LiddedBoxParameterResolver.F(p.C), LiddedBoxParameterResolver.F(p.Li), LiddedBoxParameterResolver.F(p.Ts2), LidMm(p.ZSkirt)), "Design.LiddedBox.Fit.Plug"));
        }
        if (evaluated.Slide is { } sl)
            flines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Fit.Slide"], CadTexts.Format("LiddedBox.Panel.Fit.SlideValue", LidT2(sl.Wp, sl.Lp), LiddedBoxParameterResolver.F(sl.Ts), LidMm(sl.Slot), LidMm(sl.Engagement)), "Design.LiddedBox.Fit.Slide"));
        if (evaluated.Thread is { } fitThread)
            flines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Fit.Thread"], CadTexts.Format("LiddedBox.Panel.Fit.ThreadValue", LidMm(fitThread.Dma), LidMm(fitThread.Dmi), LiddedBoxParameterResolver.F(fitThread.P), LidMm(fitThread.Dlid)), "Design.LiddedBox.Fit.Thread"));
        // Shows the first eight characters of the fingerprint, or a dash when it is shorter than
        // eight, including when it is empty.
        flines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Fit.Fingerprint"], evaluated.FitFingerprint.Length >= 8 ? evaluated.FitFingerprint[..8] : "—", "Design.LiddedBox.Fit.Fingerprint"));
        fit.Lines = flines;
        fit.Notices = [new DeskPlateNotice(Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.Fit.Rule." + evaluated.Lid], "Design.LiddedBox.Fit.Rule")];
        // When the evaluated model has no geometry, the else branch clears figure, accent and
        // caption, so the block carries no figure.
        if (evaluated.HasGeometry)
        {
            fit.Figure = LidSectionFigure(evaluated, out var accent);
            fit.FigureAccent = accent;
            fit.FigureCaption = CadTexts["LiddedBox.Panel.Fit.Caption"];
        }
        else { fit.Figure = null; fit.FigureAccent = null; fit.FigureCaption = ""; }
        vm.SetBlock("fit-figure", fit);

        // The rail block is set only for lid C03 when the evaluated model has slide data; in every
        // other case the key is set to null.
        if (model.Lid == "C03" && evaluated.Slide is { } rs)
        {
            var rail = LidBlock("rail-note");
            rail.Lines = new[] { new DeskPlateLine(CadTexts["LiddedBox.Panel.Rail.Safe"], CadTexts.Format("LiddedBox.Panel.Rail.SafeValue", LidMm(rs.Safe), LidMm(rs.LipInner)), "Design.LiddedBox.Rail.Safe"), new DeskPlateLine(CadTexts["LiddedBox.Panel.Rail.Post"], CadTexts.Format("LiddedBox.Panel.Rail.PostValue", LidMm(rs.XPost), LidMm(rs.Slot)), "Design.LiddedBox.Rail.Post") };
            rail.Notices = [new DeskPlateNotice(Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.Rail.Rule"], "Design.LiddedBox.Rail.Rule")];
            vm.SetBlock("rail-note", rail);
        }
        else vm.SetBlock("rail-note", null);

        // For lid C04 the block is set even without thread data; its lines then hold only the
        // saved measurement, or nothing.
        if (model.Lid == "C04")
        {
            var thread = LidBlock("thread-check");
            var th = evaluated.Thread;
            var tl = new List<DeskPlateLine>();
            if (th is not null)
            {
                tl.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Thread.Family"], CadTexts.Format("LiddedBox.Panel.Thread.FamilyValue", "PP-F08-T1", LiddedBoxParameterResolver.F(th.P), LiddedBoxParameterResolver.F(th.Le), LiddedBoxParameterResolver.F(th.Hd)), "Design.LiddedBox.Thread.Family"));
                tl.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Thread.Diameters"], CadTexts.Format("LiddedBox.Panel.Thread.DiametersValue", LidMm(th.Dma), LidMm(th.Dmi), LidMm(th.Din)), "Design.LiddedBox.Thread.Diameters"));
                // Turn counts are rounded to two decimals, for example 3.456 to 3.46.
                tl.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Thread.Turns"], CadTexts.Format("LiddedBox.Panel.Thread.TurnsValue", LiddedBoxParameterResolver.F(Math.Round(th.FullTurns, 2)), LiddedBoxParameterResolver.F(Math.Round(th.Turns, 2))), "Design.LiddedBox.Thread.Turns"));
                var g = th.Gap;
                // Status "pass" and "fail" pick their own texts and any other status is shown as
                // unverified; the minimum and margin are rounded to three decimals and the sag to
                // four.
                tl.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Thread.Check"], CadTexts.Format(g.Status == "pass" ? "LiddedBox.Panel.Thread.CheckPass" : g.Status == "fail" ? "LiddedBox.Panel.Thread.CheckFail" : "LiddedBox.Panel.Thread.CheckUnverified", LiddedBoxParameterResolver.F(Math.Round(g.Minimum, 3)), g.Segments, LiddedBoxParameterResolver.F(Math.Round(g.Sag, 4)), LiddedBoxParameterResolver.F(Math.Round(g.Margin, 3))), "Design.LiddedBox.Thread.Check"));
            }
            // Reads the saved gap from the displayed instance's measurements; shown is non-null
            // here because shownMeasured came from it, and a missing "c04.seg" entry yields the
            // default value.
            if (shownMeasured is not null && shownMeasured.TryGetValue("c04.gap", out var savedGap))
                tl.Add(new DeskPlateLine(CadTexts.Format("LiddedBox.Panel.Thread.Saved", shown!.ResultVersion), CadTexts.Format("LiddedBox.Panel.Thread.SavedValue", LiddedBoxParameterResolver.F(Math.Round(savedGap, 3)), LiddedBoxParameterResolver.F(shownMeasured.GetValueOrDefault("c04.seg"))), "Design.LiddedBox.Thread.Saved"));
            thread.Lines = tl;
            thread.Notices = [new DeskPlateNotice(Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.Thread.Rule"], "Design.LiddedBox.Thread.Rule")];
            vm.SetBlock("thread-check", thread);
        }
        else vm.SetBlock("thread-check", null);

        var grip = LidBlock("grip-note");
        var glines = new List<DeskPlateLine>();
        // A U notch reports its width, any other kind its chord, both alongside the height and the
        // maximum height.
        if (evaluated.Notch is { } n)
            glines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Grip.Notch"], CadTexts.Format(n.Kind == "U" ? "LiddedBox.Panel.Grip.NotchU" : "LiddedBox.Panel.Grip.NotchCrescent", LidMm(n.Kind == "U" ? n.Width : n.Chord), LidMm(n.Height), LidMm(n.HeightMax)), "Design.LiddedBox.Grip.Notch"));
        // Matches only a non-null notch whose kind is not "U", so a missing notch adds no link
        // line.
        if (evaluated.Notch is { Kind: not "U" })
            glines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Grip.Link"], CadTexts["LiddedBox.Panel.Grip.LinkValue"], "Design.LiddedBox.Grip.Link"));
        if (evaluated.Knob is { } k)
            glines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Grip.Knob"], CadTexts.Format("LiddedBox.Panel.Grip.KnobValue", LiddedBoxParameterResolver.F(k.D), LiddedBoxParameterResolver.F(k.H)), "Design.LiddedBox.Grip.Knob"));
        if (evaluated.GripRibs is { } r)
            glines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Grip.Ribs"], CadTexts.Format("LiddedBox.Panel.Grip.RibsValue", r.Count, LiddedBoxParameterResolver.F(r.Width), LiddedBoxParameterResolver.F(r.Height)), "Design.LiddedBox.Grip.Ribs"));
        // Reached only when the evaluated model has slide data whose slot cut is set; the tuple's
        // two values fill the slot line.
        if (evaluated.Slide?.SlotCut is { } sc)
            glines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Grip.Slot"], CadTexts.Format("LiddedBox.Panel.Grip.SlotValue", LiddedBoxParameterResolver.F(sc.Item1), LiddedBoxParameterResolver.F(sc.Item2)), "Design.LiddedBox.Grip.Slot"));
        // The poses line is added unconditionally, so the grip block always has at least one line.
        glines.Add(new DeskPlateLine(CadTexts["LiddedBox.Panel.Grip.Poses"], CadTexts.Format("LiddedBox.Panel.Grip.PosesValue", LidPoseText(evaluated.BodyPose), LidPoseText(evaluated.LidPose)), "Design.LiddedBox.Grip.Poses"));
        grip.Lines = glines;
        grip.Notices = [new DeskPlateNotice(Controls.PpNoticeKind.Info, CadTexts["LiddedBox.Panel.Grip.Rule." + evaluated.Lid], "Design.LiddedBox.Grip.Rule")];
        vm.SetBlock("grip-note", grip);

        // The coupon block is refreshed last and gets the current model, not the evaluated one.
        RefreshLiddedBoxCouponBlock(vm, values, model);
    }
}
