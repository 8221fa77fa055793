/*
 * Builds the right-hand readout blocks of the light hook editor from the template model passed as
 * source, not from the editor's own values. The hook-readout block is set on every call. After it,
 * at most one style group is filled: the tape figure for S01, the hole figure for S02, or the
 * board and frame readouts for S03. The blocks of every other group are set to null, so they
 * disappear when the style changes. Each block is fetched with LhkBlock, reset with LhkClear,
 * filled with lines, figure and notices, then handed to vm.SetBlock. The same source notice is
 * appended to every block.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Правая колонка редактора осветительного крюка: плашки с расчётом гиба и сечения,
/// а для выбранного стиля - чертёж ленты, разметка отверстий или паз под доску с рамой.
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Собирает блоки <c>hook-readout</c>, <c>tape-figure</c>, <c>hole-figure</c>, <c>board-readout</c> и <c>frame-readout</c> для крюка.
    /// Строки результата берём из модели шаблона, не из редактора.
    /// </summary>
    private void RefreshLightHookMountBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, LightHookModel? current, bool pending,
        LightHookModel? source, CadPartSetTemplateInstance shown)
    {
        // The style comes from the parameter values, but each style group also checks
        // source.Style. While the two disagree, for example during a pending style edit, neither
        // style's group is shown.
        var style = LightHookParameterResolver.E(values, "style");
        var notice = LightHookSourceNotice(current, pending, source, shown, "mount");
        // An empty array when there is no notice, so every block can Concat it without a null
        // check.
        var notices = notice is null ? [] : new[] { notice };
        var hook = LhkBlock("hook-readout");
        // The block is cleared first because Lines are only assigned further down when the source
        // has geometry.
        LhkClear(hook);
        // A null source or one without geometry leaves the block with no lines, but it still gets
        // the rule notice and the source notice.
        if (source is { HasGeometry: true } mount)
        {
            hook.Lines = new List<DeskPlateLine>
            {
                new(CadTexts["LightHook.Hook.Bend"], CadTexts.Format("LightHook.Hook.BendValue", LhkMm(mount.Rb), LhkMm(mount.OuterBend), LhkMm(mount.T)), "Design.LightHook.Hook.Bend"),
                new(CadTexts["LightHook.Hook.Flat"], CadTexts.Format("LightHook.Hook.FlatValue", LhkMm(mount.Flat), LhkMm(mount.BearWidth)), "Design.LightHook.Hook.Flat"),
                new(CadTexts["LightHook.Hook.Section"], CadTexts.Format("LightHook.Hook.SectionValue", LhkMm(mount.B), LhkMm(mount.T), LhkMm(mount.Re), LhkMm(mount.SectionCircle)), "Design.LightHook.Hook.Section"),
                new(CadTexts["LightHook.Hook.Root"], CadTexts.Format("LightHook.Hook.RootValue", LhkMm(mount.Rr), LhkMm(mount.Rk), LightHookArgumentText(mount.FaceName)), "Design.LightHook.Hook.Root")
            };
        }
        // The fixed rule notice comes first, followed by the optional source notice.
        hook.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Hook.Rule"], "Design.LightHook.Hook.Rule")
        }.Concat(notices).ToArray();
        vm.SetBlock("hook-readout", hook);

        if (style == "S01" && source is { HasGeometry: true, Style: "S01" } tape)
        {
            var tape2 = LhkBlock("tape-figure");
            LhkClear(tape2);
            var tapeNotices = new List<DeskPlateNotice>();
            // A tape conflict takes precedence over the off state and the strip data. Lines are
            // only filled when tape is in use, there is no conflict and Tape is present, yet the
            // figure is drawn in every case.
            if (tape.TapeConflict is { } conflict)
            {
                tapeNotices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("LightHook.Tape.Conflict", LhkMm(conflict.Rc), LhkMm(conflict.Limit)), "Design.LightHook.Tape.Conflict"));
            }
            else if (!tape.TapeUse)
            {
                tapeNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Tape.Off"], "Design.LightHook.Tape.Off"));
            }
            else if (tape.Tape is { } strip)
            {
                tape2.Lines = new List<DeskPlateLine>
                {
                    new(CadTexts["LightHook.Tape.Area"], CadTexts.Format("LightHook.Tape.AreaValue", LhkMm(strip.W), LhkMm(strip.H), LhkMm(strip.Rc), LhkArea(strip.Area)), "Design.LightHook.Tape.Area"),
                    new(CadTexts["LightHook.Tape.Overlap"], CadTexts.Format("LightHook.Tape.OverlapValue", LhkArea(strip.Overlap), LhkArea(strip.Area)), "Design.LightHook.Tape.Overlap"),
                    new(CadTexts["LightHook.Tape.Out"], strip.Out.Count == 0 ? CadTexts["LightHook.Tape.OutNone"] : string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], strip.Out.Select(LightHookArgumentText)), "Design.LightHook.Tape.Out"),
                    new(CadTexts["LightHook.Tape.Offset"], CadTexts.Format("LightHook.Tape.OffsetValue", LhkMm3(strip.T)), "Design.LightHook.Tape.Offset")
                };
            }
            // The figure and its accent come from one call; the accent is returned through the out
            // parameter.
            tape2.Figure = LightHookFrontFigure(tape, out var tapeAccent);
            tape2.FigureAccent = tapeAccent;
            tape2.FigureCaption = CadTexts["LightHook.Tape.FigureCaption"];
            tapeNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Tape.Rule"], "Design.LightHook.Tape.Rule"));
            tapeNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Tape.Install"], "Design.LightHook.Tape.Install"));
            // The tape-specific notices (danger or off, then rule and install) come before the
            // source notice.
            tape2.Notices = tapeNotices.Concat(notices).ToArray();
            vm.SetBlock("tape-figure", tape2);
        }
        else
        {
            // Setting null removes the block, so a tape figure left from S01 does not stay after a
            // style switch.
            vm.SetBlock("tape-figure", null);
        }

        // The hole block is only built when exactly two hole X positions exist; any other count
        // clears it.
        if (style == "S02" && source is { HasGeometry: true, Style: "S02" } plate && plate.HoleX is { Length: 2 })
        {
            var hole = LhkBlock("hole-figure");
            LhkClear(hole);
            var holeRows = new List<DeskPlateLine>();
            // The edge-to-centre offset is half of what the pitch leaves of the plate width. For
            // example, width 30 and pitch 20 give (30 - 20) / 2 = 5 mm on each side.
            holeRows.Add(new DeskPlateLine(CadTexts["LightHook.Hole.Place"], CadTexts.Format("LightHook.Hole.PlaceValue", LhkMm(plate.HoleDiameter), LhkMm(plate.HolePitch), LhkMm((plate.PlateWidth - plate.HolePitch) / 2), LhkMm(plate.HoleZ)), "Design.LightHook.Hole.Place"));
            // The web is compared with 2 mm using a 0.0005 tolerance, so 1.9996 still gets the
            // normal wording. Below that, the "thin" wording is used. The 2 mm limit is passed
            // alongside for display.
            holeRows.Add(new DeskPlateLine(CadTexts["LightHook.Hole.Web"], CadTexts.Format(plate.HoleWeb >= 1.9995 ? "LightHook.Hole.WebValue" : "LightHook.Hole.WebThin", LhkMm(plate.HoleWeb), LhkMm(2)), "Design.LightHook.Hole.Web"));
            // Shows the smallest edge distance; an empty list gives NaN to LhkMm rather than
            // throwing.
            holeRows.Add(new DeskPlateLine(CadTexts["LightHook.Hole.Edge"], CadTexts.Format("LightHook.Hole.EdgeValue", LhkMm(plate.HoleEdge.DefaultIfEmpty(double.NaN).Min()), LhkMm(2)), "Design.LightHook.Hole.Edge"));
            // A negative minimum means the holes overlap the root and is shown as its absolute
            // value with the overlap wording. An empty list counts as 0, which uses the normal
            // wording. The 0.8 mm value is passed for display.
            holeRows.Add(new DeskPlateLine(CadTexts["LightHook.Hole.Root"], CadTexts.Format(plate.HoleRoot.DefaultIfEmpty(0).Min() >= 0d ? "LightHook.Hole.RootValue" : "LightHook.Hole.RootOverlap", LhkMm(Math.Abs(plate.HoleRoot.DefaultIfEmpty(0).Min())), LhkMm(0.8)), "Design.LightHook.Hole.Root"));
            // Three cases: an unknown head diameter, exactly two seats (both areas plus the first
            // seat's ring), or the "no seat" text for any other seat count.
            holeRows.Add(new DeskPlateLine(CadTexts["LightHook.Hole.Seat"], plate.HeadDiameter is null ? CadTexts["LightHook.Hole.HeadUnknown"] : plate.Seats.Count == 2 ? CadTexts.Format("LightHook.Hole.SeatValue", LhkArea(plate.Seats[0].Area), LhkArea(plate.Seats[1].Area), LhkArea(plate.Seats[0].Ring)) : CadTexts["LightHook.Hole.SeatNone"], "Design.LightHook.Hole.Seat"));
            // The heads clear when the pitch reaches the head diameter within 0.0005. For example,
            // head 8 and pitch 7.9996 clear, while pitch 7.9 overlaps by 0.1.
            holeRows.Add(new DeskPlateLine(CadTexts["LightHook.Hole.Heads"], plate.HeadDiameter is { } stride ? CadTexts.Format(plate.HolePitch >= stride - 0.0005 ? "LightHook.Hole.HeadsClear" : "LightHook.Hole.HeadsOverlap", LhkMm(stride), LhkMm(plate.HolePitch), LhkMm(Math.Abs(plate.HolePitch - stride))) : CadTexts["LightHook.Hole.HeadUnknown"], "Design.LightHook.Hole.Heads"));
            holeRows.Add(new DeskPlateLine(CadTexts["LightHook.Hole.Tool"], plate.ToolDiameter is { } tool ? CadTexts.Format("LightHook.Hole.ToolValue", LhkMm(tool)) : CadTexts["LightHook.Hole.ToolUnknown"], "Design.LightHook.Hole.Tool"));
            hole.Lines = holeRows;
            hole.Figure = LightHookFrontFigure(plate, out var holeAccent);
            hole.FigureAccent = holeAccent;
            hole.FigureCaption = CadTexts["LightHook.Hole.FigureCaption"];
            hole.Notices = new[]
            {
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Hole.Order"], "Design.LightHook.Hole.Order"),
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Hole.Rule"], "Design.LightHook.Hole.Rule")
            }.Concat(notices).ToArray();
            vm.SetBlock("hole-figure", hole);
        }
        else
        {
            vm.SetBlock("hole-figure", null);
        }

        // The S03 board style fills two blocks, and the else branch clears both together.
        if (style == "S03" && source is { HasGeometry: true, Style: "S03" } board)
        {
            var readout = LhkBlock("board-readout");
            LhkClear(readout);
            readout.Lines = new List<DeskPlateLine>
            {
                new(CadTexts["LightHook.Board.Slot"], CadTexts.Format("LightHook.Board.SlotValue", LhkMm3(board.SlotWidth), LhkMm3(board.BoardThickness), LhkMm3(board.SlotMargin)), "Design.LightHook.Board.Slot"),
                new(CadTexts["LightHook.Board.Pose"], CadTexts.Format(board.E0 > 0.0005 ? "LightHook.Board.PoseBand" : "LightHook.Board.PoseValue", LhkMm3(board.E0)), "Design.LightHook.Board.Pose"),
                new(CadTexts["LightHook.Board.Seat"], LightHookSeatText(board), "Design.LightHook.Board.Seat"),
                new(CadTexts["LightHook.Board.Flap"], CadTexts.Format("LightHook.Board.FlapValue", LhkMm(board.FlapLength), LhkMm(board.HookDrop)), "Design.LightHook.Board.Flap"),
                new(CadTexts["LightHook.Board.Return"], CadTexts.Format("LightHook.Board.ReturnValue", LhkMm(board.ReturnDepth)), "Design.LightHook.Board.Return")
            };
            readout.Notices = new[]
            {
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Board.Rule"], "Design.LightHook.Board.Rule")
            }.Concat(notices).ToArray();
            vm.SetBlock("board-readout", readout);

            var frame = LhkBlock("frame-readout");
            LhkClear(frame);
            frame.Lines = new List<DeskPlateLine>
            {
                new(CadTexts["LightHook.Frame.Size"], CadTexts.Format("LightHook.Frame.SizeValue", LhkMm(board.FrameWidth), LhkMm(board.BridgeThickness), LhkMm(board.FlapThickness), LhkMm(board.ReturnThickness)), "Design.LightHook.Frame.Size"),
                new(CadTexts["LightHook.Frame.Up"], board.UpAvailable is { } up ? CadTexts.Format("LightHook.Frame.UpKnown", LhkMm(board.LiftIn), LhkMm(board.BridgeThickness), LhkMm(board.Lifted), LhkMm(board.UpNeed), LhkMm(up)) : CadTexts.Format("LightHook.Frame.UpValue", LhkMm(board.LiftIn), LhkMm(board.BridgeThickness), LhkMm(board.Lifted), LhkMm(board.UpNeed)), "Design.LightHook.Frame.Up")
            };
            frame.Notices = new[]
            {
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Frame.Rule"], "Design.LightHook.Frame.Rule")
            }.Concat(notices).ToArray();
            vm.SetBlock("frame-readout", frame);
        }
        else
        {
            vm.SetBlock("board-readout", null);
            vm.SetBlock("frame-readout", null);
        }
    }

    /// <summary>
    /// Picks the board seat wording in priority order. A lift above 0.0005 wins: "near" as SeatWhy
    /// gives the near text, and any other value gives the far text. Next, a known seat with bearing
    /// above 0.0005 is a flat seat. A known seat without that bearing is a line contact, described
    /// by its side ("back", otherwise front) and Zb. With no seat at all, the unknown text is
    /// returned.
    /// </summary>
    private string LightHookSeatText(LightHookModel m)
    {
        if (m.Lifted > 0.0005)
        {
            return CadTexts.Format(m.SeatWhy == "near" ? "LightHook.Board.SeatLiftedNear" : "LightHook.Board.SeatLiftedFar", LhkMm(m.Lifted));
        }
        return m.BoardSeat is { } seat
            ? seat.Bear > 0.0005
                ? CadTexts.Format("LightHook.Board.SeatFlat", LhkMm(seat.Bear))
                : CadTexts.Format("LightHook.Board.SeatLine", LightHookArgumentText(LightHookParameterResolver.Phrase(seat.At == "back" ? "seat.back" : "seat.front")), LhkMm3(seat.Zb))
            : CadTexts["LightHook.Board.SeatUnknown"];
    }
}
