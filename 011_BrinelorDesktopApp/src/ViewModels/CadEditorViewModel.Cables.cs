/*
 * Builds the cable-organizer side-panel blocks from the current parameter values and the computed
 * organizer models. Each Refresh method fills one or more DeskPlate blocks (lines, caption,
 * notices and, where geometry exists, a figure with an accent) and stores them in the settings
 * view model under a fixed key via SetBlock. The cable method works on the single route slot
 * picked by _clipSlot. The layout and mount methods describe the whole organizer, and the summary
 * compares the shown instance with the present input. Text comes from CadTexts keys with
 * millimetre values formatted by ClipMm, and the static helpers at the end build Vector2 outlines
 * for the figures.
 */
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// The plate helper blocks for the cable-organizer template side panel.
/// </summary>
public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Fills the "route-derived", "entry-figure" and "thread-note" blocks for one route slot. Most
    /// values come from the resolver and from source; the thread block prefers model's route for
    /// the same slot.
    /// </summary>
    private void RefreshCableOrganizerCableBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CableOrganizerModel model, CableOrganizerModel source)
    {
        // Keeps the slot between 1 and the route count. Math.Max(1, …) keeps the upper bound at
        // least 1, because Math.Clamp throws when min exceeds max. For example, 3 routes and
        // _clipSlot 5 give slot 3, and 0 routes give slot 1.
        int slot = Math.Clamp(_clipSlot, 1, Math.Max(1, CableOrganizerRoutes.Count(values)));
        var (size, hole, major) = CableOrganizerParameterResolver.RouteValues(values, slot);
        bool derived = CableOrganizerParameterResolver.E(values, "expr") == "dd";
        bool narrow = CableOrganizerParameterResolver.E(values, "entry") == "narrow";
        // Null when source has no route with this slot number; the Lip line and the entry figure
        // are skipped in that case.
        var route = source.Routes.FirstOrDefault(r => r.Slot == slot);
        // Builds a tag such as "C2" for slot 2. Invariant culture keeps the digits
        // culture-independent in every caption that uses the tag.
        string tag = "C" + slot.ToString(CultureInfo.InvariantCulture);

        var dim = ClipBlock("route-derived");
        // The first line shows either the hole-derived text or the plain delta, and the second
        // line is always half the delta. With hole 10 and size 8, the delta is 2 mm and the half
        // delta is 1 mm.
        var dimLines = new List<DeskPlateLine>
        {
            derived
                ? new DeskPlateLine(CadTexts["CableOrganizer.Panel.HoleDerived"],
                    CadTexts.Format("CableOrganizer.Panel.HoleDerivedValue", ClipMm(hole), ClipMm(size), ClipMm(hole - size)), "Design.CableOrganizer.Derived.D")
                : new DeskPlateLine(CadTexts["CableOrganizer.Panel.DeltaDerived"],
                    ClipMm(hole - size) + " mm", "Design.CableOrganizer.Derived.Delta"),
            new DeskPlateLine(CadTexts["CableOrganizer.Panel.HalfDelta"],
                ClipMm((hole - size) / 2) + " mm", "Design.CableOrganizer.Derived.HalfDelta"),
        };
        if (narrow)
        {
            // Only for a narrow entry: the shortfall is size minus the smaller of major and hole,
            // clamped at zero. Size 8, major 7 and hole 10 give 1 mm; size 6 with the same values
            // gives 0.
            dimLines.Add(new DeskPlateLine(CadTexts["CableOrganizer.Panel.Need"],
                ClipMm(Math.Max(0, size - Math.Min(major, hole))) + " mm", "Design.CableOrganizer.Derived.Need"));
        }
        if (route != null)
        {
            dimLines.Add(new DeskPlateLine(CadTexts["CableOrganizer.Panel.Lip"],
                ClipMm(route.Section.Lip) + " mm", "Design.CableOrganizer.Derived.Lip"));
        }
        dim.Lines = dimLines;
        // The caption switches between the equal-scope and per-route texts on "dmode", and both
        // take the slot tag.
        dim.Caption = CadTexts.Format(CableOrganizerParameterResolver.E(values, "dmode") == "equal"
            ? "CableOrganizer.Panel.ScopeEqual" : "CableOrganizer.Panel.ScopeRoute", tag);
        // A Danger notice appears only when the hole is smaller than the size, meaning the delta
        // is negative; otherwise the block gets no notices.
        dim.Notices = hole - size < 0
            ? new[] { new DeskPlateNotice(PpNoticeKind.Danger, CadTexts["CableOrganizer.Panel.NegativeDelta"], "Design.CableOrganizer.Derived.Negative") }
            : Array.Empty<DeskPlateNotice>();
        vm.SetBlock("route-derived", dim);

        var entry = ClipBlock("entry-figure");
        // The entry details and figure need both a matching route and source geometry; in any
        // other case the else branch empties the block.
        if (route != null && source.HasGeometry)
        {
            var path = route.Path;
            entry.Lines = new List<DeskPlateLine>
            {
                new(CadTexts["CableOrganizer.Panel.Rigid"],
                    path.Ok
                        ? CadTexts.Format("CableOrganizer.Panel.RigidOk", path.Steps, ClipMm(Math.Max(0, path.Worst)))
                        : CadTexts.Format("CableOrganizer.Panel.RigidBlocked",
                            CadTexts["CableOrganizer.Arg.part." + path.First.Part], ClipMm(path.First.Penetration), ClipMm(path.FirstDrop), ClipMm(path.Need)),
                    "Design.CableOrganizer.Entry.Rigid"),
                new(CadTexts["CableOrganizer.Panel.Exit"],
                    CadTexts[path.Ok ? "CableOrganizer.Panel.ExitOk" : "CableOrganizer.Panel.ExitBlocked"],
                    "Design.CableOrganizer.Entry.Exit"),
                new(CadTexts["CableOrganizer.Panel.Hold"],
                    CadTexts[narrow ? "CableOrganizer.Panel.HoldNarrow" : "CableOrganizer.Panel.HoldOpen"],
                    "Design.CableOrganizer.Entry.Hold"),
                new(CadTexts["CableOrganizer.Panel.Section"],
                    CadTexts["CableOrganizer.Panel.SectionValue"], "Design.CableOrganizer.Entry.Section"),
            };
            // The figure builder returns the drawing and hands back the accent through the out
            // parameter, which becomes FigureAccent.
            entry.Figure = CableOrganizerEntryFigure(source, route, out var ear);
            entry.FigureAccent = ear;
            entry.FigureCaption = CadTexts.Format("CableOrganizer.Panel.EntryFigure.Caption",
                tag, ClipMm(route.Entry), ClipMm(route.Hole), ClipMm(route.Diameter),
                ClipMm(route.Section.Lip), ClipMm(route.Section.Bottom), ClipMm(route.Delta));
        }
        else
        {
            // Every figure field is set explicitly here, so the block carries no figure, accent or
            // caption when the route or geometry is missing.
            entry.Lines = Array.Empty<DeskPlateLine>();
            entry.Figure = null;
            entry.FigureAccent = null;
            entry.FigureCaption = "";
        }
        entry.Caption = "";
        // The rule notice is always present, and its text depends only on the entry mode.
        entry.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts[narrow ? "CableOrganizer.Panel.EntryRuleNarrow" : "CableOrganizer.Panel.EntryRuleOpen"], "Design.CableOrganizer.Entry.Rule") };
        vm.SetBlock("entry-figure", entry);

        var thread = ClipBlock("thread-note");
        // Prefers the route from model for this slot and falls back to the source route. When
        // neither exists, the thread block has no lines.
        var threaded = (model.Routes.FirstOrDefault(r => r.Slot == slot) ?? route);
        thread.Lines = threaded != null
            ? new DeskPlateLine[]
            {
                new(CadTexts["CableOrganizer.Panel.Radial"],
                    CadTexts[narrow ? "CableOrganizer.Panel.RadialNarrow" : threaded.Path.Ok ? "CableOrganizer.Panel.RadialOk" : "CableOrganizer.Panel.RadialBlocked"],
                    "Design.CableOrganizer.Thread.Radial"),
                new(CadTexts["CableOrganizer.Panel.Threading"],
                    CadTexts["CableOrganizer.Panel.Thread." + threaded.Thread.State], "Design.CableOrganizer.Thread.State"),
            }
            : Array.Empty<DeskPlateLine>();
        thread.Caption = "";
        thread.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["CableOrganizer.Panel.ThreadRule"], "Design.CableOrganizer.Thread.Rule") };
        vm.SetBlock("thread-note", thread);
    }

    /// <summary>
    /// Fills the "base-derived" and "arrange-figure" blocks from source. Only the unused model
    /// parameter differs from the cable method's signature.
    /// </summary>
    private void RefreshCableOrganizerLayoutBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CableOrganizerModel model, CableOrganizerModel source)
    {
        // The length mode picks both the W label and the base rule notice.
        bool derived = CableOrganizerParameterResolver.E(values, "lenMode") == "derived";

        var basis = ClipBlock("base-derived");
        // The W line appears only when source has geometry; the caption and rule notice are set
        // either way.
        basis.Lines = source.HasGeometry
            ? new DeskPlateLine[]
            {
                new(CadTexts[derived ? "CableOrganizer.Panel.WDerived" : "CableOrganizer.Panel.WFixed"],
                    ClipMm(source.W) + " mm", "Design.CableOrganizer.Derived.W"),
            }
            : Array.Empty<DeskPlateLine>();
        basis.Caption = CadTexts["CableOrganizer.Panel.BasisLabel"];
        basis.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts[derived ? "CableOrganizer.Panel.BaseRuleDerived" : "CableOrganizer.Panel.BaseRuleFixed"],
            "Design.CableOrganizer.Base.Rule") };
        vm.SetBlock("base-derived", basis);

        var arrange = ClipBlock("arrange-figure");
        // The property pattern both checks that Layout is not null and binds it to lay for the
        // lines below.
        if (source.HasGeometry && source.Layout is { } lay)
        {
            // A single route always shows the single-layout text. Otherwise the layout kind picks
            // the text: "derived" shows Gap, falling back to B. "mountFixed" shows the full block
            // width as twice BlockHalf. Any other kind shows W. A missing Usable value is shown as
            // 0.
            string layout = source.Count == 1
                ? CadTexts["CableOrganizer.Panel.LayoutSingle"]
                : lay.Kind switch
                {
                    "derived" => CadTexts.Format("CableOrganizer.Panel.LayoutDerived", ClipMm(source.Gap ?? source.B), ClipMm(source.EndUse)),
                    "mountFixed" => CadTexts.Format("CableOrganizer.Panel.LayoutMountFixed", ClipMm(2 * source.BlockHalf), ClipMm(source.EndUse), ClipMm(lay.Usable ?? 0)),
                    _ => CadTexts.Format("CableOrganizer.Panel.LayoutFixed", ClipMm(source.W), ClipMm(source.EndUse), ClipMm(lay.Usable ?? 0))
                };
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["CableOrganizer.Panel.Layout"], layout, "Design.CableOrganizer.Arrange.Kind"),
                new(CadTexts["CableOrganizer.Panel.Projection"],
                    CadTexts.Format("CableOrganizer.Panel.ProjectionValue", ClipMm(lay.Projection)), "Design.CableOrganizer.Arrange.Projection"),
                new(CadTexts["CableOrganizer.Panel.Occupancy"],
                    ClipMm(source.Span) + " mm", "Design.CableOrganizer.Arrange.Occupancy"),
            };
            // The centre-distance and real-gap lines are added only when their lists are
            // non-empty, joined with " / ".
            if (lay.CenterDistances.Count > 0) lines.Add(new(CadTexts["CableOrganizer.Panel.CenterDistance"],
                string.Join(" / ", lay.CenterDistances.Select(ClipMm)) + " mm", "Design.CableOrganizer.Arrange.Centers"));
            if (source.RealGaps.Count > 0) lines.Add(new(CadTexts["CableOrganizer.Panel.RealGap"],
                string.Join(" / ", source.RealGaps.Select(ClipMm)) + " mm", "Design.CableOrganizer.Arrange.Gaps"));
            lines.Add(new(CadTexts["CableOrganizer.Panel.EndSolid"],
                CadTexts.Format("CableOrganizer.Panel.EndSolidValue",
                    ClipMm(source.EndLeft), ClipMm(source.EndRight), ClipMm(source.E)), "Design.CableOrganizer.Arrange.Ends"));
            // Lists every route's label with its section Zc, separated by " / ", with one unit
            // suffix at the end.
            lines.Add(new(CadTexts["CableOrganizer.Panel.AxisHeight"],
                string.Join(" / ", source.Routes.Select(r => r.Label + " " + ClipMm(r.Section.Zc))) + " mm", "Design.CableOrganizer.Arrange.Axis"));

            arrange.Lines = lines;
            // Passes the raw _clipSlot, not a clamped slot, to the figure builder, which returns
            // the accent through the out parameter.
            arrange.Figure = CableOrganizerArrangeFigure(source, _clipSlot, out var accent);
            arrange.FigureAccent = accent;
            arrange.FigureCaption = CadTexts["CableOrganizer.Panel.ArrangeFigure.Caption"];
        }
        else
        {
            arrange.Lines = Array.Empty<DeskPlateLine>();
            arrange.Figure = null;
            arrange.FigureAccent = null;
            arrange.FigureCaption = "";
        }
        arrange.Caption = "";
        arrange.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["CableOrganizer.Panel.ArrangeRule"], "Design.CableOrganizer.Arrange.Rule") };
        vm.SetBlock("arrange-figure", arrange);
    }

    /// <summary>
    /// Fills the "mount-note", "pad-note", "mount-figure", "material" and "sequence" blocks. The
    /// mount mode decides which of the pad and screw blocks is detailed; the other one becomes a
    /// single dormant note.
    /// </summary>
    private void RefreshCableOrganizerMountBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, CableOrganizerModel source)
    {
        bool screw = CableOrganizerParameterResolver.E(values, "mount") == "screw";
        // Shown as the pad-fit value when PadMargin has no value.
        const string em = "—";

        vm.SetBlock("mount-note", ClipNote("mount-note", PpNoticeKind.Info,
            CadTexts[screw ? "CableOrganizer.Panel.MountRuleScrew" : "CableOrganizer.Panel.MountRuleAdhesive"]));

        if (screw)
        {
            vm.SetBlock("pad-note", ClipNote("pad-note", PpNoticeKind.Info,
                CadTexts["CableOrganizer.Panel.PadDormant"]));
        }
        else
        {
            var pad = ClipBlock("pad-note");
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["CableOrganizer.Panel.Surface"],
                    CadTexts.Format("CableOrganizer.Panel.SurfaceValue", ClipMm(source.W), ClipMm(source.Dp), ClipMm(source.Rb)),
                    "Design.CableOrganizer.Pad.Surface"),
            };
            // The pad-fit line exists only when "pad.on" is set. A non-negative margin uses the
            // margin text, and a negative one uses the overhang text with its absolute value, so
            // -1.5 shows as 1.5.
            if (CableOrganizerParameterResolver.B(values, "pad.on"))
            {
                var gap = source.PadMargin;
                lines.Add(new DeskPlateLine(CadTexts["CableOrganizer.Panel.PadFit"],
                    gap is double v ? CadTexts.Format(v >= 0 ? "CableOrganizer.Panel.PadMargin" : "CableOrganizer.Panel.PadOver", ClipMm(Math.Abs(v))) : em,
                    "Design.CableOrganizer.Pad.Fit"));
            }
            pad.Lines = lines;
            pad.Caption = "";
            // The pad figure needs geometry; without it the figure fields are cleared.
            if (source.HasGeometry)
            {
                pad.Figure = CableOrganizerMountFigure(source, values, out var accent);
                pad.FigureAccent = accent;
                pad.FigureCaption = CadTexts["CableOrganizer.Panel.PadFigure.Caption"];
            }
            else
            {
                pad.Figure = null;
                pad.FigureAccent = null;
                pad.FigureCaption = "";
            }
            // The rule text falls back to the unknown-pad notice when "pad.on" is off.
            pad.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts[CableOrganizerParameterResolver.B(values, "pad.on") ? "CableOrganizer.Panel.PadRule" : "CableOrganizer.Panel.PadUnknown"], "Design.CableOrganizer.Pad.Rule") };
            vm.SetBlock("pad-note", pad);
        }

        if (!screw)
        {
            vm.SetBlock("mount-figure", ClipNote("mount-figure", PpNoticeKind.Info,
                CadTexts["CableOrganizer.Panel.ScrewDormant"]));
        }
        else
        {
            var mount = ClipBlock("mount-figure");
            var lines = new List<DeskPlateLine>();
            // The screw details need geometry and a MountX value. The hole line shows MountHole
            // and twice MountX, so MountX 30 gives 60.
            if (source.HasGeometry && source.MountX is { } mx)
            {
                bool fixedSetting = CableOrganizerParameterResolver.E(values, "mpos") == "fixed";
                lines.Add(new(CadTexts["CableOrganizer.Panel.MountHole"],
                    CadTexts.Format(fixedSetting ? "CableOrganizer.Panel.MountHoleLocked" : "CableOrganizer.Panel.MountHoleAuto",
                        ClipMm(source.MountHole), ClipMm(2 * mx)), "Design.CableOrganizer.Mount.Hole"));
                // A missing MountEdge is shown as 0.
                lines.Add(new(CadTexts["CableOrganizer.Panel.MountEdge"], ClipMm(source.MountEdge ?? 0) + " mm", "Design.CableOrganizer.Mount.Edge"));
                var head = source.Head;
                // No head data gives the unknown text, and an Ok head lists seat, outer and
                // clearance values. Otherwise the conflict text is followed by a seat note only
                // when SeatOk is false, with 0.5 formatted into it, and a cable list only when
                // Hits is non-empty.
                lines.Add(new(CadTexts["CableOrganizer.Panel.Head"], head == null
                    ? CadTexts["CableOrganizer.Panel.HeadUnknown"]
                    : head.Ok ? CadTexts.Format("CableOrganizer.Panel.HeadOk", ClipMm(head.Seat), ClipMm(head.Outer), ClipMm(head.ToBlock))
                        : CadTexts["CableOrganizer.Panel.HeadConflict"]
                          + (head.SeatOk ? "" : CadTexts.Format("CableOrganizer.Panel.HeadSeatLow", ClipMm(head.Seat), CableOrganizerParameterResolver.F(0.5)))
                          + (head.Hits.Count > 0 ? CadTexts.Format("CableOrganizer.Panel.HeadCable",
                              string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], head.Hits)) : ""),
                    "Design.CableOrganizer.Mount.Head"));
                var tool = source.Tool;
                // A blocked tool shows the negated ToBlock clamped at zero, so ToBlock -2 shows 2
                // mm, plus the hit names or the "none" text.
                lines.Add(new(CadTexts["CableOrganizer.Panel.Tool"], tool == null
                    ? CadTexts["CableOrganizer.Panel.ToolUnknown"]
                    : tool.Ok ? CadTexts["CableOrganizer.Panel.ToolOk"]
                        : CadTexts.Format("CableOrganizer.Panel.ToolBlocked",
                            ClipMm(Math.Max(0, -tool.ToBlock)),
                            tool.Hits.Count > 0 ? string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], tool.Hits) : CadTexts["Template.None"]),
                    "Design.CableOrganizer.Mount.Tool"));
                // The end-zone width is W/2 minus BlockHalf; W 100 and BlockHalf 40 give 10 mm.
                lines.Add(new(CadTexts["CableOrganizer.Panel.EndZone"],
                    CadTexts.Format("CableOrganizer.Panel.EndZoneValue", ClipMm(source.W / 2 - source.BlockHalf), ClipMm(source.EarThickness)),
                    "Design.CableOrganizer.Mount.Zone"));
            }

            // Uses the same condition as the detail lines, so the figure appears exactly when
            // those lines do.
            if (source.HasGeometry && source.MountX.HasValue)
            {
                mount.Figure = CableOrganizerMountFigure(source, values, out var accent);
                mount.FigureAccent = accent;
                mount.FigureCaption = CadTexts["CableOrganizer.Panel.MountFigure.Caption"];
            }
            else
            {
                mount.Figure = null;
                mount.FigureAccent = null;
                mount.FigureCaption = "";
            }
            mount.Lines = lines;
            // Unlike the other blocks, this one keeps a caption label; the head rule notice is
            // always added.
            mount.Caption = CadTexts["CableOrganizer.Panel.MposLabel"];
            mount.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["CableOrganizer.Panel.HeadRule"], "Design.CableOrganizer.Mount.Rule") };
            vm.SetBlock("mount-figure", mount);
        }

        // Always built; the entry mode and mount mode choose which material texts apply, and the
        // others read as not used.
        var material = ClipBlock("material");
        material.Lines = new[]
        {
            new DeskPlateLine(CadTexts["CableOrganizer.Panel.Material.Entry"],
                CadTexts[CableOrganizerParameterResolver.E(values, "entry") == "narrow" ? "CableOrganizer.Panel.Material.EntryNarrow" : "CableOrganizer.Panel.Material.EntryOpen"], "Design.CableOrganizer.Material.Entry"),
            new DeskPlateLine(CadTexts["CableOrganizer.Panel.Material.Material"],
                CadTexts["CableOrganizer.Panel.Material.Unverified"], "Design.CableOrganizer.Material.Material"),
            new DeskPlateLine(CadTexts["CableOrganizer.Panel.Material.Adhesive"],
                CadTexts[screw ? "CableOrganizer.Panel.Material.NotUsed" : "CableOrganizer.Panel.Material.AdhesiveValue"], "Design.CableOrganizer.Material.Adhesive"),
            new DeskPlateLine(CadTexts["CableOrganizer.Panel.Material.Screw"],
                CadTexts[screw ? "CableOrganizer.Panel.Material.ScrewValue" : "CableOrganizer.Panel.Material.NotUsed"], "Design.CableOrganizer.Material.Screw"),
            new DeskPlateLine(CadTexts["CableOrganizer.Panel.Material.Cable"],
                CadTexts["CableOrganizer.Panel.Material.CableValue"], "Design.CableOrganizer.Material.Cable"),
        };
        material.Caption = "";
        material.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["CableOrganizer.Panel.Material.Rule"], "Design.CableOrganizer.Material.Rule") };
        vm.SetBlock("material", material);

        // The sequence has no lines, only three ordered step notices whose ids end in 1, 2 and 3.
        var seq = ClipBlock("sequence");
        seq.Lines = Array.Empty<DeskPlateLine>();
        seq.Caption = "";
        seq.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts[screw ? "CableOrganizer.Panel.Sequence.MountScrew" : "CableOrganizer.Panel.Sequence.MountAdhesive"], "Design.CableOrganizer.Sequence.1"),
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts[CableOrganizerParameterResolver.E(values, "entry") == "narrow" ? "CableOrganizer.Panel.Sequence.PlaceNarrow" : "CableOrganizer.Panel.Sequence.PlaceOpen"], "Design.CableOrganizer.Sequence.2"),
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["CableOrganizer.Panel.Sequence.Remove"], "Design.CableOrganizer.Sequence.3"),
        };
        vm.SetBlock("sequence", seq);
    }

    /// <summary>
    /// Builds the "summary" block: lines from the shown instance when there is one, followed by
    /// notices.
    /// </summary>
    private void RefreshCableOrganizerSummary(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CableOrganizerModel model, CadPartSetTemplateInstance? shown)
    {
        var summary = ClipBlock("summary");
        summary.Lines = shown != null ? CableOrganizerSummaryLines(shown) : Array.Empty<DeskPlateLine>();
        var notices = new List<DeskPlateNotice>();
        // The expected-result notice appears only when an instance is shown and its input differs
        // from the present values.
        if (shown != null && !CableOrganizerSameInput(values, shown))
        {
            // A valid model gives an Info pending notice and an invalid one a Warning conflict
            // notice. The expected size and the shown result version are appended only when the
            // model is valid and has geometry.
            notices.Add(new DeskPlateNotice(
                model.IsValid ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model.IsValid ? "PenHolder.Panel.Expected.Pending" : "PenHolder.Panel.Expected.Conflict"]
                + (model.HasGeometry && model.IsValid
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value", ClipT3(model.W, model.Dp, model.H), shown.ResultVersion) : ""),
                "Design.CableOrganizer.Summary.Expected"));
        }
        // The default-rule and reference notices are added on every call, after any
        // expected-result notice.
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule", CableOrganizerParameterResolver.F(90)),
            "Design.CableOrganizer.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["CableOrganizer.Panel.ReferenceNote"], "Design.CableOrganizer.Summary.Reference"));
        summary.Notices = notices;
        summary.Caption = "";
        vm.SetBlock("summary", summary);
    }

    /// <summary>
    /// Narrows doubles to float for Vector2, so the figure coordinates lose precision beyond float
    /// range.
    /// </summary>
    static Vector2 ClipV(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// Corner order is (x0,y0), (x1,y0), (x1,y1), (x0,y1), with no repeated closing point.
    /// </summary>
    static Vector2[] ClipRect(double x0, double y0, double x1, double y1)
        => [ClipV(x0, y0), ClipV(x1, y0), ClipV(x1, y1), ClipV(x0, y1)];

    /// <summary>
    /// Returns the given number of points, evenly spaced from angle 0 at (x+r, y), without
    /// repeating the first point. With four segments the points fall at 0°, 90°, 180° and 270°.
    /// </summary>
    static Vector2[] ClipCircle(double x, double y, double r, int segments = 40)
        => Enumerable.Range(0, segments)
            .Select(i => ClipV(x + r * Math.Cos(2 * Math.PI * i / segments), y + r * Math.Sin(2 * Math.PI * i / segments))).ToArray();

    static Vector2[] ClipRoundedRect(double x0, double y0, double x1, double y1, double r, int arc = 8)
    {
        // Clamps the radius to between zero and just under half the shorter side, so opposite arcs
        // cannot overlap. A 10 by 4 rectangle with r 5 uses a radius just under 2, and an inverted
        // rectangle ends with r 0.
        r = Math.Max(0, Math.Min(r, Math.Min(x1 - x0, y1 - y0) / 2 - 1e-6));
        // A radius at or near zero falls back to the plain four-point rectangle.
        if (r <= 1e-9) return ClipRect(x0, y0, x1, y1);
        var outline = new List<Vector2>();
        // Appends arc+1 points over a quarter turn starting at angle a0, using the captured
        // clamped radius and outline list.
        void Corner(double cx, double cy, double a0)
        {
            for (int i = 0; i <= arc; i++)
            {
                double a = a0 + Math.PI / 2 * i / arc;
                outline.Add(ClipV(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
        }
        // The corners are traced from the (x1,y0) corner through (x1,y1), (x0,y1) and (x0,y0),
        // each starting where the previous quarter ended. Straight sides join consecutive arcs,
        // giving 4*(arc+1) points, which is 36 with the default arc of 8.
        Corner(x1 - r, y0 + r, -Math.PI / 2);
        Corner(x1 - r, y1 - r, 0);
        Corner(x0 + r, y1 - r, Math.PI / 2);
        Corner(x0 + r, y0 + r, Math.PI);
        return outline.ToArray();
    }
}
