/*
 * Builds the sponge-rack design panel's text readouts, notices and figures from the template
 * values and a rack model, and publishes each one to the settings view model under a string key.
 * Each block is fetched with SrkBlock and cleared with SrkClear before its Lines, Notices and
 * figure properties are set, and is then passed to vm.SetBlock. Blocks that do not apply to the
 * current style or geometry are published as null. The arguments current, pending and shown feed
 * only SpongeRackSourceNotice; every measured value shown is read from source. The notice that
 * call returns is appended to the notices of most blocks.
 */
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using System.Diagnostics.CodeAnalysis;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;
namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Publishes three blocks: the style note, the sponge readout and the size readout. All three
    /// are published even when source is null or has no geometry; in that case the last two carry
    /// notices only.
    /// </summary>
    private void RefreshSpongeRackSpongeBlocks(
        TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        SpongeRackModel current, bool pending, SpongeRackModel? source,
        CadPartSetTemplateInstance? shown)
    {
        // The resolved style text becomes part of a localization key below, so each possible style
        // value needs its own "SpongeRack.Panel.StyleRule." entry.
        string style = SpongeRackParameterResolver.E(values, "style");

        // Note about the chosen shape.
        DeskPlateBlockViewModel note = SrkBlock("style-note");
        SrkClear(note);
        note.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Panel.StyleRule." + style], "Design.SpongeRack.Note.style"),
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Panel.SpongeRule"],
                "Design.SpongeRack.Note.sponge"),
        ];
        vm.SetBlock("style-note", note);

        // The "sponge" argument is passed through so the source notice can be worded for this
        // group; it may return null.
        DeskPlateNotice? lag = SpongeRackSourceNotice(current, pending, source, shown,
            "sponge");
        // Wrapping the optional notice as a zero- or one-element array lets it be spread into
        // every notices collection below without a null check at each use.
        DeskPlateNotice[] lagArray = lag == null ? [] : [lag];

        DeskPlateBlockViewModel readout = SrkBlock("sponge-readout");
        SrkClear(readout);
        // The corner rule is always the first notice, so any warning added below comes after it.
        List<DeskPlateNotice> warnings = new()
        {
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Sponge.CornerRule"],
                "Design.SpongeRack.Sponge.CornerRule"),
        };
        // Without geometry, no Lines are assigned after the clear, and the readout keeps only its
        // notices.
        if (source is { HasGeometry: true } sponge)
        {
            List<DeskPlateLine> lines = new()
            {
                new DeskPlateLine(CadTexts["SpongeRack.Sponge.Pose"],
                    CadTexts.Format("SpongeRack.Sponge.PoseValue",
                        SrkMm(sponge.SpongeX), SrkMm(sponge.SpongeY), SrkMm(sponge.SpongeZ),
                        SpongeRackChoiceName("s.or", SpongeRackParameterResolver.E(values, "s.or"))),
                    "Design.SpongeRack.Sponge.Pose"),
            };
            // Three exclusive cases. If the sponge is unused, only an Info notice is added. If it
            // is used but SpongeOn is false, a Danger notice is added and no further lines are
            // built. Only the final case adds the margin, entry, support, path and lean lines.
            if (!sponge.SpongeUsed)
            {
                warnings.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts["SpongeRack.Sponge.Off"], "Design.SpongeRack.Sponge.Off"));
            }
            else if (!sponge.SpongeOn)
            {
                // The message places the radius the template asked for under "s.r" beside the
                // model's SpongeRadiusMaximum.
                warnings.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("SpongeRack.Sponge.CornerBad",
                        SrkMm(SpongeRackParameterResolver.N(values, "s.r")),
                        SrkMm(sponge.SpongeRadiusMaximum)),
                    "Design.SpongeRack.Sponge.CornerBad"));
            }
            else
            {
                // The margin line needs both values. If either SpongeMargin or SpongeFree is null,
                // the line is skipped rather than printed partly empty.
                if (sponge.SpongeMargin is double m && sponge.SpongeFree is (double x, double y))
                {
                    // The sign picks the wording and the magnitude is printed, so m = -0.8 shows
                    // 0.8 with the MarginShort text, and m = 0 still counts as MarginValue.
                    lines.Add(new DeskPlateLine(CadTexts["SpongeRack.Sponge.Margin"],
                        CadTexts.Format(m >= 0 ? "SpongeRack.Sponge.MarginValue" : "SpongeRack.Sponge.MarginShort",
                            SrkMm(Math.Abs(m)), SrkMm(x), SrkMm(y)),
                        "Design.SpongeRack.Sponge.Margin"));
                }

                lines.Add(new DeskPlateLine(CadTexts["SpongeRack.Sponge.Entry"],
                    CadTexts.Format("SpongeRack.Sponge.EntryValue",
                        SrkMm(sponge.EntryDepth), SrkMm(sponge.Yn), SrkMm(sponge.Lip),
                        SrkMm(sponge.SpongeY)),
                    "Design.SpongeRack.Sponge.Entry"));

                // Support is optional on the model, so the support line only appears when the
                // model carries one.
                SpongeRackSupport? support = sponge.Support;
                if (support != null)
                {
                    // Ok picks the text key. Both keys receive the same three arguments, including
                    // the fixed 21.
                    lines.Add(new DeskPlateLine(CadTexts["SpongeRack.Sponge.Support"],
                        CadTexts.Format(support.Ok ? "SpongeRack.Sponge.SupportOk" : "SpongeRack.Sponge.SupportBad",
                            support.Count, SrkMm(support.Offset), 21),
                        "Design.SpongeRack.Sponge.Support"));
                }

                // Name the obstacle the model itself records - if one was recorded at all.
                SpongeRackPathCheck? path = sponge.PathCheck;
                // Three outcomes. A recorded hit gives PathHit with progress, obstacle,
                // penetration and sample count. A check with no hit gives PathClear with its
                // sample count. No check at all gives PathNotChecked. The null-forgiving path!
                // holds because hit could only come from a non-null path.
                string collision = path?.Hit is { } hit
                    ? CadTexts.Format("SpongeRack.Sponge.PathHit",
                        SpongeRackParameterResolver.R(hit.Progress, 0),
                        SpongeRackArgumentText(hit.Obstacle), SrkMm(hit.Penetration), path!.Samples)
                    : sponge.PathCheck is { } clear
                        ? CadTexts.Format("SpongeRack.Sponge.PathClear", clear.Samples)
                        : CadTexts["SpongeRack.Sponge.PathNotChecked"];
                lines.Add(new DeskPlateLine(CadTexts["SpongeRack.Sponge.Path"],
                    CadTexts.Format("SpongeRack.Sponge.PathValue",
                        SrkMm(sponge.Path.Rise), SrkMm(5.0), collision),
                    "Design.SpongeRack.Sponge.Path"));

                // Lean is optional, so the line is added only when the model has a value.
                if (sponge.Lean is double lean)
                {
                    lines.Add(new DeskPlateLine(CadTexts["SpongeRack.Sponge.Lean"],
                        CadTexts.Format("SpongeRack.Sponge.LeanValue", SpongeRackParameterResolver.R(lean, 1)),
                        "Design.SpongeRack.Sponge.Lean"));
                }
            }

            // Lines are assigned once, after every branch above has finished adding to the list.
            readout.Lines = lines;
        }

        // Warnings come first and the source notice last. When lag is null, the spread adds
        // nothing.
        readout.Notices = [.. warnings, .. lagArray];
        vm.SetBlock("sponge-readout", readout);

        DeskPlateBlockViewModel size = SrkBlock("size-readout");
        SrkClear(size);
        // Like the sponge readout, the size block gets lines only when geometry exists.
        if (source is { HasGeometry: true } body)
        {
            // Only the exact text "net" selects the outer-size wording; any other value falls
            // through to the margin wording.
            bool net = SpongeRackParameterResolver.E(values, "dimBy") == "net";
            // The second line depends on net. With net, it echoes the template's W and D values.
            // Otherwise it shows differences taken from the model, for example Xn 80 and SpongeX
            // 70 print 10. The envelope key is suffixed with body.Style, so each style needs its
            // own entry.
            size.Lines =
            [
                new DeskPlateLine(CadTexts["SpongeRack.Size.Body"],
                    CadTexts.Format("SpongeRack.Size.BodyValue",
                        SrkMm(body.W), SrkMm(body.D), SrkMm(body.H), SrkMm(body.R)),
                    "Design.SpongeRack.Size.Body"),
                net
                    ? new DeskPlateLine(CadTexts["SpongeRack.Size.Derived"],
                        CadTexts.Format("SpongeRack.Size.DerivedOuter",
                            SrkMm(SpongeRackParameterResolver.N(values, "W")),
                            SrkMm(SpongeRackParameterResolver.N(values, "D"))),
                        "Design.SpongeRack.Size.Derived")
                    : new DeskPlateLine(CadTexts["SpongeRack.Size.Derived"],
                        CadTexts.Format("SpongeRack.Size.DerivedMargin",
                            SrkMm(body.Xn - body.SpongeX), SrkMm(body.Yn - body.SpongeY)),
                        "Design.SpongeRack.Size.Derived"),
                new DeskPlateLine(CadTexts["SpongeRack.Size.Inner"],
                    CadTexts.Format("SpongeRack.Size.InnerValue", SrkMm(body.Xn), SrkMm(body.Yn)),
                    "Design.SpongeRack.Size.Inner"),
                new DeskPlateLine(CadTexts["SpongeRack.Size.Envelope"],
                    CadTexts.Format("SpongeRack.Size.EnvelopeValue." + body.Style, SrkT3(body.EnvelopeSize)),
                    "Design.SpongeRack.Size.Envelope"),
            ];
        }

        // The size rule notice is set outside the geometry check, so the block is always published
        // with at least this notice.
        size.Notices =
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Size.Rule"], "Design.SpongeRack.Size.Rule"), .. lagArray];
        vm.SetBlock("size-readout", size);
    }

    /// <summary>
    /// Publishes the grid and rails figures, then either the drain and outlet pair or the drip
    /// readout. The two groups replace each other, so one is nulled whenever the other is filled.
    /// </summary>
    private void RefreshSpongeRackDrainBlocks(
        TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        SpongeRackModel current, bool pending, SpongeRackModel? source,
        CadPartSetTemplateInstance? shown)
    {
        string style = SpongeRackParameterResolver.E(values, "style");
        DeskPlateNotice? lag = SpongeRackSourceNotice(current, pending, source, shown, "drain");
        DeskPlateNotice[] lagArray = lag == null ? [] : [lag];

        // Without geometry, both grid-figure and rails-figure are set to null below rather than
        // left with notices.
        if (source is { HasGeometry: true } grid)
        {
            DeskPlateBlockViewModel figure = SrkBlock("grid-figure");
            SrkClear(figure);
            int slots = grid.SlotCount;
            // Every slot is bounded by a bar on each side, so there is one more bar than slots.
            // For example, 4 slots of 3 and bars of 1.5 give 12 + 7.5 = 19.5.
            double span = slots * grid.SlotWidth + (slots + 1) * grid.BarWidth;
            // The model's own style, not the template value, decides whether the grid is described
            // with ribs and channels or with slots and a frame.
            bool ribs = grid.Style == "S01";
            // The row reads RowOk while span exceeds SlotAvailable by no more than 5e-4, so a span
            // of exactly SlotAvailable also passes.
            figure.Lines =
            [
                new DeskPlateLine(CadTexts["SpongeRack.Grid.Row"],
                    CadTexts.Format(span <= grid.SlotAvailable + 5e-4 ? "SpongeRack.Grid.RowOk" : "SpongeRack.Grid.RowOver",
                        slots, SrkMm(grid.SlotWidth), slots + 1, SrkMm(grid.BarWidth),
                        SrkMm(span), SrkMm(grid.SlotAvailable)),
                    "Design.SpongeRack.Grid.Row"),
                new DeskPlateLine(CadTexts["SpongeRack.Grid.Slot"],
                    ribs ? CadTexts.Format("SpongeRack.Grid.ChannelValue", SrkMm(grid.Pitch), SrkMm(grid.Yn + 1.2))
                        : CadTexts.Format("SpongeRack.Grid.SlotValue", SrkMm(grid.Pitch), SrkMm(grid.SlotLength)),
                    "Design.SpongeRack.Grid.Slot"),
                ribs
                    ? new DeskPlateLine(CadTexts["SpongeRack.Grid.Channel"], CadTexts["SpongeRack.Grid.ChannelRoute"],
                        "Design.SpongeRack.Grid.Channel")
                    : new DeskPlateLine(CadTexts["SpongeRack.Grid.Frame"],
                        double.IsFinite(grid.SlotMargin)
                            ? CadTexts.Format(grid.SlotMargin >= 1.6 - 5e-4
                                ? "SpongeRack.Grid.FrameValue" : "SpongeRack.Grid.FrameThin",
                                SrkMm(grid.SlotMargin), SrkMm(1.6))
                            : CadTexts["SpongeRack.Grid.FrameNone"],
                        "Design.SpongeRack.Grid.Frame"),
            ];
            // The figure builder returns the main geometry and hands back the accent geometry
            // through the out parameter, and both are stored on the block.
            figure.Figure = SpongeRackGridFigure(grid, out Avalonia.Media.Geometry? gridAccent);
            figure.FigureAccent = gridAccent;
            figure.FigureCaption = CadTexts[ribs ? "SpongeRack.Grid.FigureCaptionRibs" : "SpongeRack.Grid.FigureCaption"];
            figure.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts[ribs ? "SpongeRack.Grid.RuleRibs" : "SpongeRack.Grid.Rule"],
                    "Design.SpongeRack.Grid.Rule"),
                .. lagArray,
            ];
            vm.SetBlock("grid-figure", figure);
            DeskPlateBlockViewModel rails = SrkBlock("rails-figure");
            SrkClear(rails);
            // This flag matters only when the model has no Window. It then chooses between
            // WindowNone, where the window is switched on but none was produced, and WindowOff.
            bool windowOn = SpongeRackParameterResolver.B(values, "b.win");
            rails.Lines =
            [
                new DeskPlateLine(CadTexts["SpongeRack.Rails.Top"],
                    CadTexts.Format("SpongeRack.Rails.TopValue",
                        SrkMm(grid.ZRail), SrkMm(grid.ZSupport), SrkMm(grid.ZBackRail)),
                    "Design.SpongeRack.Rails.Top"),
                new DeskPlateLine(CadTexts["SpongeRack.Rails.Lip"],
                    grid.Lip > 0
                        ? CadTexts.Format("SpongeRack.Rails.LipValue",
                            SrkMm(grid.Lip), SrkMm(1.6), SrkMm(grid.EntryDepth))
                        : CadTexts.Format("SpongeRack.Rails.NoLip", SrkMm(grid.EntryDepth)),
                    "Design.SpongeRack.Rails.Lip"),
                new DeskPlateLine(CadTexts["SpongeRack.Rails.Window"],
                    grid.Window is { } win
                        ? CadTexts.Format("SpongeRack.Rails.WindowValue",
                            SrkMm(win.Y1 - win.Y0), SrkMm(win.Zt0 - win.Zw0), SrkMm(grid.WindowFrame))
                        : CadTexts[windowOn ? "SpongeRack.Rails.WindowNone" : "SpongeRack.Rails.WindowOff"],
                    "Design.SpongeRack.Rails.Window"),
            ];
            rails.Figure = SpongeRackSideFigure(grid, out Avalonia.Media.Geometry? sideAccent);
            rails.FigureAccent = sideAccent;
            rails.FigureCaption = CadTexts["SpongeRack.Rails.FigureCaption"];
            // The rails block adds no rule notice of its own, only the optional source notice.
            rails.Notices = lagArray;
            vm.SetBlock("rails-figure", rails);
        }
        else
        {
            vm.SetBlock("grid-figure", null);
            vm.SetBlock("rails-figure", null);
        }

        // Both the template value and the model's style must be S01. If they disagree, for example
        // while a rebuild is pending, the drip branch is shown instead.
        if (style == "S01" && source is { HasGeometry: true, Style: "S01" } path)
        {
            DeskPlateBlockViewModel route = SrkBlock("drain-figure");
            SrkClear(route);
            bool byRise = SpongeRackParameterResolver.E(values, "dr.by") == "rise";
            // The drain level at -path.Hd is used only in the gap line, where it is subtracted
            // from ZRailBottom.
            double sillFront = path.DrainAt(-path.Hd);
            route.Lines =
            [
                new DeskPlateLine(CadTexts["SpongeRack.Drain.Slope"],
                    CadTexts.Format(byRise ? "SpongeRack.Drain.SlopeRise" : "SpongeRack.Drain.SlopeAngle",
                        SpongeRackParameterResolver.R(path.Slope.Angle, 4), SrkMm(path.Slope.Rise), SrkMm(path.Slope.Length)),
                    "Design.SpongeRack.Drain.Slope"),
                new DeskPlateLine(CadTexts["SpongeRack.Drain.Gap"],
                    CadTexts.Format("SpongeRack.Drain.GapValue",
                        SrkMm(path.ZSupport - path.ZDrainHigh), SrkMm(path.ZRailBottom - sillFront), SrkMm(2.0)),
                    "Design.SpongeRack.Drain.Gap"),
                new DeskPlateLine(CadTexts["SpongeRack.Drain.Collector"],
                    CadTexts.Format("SpongeRack.Drain.CollectorValue", SrkMm(path.Collector), SrkMm(path.Tb)),
                    "Design.SpongeRack.Drain.Collector"),
            ];
            route.Figure = SpongeRackDrainFigure(path, out Avalonia.Media.Geometry? drainAccent);
            route.FigureAccent = drainAccent;
            route.FigureCaption = CadTexts["SpongeRack.Drain.FigureCaption"];
            route.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Drain.Rule"], "Design.SpongeRack.Drain.Rule"),
                .. lagArray,
            ];
            vm.SetBlock("drain-figure", route);

            DeskPlateBlockViewModel outlet = SrkBlock("outlet-readout");
            SrkClear(outlet);
            var lines = new List<DeskPlateLine>();
            SpongeRackOutlet? o = path.Outlet;
            // The opening line is added only when the model has an outlet; the sill and spout
            // lines always follow.
            if (o != null)
            {
                lines.Add(new DeskPlateLine(CadTexts["SpongeRack.Outlet.Opening"],
                    CadTexts.Format("SpongeRack.Outlet.OpeningValue", SrkMm(o.Width), SrkMm(o.Offset)),
                    "Design.SpongeRack.Outlet.Opening"));
            }

            // A retention depth of 0.05 or less uses the plain sill wording. Both keys receive the
            // sill height, depth and volume.
            lines.Add(new DeskPlateLine(CadTexts["SpongeRack.Outlet.Sill"],
                CadTexts.Format(path.RetentionDepth > 0.05 ? "SpongeRack.Outlet.SillRetention" : "SpongeRack.Outlet.SillValue",
                    SrkMm(path.ZSill), SrkMm(path.RetentionDepth), SrkMl(path.RetentionVolume)),
                "Design.SpongeRack.Outlet.Sill"));
            SpongeRackSpout? spout = path.Spout;
            if (spout != null)
            {
                // TipSolid passes when it is within 5e-4 below 1.6. Both keys take the same
                // arguments and differ only in wording.
                string tip = spout.TipSolid >= 1.6 - 5e-4
                    ? CadTexts.Format("SpongeRack.Outlet.SpoutValue",
                        SrkMm(path.SpoutLength), SrkMm(spout.TipSolid), SrkMm(1.6))
                    : CadTexts.Format("SpongeRack.Outlet.SpoutThin",
                        SrkMm(path.SpoutLength), SrkMm(spout.TipSolid), SrkMm(1.6));
                lines.Add(new DeskPlateLine(CadTexts["SpongeRack.Outlet.Spout"], tip, "Design.SpongeRack.Outlet.Spout"));
            }
            else
            {
                lines.Add(new DeskPlateLine(CadTexts["SpongeRack.Outlet.Spout"],
                    CadTexts["SpongeRack.Outlet.NoSpout"], "Design.SpongeRack.Outlet.Spout"));
            }

            outlet.Lines = lines;
            outlet.Notices = lagArray;
            vm.SetBlock("outlet-readout", outlet);
            // The drip readout is cleared here because it belongs to the other branch and would
            // otherwise remain from an earlier refresh.
            vm.SetBlock("drip-readout", null);
        }
        else
        {
            // Nulling these two mirrors the drip-readout null in the S01 branch.
            vm.SetBlock("drain-figure", null);
            vm.SetBlock("outlet-readout", null);
            DeskPlateBlockViewModel drip = SrkBlock("drip-readout");
            SrkClear(drip);
            // Source may be null here, because this branch also runs when source is null. Lines
            // are set only when both source and its Drip exist.
            if (source?.Drip is { } catcher)
            {
                // "sink" prints the two template values "dst.n" and "dst.d". Any other mode is
                // looked up as a key suffixed with the mode text.
                string mode = SpongeRackParameterResolver.E(values, "dst.mode");
                drip.Lines =
                [
                    new DeskPlateLine(CadTexts["SpongeRack.Drip.Range"],
                        CadTexts.Format("SpongeRack.Drip.RangeValue", SrkMm(catcher.Near), SrkMm(catcher.Far)),
                        "Design.SpongeRack.Drip.Range"),
                    new DeskPlateLine(CadTexts["SpongeRack.Drip.Catch"],
                        mode == "sink"
                            ? CadTexts.Format("SpongeRack.Drip.CatchValue",
                                SrkMm(SpongeRackParameterResolver.N(values, "dst.n")),
                                SrkMm(SpongeRackParameterResolver.N(values, "dst.d")))
                            : CadTexts["SpongeRack.Drip.Catch." + mode],
                        "Design.SpongeRack.Drip.Catch"),
                ];
            }

            // The drip rule notice is set regardless of whether lines were built, so the block is
            // always published in this branch.
            drip.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Drip.Rule"], "Design.SpongeRack.Drip.Rule"),
                .. lagArray,
            ];
            vm.SetBlock("drip-readout", drip);
        }
    }
}
