/*
 * Runs the 2D hand-stamp drawing session held in _hs2d, where canvas input builds a pending stroke
 * in session.Pts that finishing turns into a ring (outer mode) or a line or fill item (art mode).
 * Nearly every entry point first gets the session from HandStamp2DActive, returns silently when
 * there is none, and ends with RefreshHandStamp2D so the canvas and notes redraw. Changes to
 * rings, items or node positions go through HandStamp2DEdit with a localized label, and
 * session.Hist and session.Fut hold the undo and redo steps. Before the user moves elsewhere,
 * PassHandStamp2DGateAsync asks whether unsaved drawing work should be adopted or discarded. Undo
 * and redo from the editor are routed here while a session is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

#nullable disable

public sealed partial class CadEditorViewModel : ObservableObject
{

    // Reloads the saved drawing into an untouched session so it follows parameter changes.
    private void RebaseHandStamp2DIfClean()
    {
        var session = _hs2d;
        // Only a session with no pending stroke, no drag in progress and Key still equal to Base
        // is rebased, so any user edit stops the reload.
        if (session == null || !HandStamp2DBelongs(session) || session.Pts.Count > 0 || session.Drag != null || session.Key != session.Base)
        {
            return;
        }

        var values = HandStampValues();
        var items = HandStampParameterResolver.Items(values);
        // When the parameters resolve to no items, the session keeps its current content.
        if (items == null)
        {
            return;
        }

        var drawing = HandStampParameterResolver.Drawing(values);
        // A missing drawing yields an empty ring list rather than null, so later ring counts are
        // safe.
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> rings = [.. drawing?.Rings ?? Array.Empty<IReadOnlyList<CookieCutterPoint>>()];
        IReadOnlyList<string> ids = [.. HandStampParameterResolver.DrawIds(drawing)];
        // The reference source is reloaded before the comparison, so a changed RefFrom alone
        // forces the rebase even when the crop key still matches.
        string previousRef = session.RefFrom;
        HandStamp2DLoadReference(session, values);
        // Same crop key as the stored Base and the same reference source means the content is
        // already current.
        if (HandStampParameterResolver.CropKey(items, rings, ids) == session.Base && session.RefFrom == previousRef)
        {
            return;
        }

        session.Items = [.. items];
        session.Rings = rings;
        session.Ids = ids;
        session.From = drawing?.From;
        // History is cleared because earlier steps describe content that has just been replaced.
        session.Hist.Clear();
        session.Fut.Clear();
        // If HandStamp2DTarget finds nothing for the current selection in the new content,
        // selection and node are both dropped.
        if (HandStamp2DTarget(session, null) == null)
        {
            session.Sel = null;
            session.Node = null;
        }
        // Base takes the new Key so the session counts as untouched for the next rebase check.
        session.Base = session.Key;
        RefreshHandStamp2D();
    }

    internal Task<bool> PassHandStamp2DGateAsync(string target)
    {
        // Leaving for any target except Output or Copy closes a clean session; for those two
        // targets it stays open.
        return PassHandStamp2DGateAsync(target, target != CadTexts["Design.HandStamp.Target.Output"] && target != CadTexts["Design.HandStamp.Target.Copy"]);
    }

    /// <summary>
    /// Returns true when the caller may go on to the target and false when it should stay.
    /// </summary>
    private async Task<bool> PassHandStamp2DGateAsync(string target, bool ends)
    {
        var session = HandStamp2DActive();
        if (session == null)
        {
            return true;
        }

        HandStamp2DState state = HandStamp2DCurrentState;
        if (state == HandStamp2DState.Clean)
        {
            if (ends)
            {
                CloseHandStamp2DSession();
            }
            return true;
        }

        // A session with changes but no editor or panel cannot be adopted or discarded here, so
        // the move is refused.
        var edit = _hstEdit;
        var panel = _hstPanel;
        if (edit == null || panel == null)
        {
            return false;
        }

        // Session identity is captured before the dialog so that, after the await, HandStamp2DLive
        // can tell whether the same session is still open.
        bool stroke = state == HandStamp2DState.Stroke;
        long ck = session.Ck;
        long sk = session.Sk;
        Guid sid = session.Sid;
        Guid gen = session.Gen;

        var choices = new List<(string, string, string)>();
        // A half-drawn stroke can only be discarded; adopt is offered only for finished content.
        if (!stroke)
        {
            choices.Add(("adopt", CadTexts.Format("Design.HandStamp.2D.Gate.Adopt", [target]), "soft"));
        }
        choices.Add(("discard", CadTexts.Format("Design.HandStamp.2D.Gate.Discard", [target]), "danger"));

        string body = stroke
            ? CadTexts.Format("Design.HandStamp.2D.Gate.BodyStroke", [_hstName, target, session.Pts.Count])
            : CadTexts.Format("Design.HandStamp.2D.Gate.BodyContent", [_hstName, target]);
        string line = session.Mode == "outer"
            ? CadTexts.Format("Design.HandStamp.2D.Gate.LineOuter", [session.Rings.Count, session.Count0])
            : CadTexts.Format("Design.HandStamp.2D.Gate.LineArt", [session.Items.Count, session.Count0]);

        // _hs2dAsk records the pending question, and the finally block clears it only if it still
        // holds this serial, so a newer question is not erased.
        long serial = _hstConfirmSerial + 1;
        _hs2dAsk = (serial, ck);
        string answer;
        try
        {
            answer = await AskHandStampAsync(
                CadTexts["Design.HandStamp.2D.Gate.Title"],
                body,
                "continue",
                CadTexts["Design.HandStamp.2D.Gate.Continue"],
                choices,
                [new DeskPlateLine(CadTexts["Design.HandStamp.2D.Gate.Line"], line, "Design.HandStamp.2D.Gate.Line")],
                true,
                null);
        }
        finally
        {
            if (_hs2dAsk is { } ask && ask.Item1 == serial)
            {
                _hs2dAsk = null;
            }
        }

        // Any other answer, such as continue or closing the dialog, keeps the user in the drawing
        // and returns focus to the canvas if the session survived.
        if (answer != "adopt" && answer != "discard")
        {
            if (HandStamp2DLive(ck, sid, sk, gen))
            {
                HandStamp2D.RequestFocus();
            }
            return false;
        }

        // The session changed while the dialog was open, so the answer is not applied.
        if (!HandStamp2DLive(ck, sid, sk, gen))
        {
            _hstPanel?.SetLocalizedStatus(() => CadTexts["Design.HandStamp.2D.Gate.Stale"]);
            return false;
        }

        if (answer == "discard")
        {
            CancelHandStamp2D();
            return true;
        }

        var outcome = ApplyHandStamp2D();
        // A refused or empty apply leaves the user where they are.
        if (outcome is HandStamp2DApplyOutcome.None or HandStamp2DApplyOutcome.Refused)
        {
            return false;
        }

        // Queued steps are awaited one by one; if the editor or panel is replaced meanwhile, the
        // gate fails.
        while (_hstStepQueue is { IsCompleted: false } queue)
        {
            await queue;
            if (edit != _hstEdit || panel != _hstPanel)
            {
                return false;
            }
        }

        // A rebuild is run only when the draft has no errors yet the result is not usable.
        if (edit.DraftErrors.Count == 0 && !edit.CanUseCurrentResult)
        {
            await RebuildHandStampAsync(null, null);
        }
        if (edit != _hstEdit || panel != _hstPanel)
        {
            return false;
        }
        if (edit.CanUseCurrentResult)
        {
            return true;
        }

        // Count is at least 1, so the message never reports zero issues even when the failure
        // comes from _hstFailure or evaluation is still running.
        List<HandStampIssue> issues = _hstLastModel?.Errors.ToList() ?? new List<HandStampIssue>();
        int count = Math.Max(1, issues.Count);
        string names;
        if (issues.Count > 0)
        {
            // At most two issue names are shown, each the part of its text before the first
            // full-width colon; with three issues the count reads 3 and two names are listed.
            names = string.Join(CadTexts["Design.HandStamp.Arg.ListSeparator"], issues.Take(2).Select(e => HandStampIssueText(e).Split('：')[0]));
        }
        else if (_hstFailure is { } failure)
        {
            names = failure.Item2();
        }
        else
        {
            names = CadTexts["Design.HandStamp.State.Evaluating"];
        }

        panel.SetLocalizedStatus(() => CadTexts.Format("Design.HandStamp.2D.Gate.AdoptedIssues", [count, names, target]));
        return false;
    }

    internal void HandStamp2DAddPoint(CookieCutterPoint world)
    {
        var session = HandStamp2DActive();
        if (session == null || session.Tool == CookieCutterCanvasTool.Select)
        {
            return;
        }

        // The world point is turned into session-local coordinates with the current transform and
        // rounded before it joins the stroke.
        session.Pts.Add(HandStamp2DRound(HandStamp2DToLocal(session, world, HandStamp2DTransform(HandStampValues()))));
        // A fresh point clears any earlier hint note.
        _hs2dNote = null;
        RefreshHandStamp2D();
    }

    internal void HandStamp2DRemoveLastPoint()
    {
        var session = HandStamp2DActive();
        if (session?.Pts == null || session.Pts.Count == 0)
        {
            return;
        }

        session.Pts.RemoveAt(session.Pts.Count - 1);
        RefreshHandStamp2D();
    }

    internal void HandStamp2DUndoStroke()
    {
        var session = HandStamp2DActive();
        if (session?.Pts == null || session.Pts.Count == 0)
        {
            return;
        }

        session.Pts.Clear();
        RefreshHandStamp2D();
    }

    internal void HandStamp2DFinishStroke()
    {
        var session = HandStamp2DActive();
        if (session?.Pts == null || session.Pts.Count == 0)
        {
            return;
        }

        // The stroke is copied so that clearing session.Pts inside the edit leaves the stored ring
        // or item intact.
        IReadOnlyList<CookieCutterPoint> pts = [.. session.Pts];
        if (session.Mode == "outer")
        {
            // A ring needs at least three points.
            if (pts.Count < 3)
            {
                HandStamp2DSetNote(() => CadTexts["Design.HandStamp.2D.Note.RingMin"]);
                return;
            }

            // With the Replace tool the finished stroke takes the place of the selected ring at
            // its index, keeping its id.
            if (session.Tool == CookieCutterCanvasTool.Replace)
            {
                var ring = HandStamp2DTarget(session, null);
                if (ring == null || !ring.IsRing)
                {
                    HandStamp2DSetNote(() => CadTexts["Design.HandStamp.2D.Note.ReplaceNoSel"]);
                    return;
                }

                HandStamp2DEdit(session, CadTexts.Format("Design.HandStamp.2D.Edit.Replace", [ring.Id]), () =>
                {
                    session.Rings = [.. session.Rings.Select((r, i) => i == ring.Index ? pts : r)];
                    session.Pts.Clear();
                    session.Node = null;
                });
                RefreshHandStamp2D();
                return;
            }

            // before counts rings ahead of the append; with two existing rings the note reports
            // the new ring as the third, and no note appears for the first ring.
            string id = HandStampParameterResolver.NextDrawId(session.Ids);
            int before = session.Rings.Count;
            HandStamp2DEdit(session, CadTexts.Format("Design.HandStamp.2D.Edit.Append", [id]), () =>
            {
                session.Rings = [.. session.Rings, pts];
                session.Ids = [.. session.Ids, id];
                session.Pts.Clear();
                session.Sel = id;
                session.Node = null;
            });
            if (before > 0)
            {
                _hs2dNote = () => CadTexts.Format("Design.HandStamp.2D.Note.RingAppended", [id, before + 1]);
            }
            RefreshHandStamp2D();
            return;
        }

        // Fill needs three points and every tool except Line needs two, so a Line stroke may
        // finish with a single point.
        if (session.Tool == CookieCutterCanvasTool.Fill && pts.Count < 3)
        {
            HandStamp2DSetNote(() => CadTexts["Design.HandStamp.2D.Note.FillMin"]);
            return;
        }
        if (session.Tool != CookieCutterCanvasTool.Line && pts.Count < 2)
        {
            HandStamp2DSetNote(() => CadTexts["Design.HandStamp.2D.Note.LineMin"]);
            return;
        }

        // The new id and counter come together; session.N is updated only inside the edit.
        var (itemId, n) = HandStamp2DNewItemId(session);
        CookieCutterItem item = session.Tool == CookieCutterCanvasTool.Fill
            ? CookieCutterItem.Fill(itemId, "draw", [pts], "nonzero")
            : CookieCutterItem.Line(itemId, "draw", pts, session.Tool == CookieCutterCanvasTool.Closed && pts.Count >= 3, null, null);
        string label = CadTexts.Format(session.Tool == CookieCutterCanvasTool.Fill ? "Design.HandStamp.2D.Edit.DrawFill" : "Design.HandStamp.2D.Edit.DrawLine", [itemId]);
        HandStamp2DEdit(session, label, () =>
        {
            session.Items = [.. session.Items, item];
            session.Pts.Clear();
            session.Sel = itemId;
            session.N = n;
            session.Node = null;
        });
        RefreshHandStamp2D();
    }

    internal void SetHandStamp2DTool(string tool)
    {
        var session = HandStamp2DActive();
        if (session == null)
        {
            return;
        }

        // Any unrecognized tool name selects the Select tool.
        CookieCutterCanvasTool next = tool switch
        {
            "line" => CookieCutterCanvasTool.Line,
            "closed" => CookieCutterCanvasTool.Closed,
            "fill" => CookieCutterCanvasTool.Fill,
            "replace" => CookieCutterCanvasTool.Replace,
            _ => CookieCutterCanvasTool.Select,
        };

        // Tools that do not fit the mode are ignored without a note: Line and Closed in outer
        // mode, Replace in art mode.
        if (session.Mode == "outer" && (next is CookieCutterCanvasTool.Line or CookieCutterCanvasTool.Closed))
        {
            return;
        }
        if (session.Mode == "art" && next == CookieCutterCanvasTool.Replace)
        {
            return;
        }

        // The tool cannot change while a stroke is pending; the note reports how many points it
        // holds.
        if (session.Pts.Count > 0)
        {
            int points = session.Pts.Count;
            HandStamp2DSetNote(() => CadTexts.Format("Design.HandStamp.2D.Note.ToolStroke", [points]));
            return;
        }

        // Replace is only available when a ring is selected.
        if (next == CookieCutterCanvasTool.Replace)
        {
            var selected = HandStamp2DTarget(session, null);
            if (selected == null || !selected.IsRing)
            {
                HandStamp2DSetNote(() => CadTexts["Design.HandStamp.2D.Note.ReplaceNeedsSel"]);
                return;
            }
        }

        session.Tool = next;
        session.Node = null;
        _hs2dNote = null;
        RefreshHandStamp2D();
    }

    internal void HandStamp2DSelect(string target, int path, int node)
    {
        var session = HandStamp2DActive();
        if (session == null)
        {
            return;
        }
        var selected = HandStamp2DTarget(session, target);
        if (selected == null)
        {
            return;
        }

        session.Sel = selected.Id;
        // The node reference is kept only when path and node index a real point; otherwise the
        // whole target is selected.
        session.Node = node < 0 || path < 0 || path >= selected.Paths.Count || node >= selected.Paths[path].Count
            ? null
            : new CookieCutterNodeRef(path, node);
        RefreshHandStamp2D();
    }

    internal void HandStamp2DClearSelection()
    {
        var session = HandStamp2DActive();
        // Nothing to clear means no refresh.
        if (session == null || (session.Sel == null && !session.Node.HasValue))
        {
            return;
        }

        session.Sel = null;
        session.Node = null;
        RefreshHandStamp2D();
    }

    internal void HandStamp2DDragStarted(CookieCutterCanvasDragEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var session = HandStamp2DActive();
        if (session == null)
        {
            return;
        }
        var selected = HandStamp2DTarget(session, args.TargetId);
        if (selected == null)
        {
            return;
        }

        session.Sel = selected.Id;
        string label = args.IsNodeDrag
            ? CadTexts.Format("Design.HandStamp.2D.Edit.MoveNode", [selected.Id, args.NodeIndex + 1])
            : CadTexts.Format("Design.HandStamp.2D.Edit.Move", [selected.Id]);
        // The edit is opened with an empty action while the paths are still in their pre-drag
        // state, before any move writes new positions.
        HandStamp2DEdit(session, label, () => { });
        // The drag keeps the original paths and transform, so each move is computed from the
        // starting shape rather than from the last move.
        session.Drag = new HandStamp2DDrag(selected.Id, args.PathIndex, args.NodeIndex, selected.Paths, HandStamp2DTransform(HandStampValues()));
        if (args.IsNodeDrag)
        {
            session.Node = new CookieCutterNodeRef(args.PathIndex, args.NodeIndex);
        }
        RefreshHandStamp2D();
    }

    internal void HandStamp2DDragMoved(CookieCutterCanvasDragEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var session = HandStamp2DActive();
        var drag = session?.Drag;
        if (drag == null || drag.Target != args.TargetId)
        {
            return;
        }
        var selected = HandStamp2DTarget(session, drag.Target);
        if (selected == null)
        {
            return;
        }

        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths;
        // A valid node index moves just that node to the pointer; otherwise every point shifts by
        // the total delta, so a delta of (5, -2) puts an original (10, 10) at (15, 8).
        if (drag.Node >= 0 && drag.Path >= 0 && drag.Path < drag.Paths.Count && drag.Node < drag.Paths[drag.Path].Count)
        {
            var local = HandStamp2DRound(HandStamp2DToLocal(session, args.Current, drag.Transform));
            paths = HandStamp2DReplacePath(drag.Paths, drag.Path, drag.Paths[drag.Path].Select((q, i) => i == drag.Node ? local : q));
        }
        else
        {
            var delta = HandStamp2DLocalDelta(session, args.DeltaX, args.DeltaY, drag.Transform);
            paths = HandStamp2DMap(drag.Paths, q => new CookieCutterPoint(q.X + delta.X, q.Y + delta.Y));
        }

        HandStamp2DPut(session, selected, paths);
        RefreshHandStamp2D();
    }

    internal void HandStamp2DDragEnded(CookieCutterCanvasDragEventArgs args)
    {
        var session = HandStamp2DActive();
        if (session?.Drag == null)
        {
            return;
        }

        // Ending only clears the drag; the moved paths already sit in the session.
        session.Drag = null;
        RefreshHandStamp2D();
    }

    internal void HandStamp2DInsertNode(string target, int path, int segment, CookieCutterPoint world)
    {
        var session = HandStamp2DActive();
        if (session == null)
        {
            return;
        }
        var selected = HandStamp2DTarget(session, target);
        // segment must index an existing node of the path, and the new point goes right after it.
        if (selected == null || path < 0 || path >= selected.Paths.Count || segment < 0 || segment >= selected.Paths[path].Count)
        {
            return;
        }

        var point = HandStamp2DRound(HandStamp2DToLocal(session, world, HandStamp2DTransform(HandStampValues())));
        var source = selected.Paths[path];
        // Inserting at segment 1 in [a, b, c] gives [a, b, p, c], and the new node at index 2
        // becomes the selected node.
        var paths = HandStamp2DReplacePath(selected.Paths, path, source.Take(segment + 1).Append(point).Concat(source.Skip(segment + 1)));
        HandStamp2DEdit(session, CadTexts.Format("Design.HandStamp.2D.Edit.InsertNode", [selected.Id]), () =>
        {
            HandStamp2DPut(session, selected, paths);
            session.Sel = selected.Id;
            session.Node = new CookieCutterNodeRef(path, segment + 1);
        });
        RefreshHandStamp2D();
    }

    internal void HandStamp2DCommand(CookieCutterCanvasCommand command)
    {
        // Commands not listed here are ignored.
        switch (command)
        {
            case CookieCutterCanvasCommand.RemoveLastPoint:
                HandStamp2DRemoveLastPoint();
                break;
            case CookieCutterCanvasCommand.DeleteNode:
                HandStamp2DDeleteNode();
                break;
            case CookieCutterCanvasCommand.DeleteSelection:
                HandStamp2DDelete();
                break;
            case CookieCutterCanvasCommand.Undo:
                HandStamp2DUndo();
                break;
            case CookieCutterCanvasCommand.Redo:
                HandStamp2DRedo();
                break;
        }
    }

    internal void HandStamp2DShortcutBlocked()
    {
        if (HandStamp2DActive() == null)
        {
            return;
        }

        HandStamp2DSetNote(() => CadTexts["Design.HandStamp.2D.Note.ShortcutBlocked"]);
    }

    internal bool RouteHandStampHistoryTo2D(bool undo)
    {
        var session = HandStamp2DActive();
        // Returning false lets the caller handle undo or redo itself when the drawing has nothing
        // to offer.
        if (session == null || (session.Pts.Count == 0 && (undo ? session.Hist.Count : session.Fut.Count) == 0))
        {
            return false;
        }

        // A pending stroke blocks history steps but still returns true, so the request is consumed
        // and only a note is shown.
        if (session.Pts.Count > 0)
        {
            HandStamp2DSetNote(() => CadTexts[undo ? "Design.HandStamp.2D.Note.UndoStroke" : "Design.HandStamp.2D.Note.RedoStroke"]);
        }
        else if (undo)
        {
            HandStamp2DUndo();
        }
        else
        {
            HandStamp2DRedo();
        }
        return true;
    }

    internal bool HandStamp2DHasHistoryStep(bool undo)
    {
        // This reads _hs2d directly with the ownership check, not HandStamp2DActive, so
        // availability is reported for the owned session.
        var session = _hs2d;
        if (session != null && HandStamp2DBelongs(session))
        {
            return (undo ? session.Hist.Count : session.Fut.Count) > 0;
        }
        return false;
    }

    private void NotifyHandStamp2DHistoryAvailability()
    {
        // Both flags are raised together, since a single history change can affect undo and redo.
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }
}
