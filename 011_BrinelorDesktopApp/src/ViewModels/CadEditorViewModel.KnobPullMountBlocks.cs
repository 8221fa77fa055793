/*
 * Fills the four read-only knob-pull mount panels (board, hardware, pocket, chain) from a resolved
 * model and stores each in the template settings view model. For each panel, the code fetches the
 * block by key, clears it, and refills its lines, notices, actions and figure. It then writes the
 * block back with SetBlock under the same key. Detail lines are built only when the source model
 * exists and has geometry; otherwise a block keeps just its own notices plus the shared source
 * notice. Two helpers format the pocket entry text and the per-position hole text that the board
 * lines use.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the blocks in a fixed order: board, hardware, pocket, chain. Only source drives the
    /// content; current, pending and shown are used only to produce the shared source notice.
    /// </summary>
    void RefreshKnobPullMountBlocks(
        TemplateSettingsViewModel vm,
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        KnobPullModel? current,
        bool pending,
        KnobPullModel? source,
        CadPartSetTemplateInstance shown)
    {
        // The notice is computed once and appended to all four blocks. A null result means no
        // block gets an extra notice.
        DeskPlateNotice? sourceNotice = KnobPullSourceNotice(current, pending, source, shown, "mount");
        // Wrapping the optional notice in an array lets each block spread it with `..`. An empty
        // array adds nothing.
        DeskPlateNotice[] sourceNotices = sourceNotice is null ? System.Array.Empty<DeskPlateNotice>() : new[] { sourceNotice };

        DeskPlateBlockViewModel board = KplBlock("board-readout");
        // Clearing happens on every refresh because Lines below is assigned only when the source
        // has geometry.
        KplClear(board);
        var boardNotices = new System.Collections.Generic.List<DeskPlateNotice>();
        // The rule notice is added first and is kept whether or not a source exists.
        boardNotices.Add(new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts["KnobPull.Board.Rule"],
            "Design.KnobPull.Board.Rule"));

        // The pattern needs a non-null source with HasGeometry true; a null source or one without
        // geometry leaves the block with notices only.
        if (source is { HasGeometry: true } viaBoard)
        {
            KnobPullModel m = viaBoard;
            var lines = new System.Collections.Generic.List<DeskPlateLine>
            {
                new(CadTexts["KnobPull.Board.Source"],
                    KnobPullChoiceName("b.src", m.BoardSource),
                    "Design.KnobPull.Board.Source"),
            };
            // When the board is switched off, only the source line is shown and an info notice
            // explains why. When it is on but Board is null, the block shows the source line
            // alone, with no notice.
            if (!m.BoardUse)
            {
                boardNotices.Add(new DeskPlateNotice(
                    PpNoticeKind.Info,
                    CadTexts["KnobPull.Board.Off"],
                    "Design.KnobPull.Board.Off"));
            }
            else if (m.Board is { } panel)
            {
                lines.Add(new(CadTexts["KnobPull.Board.Size"],
                    CadTexts.Format("KnobPull.Board.SizeValue", KpMm(panel.T), KpMm(panel.Dh)),
                    "Design.KnobPull.Board.Size"));
                // Without a knob, each position gets its own axis line labelled by its side id.
                // With a knob, only the first position is shown, as the knob hole, and an empty
                // position list adds nothing.
                if (!m.Knob)
                {
                    foreach (KnobPullPosition p in m.Positions)
                    {
                        lines.Add(new(CadTexts.Format("KnobPull.Board.Axis", CadTexts["KnobPull.Side." + p.Id]),
                            KnobPullHoleText(m, p),
                            "Design.KnobPull.Board.Axis." + p.Id));
                    }
                }
                else if (m.Positions.FirstOrDefault() is { } k)
                {
                    lines.Add(new(CadTexts["KnobPull.Board.KnobHole"],
                        KnobPullHoleText(m, k),
                        "Design.KnobPull.Board.KnobHole"));
                }
            }
            board.Lines = lines;
        }
        // Block notices come first and the shared source notice comes last.
        board.Notices = [.. boardNotices, .. sourceNotices];
        vm.SetBlock("board-readout", board);

        DeskPlateBlockViewModel hw = KplBlock("hw-readout");
        KplClear(hw);
        var hwNotices = new System.Collections.Generic.List<DeskPlateNotice>();
        hwNotices.Add(new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts["KnobPull.Hardware.Rule"],
            "Design.KnobPull.Hardware.Rule"));

        if (source is { HasGeometry: true } via)
        {
            KnobPullModel m = via;
            var lines = new System.Collections.Generic.List<DeskPlateLine>
            {
                new(CadTexts["KnobPull.Hardware.Source"],
                    KnobPullChoiceName("h.src", m.HardwareSource),
                    "Design.KnobPull.Hardware.Source"),
            };
            if (!m.HardwareUse)
            {
                hwNotices.Add(new DeskPlateNotice(
                    PpNoticeKind.Info,
                    CadTexts["KnobPull.Hardware.Off"],
                    "Design.KnobPull.Hardware.Off"));
            }
            else if (m.Screw is { } bolt && m.Nut is { } dome)
            {
                lines.Add(new(CadTexts["KnobPull.Hardware.Screw"],
                    CadTexts.Format("KnobPull.Hardware.ScrewValue", KpMm(bolt.D), KpMm(bolt.L), KpMm(bolt.Dk), KpMm(bolt.K)),
                    "Design.KnobPull.Hardware.Screw"));
                // A nominal nut picks a different format key but passes the same three values.
                lines.Add(new(CadTexts["KnobPull.Hardware.Nut"],
                    CadTexts.Format(dome.Nominal ? "KnobPull.Hardware.NutNominal" : "KnobPull.Hardware.NutValue", KpMm(dome.Sf), KpMm(dome.M), KpMm(dome.EEffective)),
                    "Design.KnobPull.Hardware.Nut"));
                // Spec.Item3 is a nullable flag. Null gives "missing", false gives "mismatch", and
                // true gives "paired" or "unpaired" depending on Item4. For example, Item3 true
                // with Item4 false shows SpecUnpaired.
                lines.Add(new(CadTexts["KnobPull.Hardware.Spec"],
                    m.Spec.Item3 is { } mmOk
                        ? CadTexts[!mmOk ? "KnobPull.Hardware.SpecMismatch" : m.Spec.Item4 ? "KnobPull.Hardware.SpecPaired" : "KnobPull.Hardware.SpecUnpaired"]
                        : CadTexts["KnobPull.Hardware.SpecMissing"],
                    "Design.KnobPull.Hardware.Spec"));
                // The sides comparison only has meaning with several positions, so knob mode omits
                // it.
                if (!m.Knob)
                {
                    lines.Add(new(CadTexts["KnobPull.Hardware.Sides"],
                        CadTexts[m.SidesSame ? "KnobPull.Hardware.SidesSame" : "KnobPull.Hardware.SidesDiff"],
                        "Design.KnobPull.Hardware.Sides"));
                }
            }
            hw.Lines = lines;
        }
        hw.Notices = [.. hwNotices, .. sourceNotices];
        vm.SetBlock("hw-readout", hw);

        DeskPlateBlockViewModel pocket = KplBlock("pocket-readout");
        KplClear(pocket);
        var pocketNotices = new System.Collections.Generic.List<DeskPlateNotice>();
        // Unlike the other blocks, the pocket block gets its rule notice only after its content is
        // built. A missing source, missing geometry or a null Pocket leaves just the source
        // notice.
        if (source is { HasGeometry: true } via2 && via2.Pocket is { } pock)
        {
            KnobPullModel m = via2;
            // Knob mode looks up position "C", and otherwise the currently selected side _kplSide.
            // If that lookup returns null, the first position is used, so this branch requires at
            // least one position.
            KnobPullPosition p = m.Position(m.Knob ? "C" : _kplSide) ?? m.Positions[0];
            if (!m.Knob)
            {
                // Creates one side button per position. The button for the displayed side gets the
                // "soft" style and the others get "ghost". Clicking a button calls SetKnobPullSide
                // with that id. Knob mode adds no side buttons.
                pocket.Actions = [.. m.Positions.Select(item => new DeskPlateAction(
                        CadTexts["KnobPull.Side." + item.Id],
                        new CommunityToolkit.Mvvm.Input.RelayCommand(() => SetKnobPullSide(item.Id)),
                        "Design.KnobPull.Pocket.Side." + item.Id,
                        item.Id == p.Id ? "soft" : "ghost"))];
            }
            // The first three lines (slot, axial, entry) come straight from the pocket and the
            // model. The lines further down need per-position metrics.
            var lines = new System.Collections.Generic.List<DeskPlateLine>
            {
                new(CadTexts["KnobPull.Pocket.Slot"],
                    CadTexts.Format("KnobPull.Pocket.SlotValue", KpMm3(pock.Wp), KpMm3(pock.Hp), KpMm3(pock.We), KnobPullChoiceName("n.by", pock.Basis)),
                    "Design.KnobPull.Pocket.Slot"),
                new(CadTexts["KnobPull.Pocket.Axial"],
                    CadTexts.Format("KnobPull.Pocket.AxialValue", KpMm(pock.S), KpMm(pock.Top), KpMm(pock.Dc), KpMm(pock.B)),
                    "Design.KnobPull.Pocket.Axial"),
                new(CadTexts["KnobPull.Pocket.Entry"],
                    CadTexts.Format("KnobPull.Pocket.EntryValue", KnobPullEntryName(m, p)),
                    "Design.KnobPull.Pocket.Entry"),
            };
            // Metric lines appear only when the chosen position carries Metrics. Each one pairs a
            // measured value with a fixed constant written in the code (1.6, 2, 30, 12).
            if (p.Metrics is { } c)
            {
                lines.Add(new(CadTexts["KnobPull.Pocket.Wall"],
                    CadTexts.Format("KnobPull.Pocket.WallValue", KpMm3(c.Residual), KpMm(1.6)),
                    "Design.KnobPull.Pocket.Wall"));
                lines.Add(new(CadTexts["KnobPull.Pocket.Channel"],
                    CadTexts.Format("KnobPull.Pocket.ChannelValue", KpMm3(c.Channel), KpMm(2d)),
                    "Design.KnobPull.Pocket.Channel"));
                lines.Add(new(CadTexts["KnobPull.Pocket.Exit"],
                    c.EdgeAngle is { } edge
                        ? CadTexts.Format("KnobPull.Pocket.ExitValue", KpDeg(edge), KpDeg(30d))
                        : CadTexts["KnobPull.Pocket.ExitNone"],
                    "Design.KnobPull.Pocket.Exit"));
                // A null Fits, Rotation or Bearing all fall back to the same unchecked-hardware
                // text.
                lines.Add(new(CadTexts["KnobPull.Pocket.Fit"],
                    c.Fits is { } fits
                        ? CadTexts[fits ? "KnobPull.Pocket.FitOk" : "KnobPull.Pocket.FitBad"]
                        : CadTexts["KnobPull.Panel.UncheckedHardware"],
                    "Design.KnobPull.Pocket.Fit"));
                lines.Add(new(CadTexts["KnobPull.Pocket.Rotation"],
                    c.Rotation is { } rot
                        ? CadTexts.Format("KnobPull.Pocket.RotationValue", KpDeg(rot), KpDeg(12d))
                        : CadTexts["KnobPull.Panel.UncheckedHardware"],
                    "Design.KnobPull.Pocket.Rotation"));
                // Exact and range bearings use different format keys with the same three areas.
                lines.Add(new(CadTexts["KnobPull.Pocket.Bearing"],
                    c.Bearing is { } bear
                        ? CadTexts.Format(bear.Exact ? "KnobPull.Pocket.BearingExact" : "KnobPull.Pocket.BearingRange", KpArea(bear.Low), KpArea(bear.High), KpArea(bear.Nominal))
                        : CadTexts["KnobPull.Panel.UncheckedHardware"],
                    "Design.KnobPull.Pocket.Bearing"));
                // An unknown board contact leaves out the offset argument and formats only the
                // area and full area.
                lines.Add(new(CadTexts["KnobPull.Pocket.Board"],
                    c.Board.Unknown
                        ? CadTexts.Format("KnobPull.Pocket.BoardUnknown", KpArea(c.Board.Area), KpArea(c.Board.Full))
                        : CadTexts.Format("KnobPull.Pocket.BoardValue", KpArea(c.Board.Area), KpArea(c.Board.Full), KpMm3(c.Board.Offset)),
                    "Design.KnobPull.Pocket.Board"));
            }
            pocket.Lines = lines;
            // The figure builder also returns an optional accent geometry through its out
            // parameter, and that geometry is stored next to the figure.
            pocket.Figure = KnobPullPocketFigure(m, p, out Avalonia.Media.Geometry? onAccent);
            pocket.FigureAccent = onAccent;
            // In knob mode the caption always names side C, even if the lookup fell back to
            // another position.
            pocket.FigureCaption = CadTexts.Format("KnobPull.Pocket.FigureCaption", m.Knob ? CadTexts["KnobPull.Side.C"] : CadTexts["KnobPull.Side." + p.Id]);
            pocketNotices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["KnobPull.Pocket.Rule"],
                "Design.KnobPull.Pocket.Rule"));
        }
        pocket.Notices = [.. pocketNotices, .. sourceNotices];
        vm.SetBlock("pocket-readout", pocket);

        DeskPlateBlockViewModel chain = KplBlock("chain-readout");
        KplClear(chain);
        var chainNotices = new System.Collections.Generic.List<DeskPlateNotice>();
        chainNotices.Add(new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts["KnobPull.Chain.Rule"],
            "Design.KnobPull.Chain.Rule"));
        if (source is { HasGeometry: true } via3)
        {
            KnobPullModel m = via3;
            KnobPullChain a = m.Chain;
            var lines = new System.Collections.Generic.List<DeskPlateLine>();
            // With Known true, six measured chain lines are shown. Otherwise a single axial line
            // joins the Why reasons with the separator text.
            if (a.Known)
            {
                lines.Add(new(CadTexts["KnobPull.Chain.Head"],
                    CadTexts.Format("KnobPull.Chain.HeadValue", KpMm(a.YHead), KpMm(a.T), KpMm(a.W)),
                    "Design.KnobPull.Chain.Head"));
                lines.Add(new(CadTexts["KnobPull.Chain.Tip"],
                    CadTexts.Format("KnobPull.Chain.TipValue", KpMm(a.L), KpMm(a.T), KpMm(a.W), KpMm(a.YTip)),
                    "Design.KnobPull.Chain.Tip"));
                lines.Add(new(CadTexts["KnobPull.Chain.Protrusion"],
                    CadTexts.Format("KnobPull.Chain.ProtrusionValue", KpMm(a.Protrusion), KpMm(a.NutEnd)),
                    "Design.KnobPull.Chain.Protrusion"));
                // Clearances of 5e-4 or below count as bottomed out. For example, 0.0003 selects
                // ClearanceBottom and 0.01 selects ClearanceValue.
                lines.Add(new(CadTexts["KnobPull.Chain.Clearance"],
                    CadTexts.Format(a.Clearance > 5e-4 ? "KnobPull.Chain.ClearanceValue" : "KnobPull.Chain.ClearanceBottom", KpMm(a.Clearance), KpMm(a.B)),
                    "Design.KnobPull.Chain.Clearance"));
                // The nut-thread range is shown only when V2 is strictly greater than V1. Equal or
                // reversed bounds show the "none" text.
                lines.Add(new(CadTexts["KnobPull.Chain.NutThread"],
                    a.V2 > a.V1
                        ? CadTexts.Format("KnobPull.Chain.NutThreadValue", KpMm(a.V1), KpMm(a.V2), KpMm(a.EFull))
                        : CadTexts["KnobPull.Chain.NutThreadNone"],
                    "Design.KnobPull.Chain.NutThread"));
                // A non-finite E, meaning NaN or infinity, is reported as unknown instead of being
                // formatted.
                lines.Add(new(CadTexts["KnobPull.Chain.Engage"],
                    double.IsFinite(a.E)
                        ? CadTexts.Format("KnobPull.Chain.EngageValue", KpMm(a.E), KpMm(a.EFull))
                        : CadTexts["KnobPull.Chain.EngageUnknown"],
                    "Design.KnobPull.Chain.Engage"));
            }
            else
            {
                lines.Add(new(CadTexts["KnobPull.Chain.Axial"],
                    CadTexts.Format("KnobPull.Chain.AxialUnknown", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], a.Why.Select(KnobPullArgumentText))),
                    "Design.KnobPull.Chain.Axial"));
            }
            // The seat lines below do not depend on Known. Each appears whenever its data is
            // present.
            if (a.HeadOnWasher is { } w)
            {
                lines.Add(new(CadTexts["KnobPull.Chain.SeatHeadWasher"],
                    CadTexts.Format("KnobPull.Chain.SeatValue", KpMm3(w.Area), KpMm3(w.Ring)),
                    "Design.KnobPull.Chain.SeatHeadWasher"));
            }
            if (a.Head is { } bd)
            {
                lines.Add(new(CadTexts["KnobPull.Chain.SeatBoard"],
                    CadTexts.Format("KnobPull.Chain.SeatBoardValue", KnobPullArgumentText(bd.On), KpMm3(bd.Area), KpMm3(bd.Ring)),
                    "Design.KnobPull.Chain.SeatBoard"));
            }
            foreach (string u in a.Unknown)
            {
                // The id suffix is the current line count, so the ids stay distinct within the
                // block even when two reasons have the same text.
                lines.Add(new(CadTexts["KnobPull.Chain.Unchecked"], KnobPullArgumentText(u), "Design.KnobPull.Chain.Unchecked." + lines.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            // Lists every part whose state is "unknown" or "na", except the one keyed "axial".
            // Each such part gets one line with its reasons joined.
            foreach (KeyValuePair<string, KnobPullChainPart> partPair in a.Parts.Where(p => p.Value.State is "unknown" or "na" &&
                     p.Key != "axial"))
            {
                (string ev, KnobPullChainPart pt) = partPair;
                lines.Add(new(KnobPullArgumentText(pt.Name), CadTexts.Format("KnobPull.Chain.PartUnknown", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], pt.Why.Select(KnobPullArgumentText))), "Design.KnobPull.Chain.Part." + ev));
            }
            chain.Lines = lines;
            chain.Figure = KnobPullChainFigure(m, out Avalonia.Media.Geometry? boardAccent);
            chain.FigureAccent = boardAccent;
            chain.FigureCaption = CadTexts["KnobPull.Chain.FigureCaption"];
            // Adds at most three danger notices, taken in model order from issues whose code is in
            // ChainCodes. They come after the rule notice and before the source notice.
            foreach (TemplateValidationIssue q in m.Issues.Where(i => TorviNia.Core.Templates.KnobPullParameterResolver.ChainCodes.Contains(i.Code)).Take(3))
            {
                chainNotices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    KnobPullIssueText(q.Code, q.Message),
                    "Design.KnobPull.Chain.Issue." + q.Code));
            }
        }
        chain.Notices = [.. chainNotices, .. sourceNotices];
        vm.SetBlock("chain-readout", chain);
    }

    /// <summary>
    /// Without a knob, the entry text is always the outer-entry text. With a knob, it is the
    /// display name of the model's direction choice.
    /// </summary>
    string KnobPullEntryName(KnobPullModel model, KnobPullPosition position)
    {
        if (!model.Knob)
        {
            return CadTexts["KnobPull.Pocket.EntryOuter"];
        }
        return KnobPullChoiceName("k.dir", model.Direction);
    }

    /// <summary>
    /// Builds the text for one position. The first part gives the absolute hole X and the absolute
    /// position X, using 0 when Hole is null. The second part judges the offset dx.
    /// </summary>
    string KnobPullHoleText(KnobPullModel model, KnobPullPosition position)
    {
        string wringLine = CadTexts.Format("KnobPull.Board.AxisValue",
            KpMm(System.Math.Abs(position.Hole?.X ?? 0)), KpMm(System.Math.Abs(position.X)));
        double dx = System.Math.Abs(position.Dx);
        // A dx of 5e-4 or less counts as aligned. Otherwise HoleClearance decides: above 5e-4
        // means the offset passes, at or below means a mismatch, and null means unchecked. For
        // example, dx 0.2 with h 0.1 gives OffsetPass.
        string adjust = dx <= 5e-4
            ? CadTexts["KnobPull.Board.Aligned"]
            : (position.HoleClearance is { } h
                ? CadTexts.Format(h > 5e-4 ? "KnobPull.Board.OffsetPass" : "KnobPull.Board.Mismatch", KpMm3(dx), KpMm3(h))
                : CadTexts.Format("KnobPull.Board.OffsetUnchecked", KpMm3(dx)));
        // Knob mode returns only the offset judgement. Other modes put the axis values in front,
        // joined by the clause separator.
        if (!model.Knob)
        {
            return wringLine + CadTexts["KnobPull.Arg.ClauseSeparator"] + adjust;
        }
        return adjust;
    }
}
