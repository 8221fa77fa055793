using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

// Cookie Cutter canvas commands (strokes / selection / drag), the apply/cancel path and the
// adopt-or-discard gate.  Stroke and ring points are stored in the drawing's own local space,
// so every canvas point is taken back through the inverse of the current display transform.
public sealed partial class CadEditorViewModel : ObservableObject {
    private (long Serial, long Ck)? _cc2dAsk;

    internal void CancelCookieCutter2D() {
        if (_cc2d == null) return;
        CloseCookieCutter2DSession();
        _ccsPanel?.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.2D.Note.Cancelled"]);
        RefreshCookieCutterSavedState();
    }

    internal Cookie2DApplyOutcome ApplyCookieCutter2D() {
        var session = Cookie2DActive();
        if (session == null || _ccsPanel is not { } vm) return Cookie2DApplyOutcome.None;
        if (session.Pts.Count > 0) {
            // Refuse mid-stroke points but keep the editor open.
            _cc2dNote = () => CadTexts["Design.CookieCutter.2D.Note.ApplyStroke"];
            RefreshCookieCutter2D();
            return Cookie2DApplyOutcome.Refused;
        }
        // Key equal to Base means no net change: the session closes without writing any patch.
        if (session.Key == session.Base) {
            CloseCookieCutter2DSession();
            vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.2D.Note.ApplySame"]);
            RefreshCookieCutterSavedState();
            return Cookie2DApplyOutcome.Unchanged;
        }
        var patch = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        Func<string> note;
        // In outer mode, the drawing becomes the source, and the rings with their ids are
        // serialized as one drawing in millimetres.
        if (session.Mode == "outer") {
            patch["o.src"] = new TemplateEnumValue("draw");
            patch["o.draw"] = new TemplateTextValue(CookieCutterDrawing.Create(
                session.Rings, session.Ids, "mm", session.From).Json);
            var n = session.Rings.Count;
            var idList = string.Join(CadTexts["Design.CookieCutter.Arg.ListSeparator"], session.Ids);
            note = () => CadTexts.Format("Design.CookieCutter.2D.Note.AppliedOuter", n, idList);
        } else {
            // "i.src" is derived from the projected items as set -> svg -> draw -> none.
            var root = session.Items.Any(i => i.Namespace.StartsWith("set:", StringComparison.Ordinal)) ? "set"
                     : session.Items.Any(i => i.Namespace.StartsWith("svg:", StringComparison.Ordinal)) ? "svg"
                     : session.Items.Count > 0 ? "draw"
                     : "none";
            patch["i.items"] = new TemplateTextValue(CookieCutterParameterResolver.FormatItems(session.Items));
            patch["i.src"] = new TemplateEnumValue(root);
            var n = session.Items.Count;
            // Only items in the draw namespace count as drawn. Items taken over from set or svg
            // sources are counted in n but not here.
            var drawn = session.Items.Count(i => i.Namespace == "draw");
            note = () => CadTexts.Format("Design.CookieCutter.2D.Note.AppliedInner", n, drawn);
        }
        // The session is closed before the write, so whatever the write triggers no longer sees a
        // live draft. The applied note is stored first so the write can pick it up.
        CloseCookieCutter2DSession();
        _ccsNote = note;
        // A false result means the patch left the draft as it was. The pending note is dropped and
        // a different status is shown, but the outcome is still Adopted.
        if (!WriteCookieCutterContent(patch, "content")) {
            _ccsNote = null;
            vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.2D.Note.AppliedSameDraft"]);
        }
        else {
            vm.SetLocalizedStatus(note);
        }
        RefreshCookieCutterSavedState();
        return Cookie2DApplyOutcome.Adopted;
    }

    // Rebases a clean open 2D session onto the live document when its content or reference
    // changed underneath it: the session adopts the live items, rings and ids and drops its
    // history.  Nothing happens during a stroke or drag, or while the draft has unapplied edits.
    private void RebaseCookieCutter2DIfClean() {
        var session = _cc2d;
        if (session == null || !Cookie2DBelongs(session) || session.Pts.Count > 0
            || session.Drag != null || session.Key != session.Base) return;
        var values = CookieCutterValues();
        var items = TorviNia.Core.Templates.CookieCutterParameterResolver.Items(values);
        // Null items leave the session untouched, including its reference.
        if (items is null) return;
        var drawingParam = CookieCutterParameterResolver.Drawing(values);
        // A missing drawing gives no rings, not a failure.
        var rings = (drawingParam?.Rings ?? []).Select(r => ((IReadOnlyList<CookieCutterPoint>)r)).ToArray();
        var ids = CookieCutterParameterResolver.DrawIds(drawingParam).ToArray();
        var oldRef = session.RefFrom;
        // The reference is reloaded even when the content turns out unchanged. A reference change
        // alone still forces the rebase below.
        Cookie2DLoadReference(session, values);
        var liveKey = TorviNia.Core.Templates.CookieCutterParameterResolver.CropKey(items, rings, ids);
        if (liveKey == session.Base && session.RefFrom == oldRef) return; // already in step with the document
        session.Items = items.ToArray();
        session.Rings = rings;
        session.Ids = ids;
        session.From = drawingParam?.From;
        session.Hist.Clear();
        session.Fut.Clear();
        // The selection is dropped only if its target no longer exists in the adopted content.
        if (Cookie2DTarget(session, null) == null) {
            session.Sel = null;
            session.Node = null;
        }
        // Setting Base to the new Key makes the session clean again, so the rebased content does
        // not count as an unapplied edit.
        session.Base = session.Key;
        RefreshCookieCutter2D();
    }

    // Gate before an action that would lose the 2D draft: a clean session always passes
    // (only Output and Copy end it), otherwise the user picks continue, adopt or discard.
    // Returns false when the user cancels or the adopted draft cannot be used.
    private Task<bool> PassCookieCutter2DGateAsync(string target)
        => PassCookieCutter2DGateAsync(target, ends: target != CadTexts["Design.CookieCutter.Target.Output"]
            && target != CadTexts["Design.CookieCutter.Target.Copy"]);

    private async Task<bool> PassCookieCutter2DGateAsync(string target, bool ends) {
        var session = Cookie2DActive();
        if (session == null) return true;
        var st = CookieCutter2DState;
        // A clean session passes without a dialog. It is closed only when the target ends the
        // session.
        if (st == Cookie2DState.Clean) {
            if (ends) CloseCookieCutter2DSession();
            return true;
        }
        // Without a live edit or panel, a dirty draft cannot be adopted, so the gate fails.
        if (_ccsEdit is not { } edit || _ccsPanel is not { } vm) return false;
        var stroke = st == Cookie2DState.Stroke;
        // Capture the session identity and revision before awaiting the modal: controls
        // raised while it is open can edit the draft, so the answer only applies if the
        // same draft is still live afterwards.
        var ck = session.Ck;
        var sk = session.Sk;
        var sid = session.Sid;
        var gen = session.Gen;
        var btns = new List<(string Name, string Label, string Appearance)>();
        // Adopt is offered only outside a stroke, because applying refuses unfinished stroke
        // points. Mid-stroke, the only choices are continue and discard.
        if (!stroke) btns.Add(("adopt", CadTexts.Format("Design.CookieCutter.2D.Gate.Adopt", target), "soft"));
        btns.Add(("discard", CadTexts.Format("Design.CookieCutter.2D.Gate.Discard", target), "danger"));
        var body = stroke
            ? CadTexts.Format("Design.CookieCutter.2D.Gate.BodyStroke", _ccsName, target, session.Pts.Count)
            : CadTexts.Format("Design.CookieCutter.2D.Gate.BodyContent", _ccsName, target);
        var line = session.Mode == "outer"
            ? CadTexts.Format("Design.CookieCutter.2D.Gate.LineOuter", session.Rings.Count, session.Count0)
            : CadTexts.Format("Design.CookieCutter.2D.Gate.LineInner", session.Items.Count, session.Count0);
        // The ask is tagged with the next confirm serial and the session's Ck. The finally block
        // then clears only this ask, even if another one replaced it during the await.
        var serial = _ccsConfirmSerial + 1;
        _cc2dAsk = (serial, ck);
        string answer;
        try {
            answer = await AskCookieCutterAsync(CadTexts["Design.CookieCutter.2D.Gate.Title"], body, "continue",
                CadTexts["Design.CookieCutter.2D.Gate.Continue"], btns, [new DeskPlateLine(CadTexts["Design.CookieCutter.2D.Gate.Line"], line, "Design.CookieCutter.2D.Gate.Line")]);
        }
        finally {
            if (_cc2dAsk is { } ask && ask.Serial == serial) _cc2dAsk = null; // clear ONLY our own ask
        }
        if (answer is not ("adopt" or "discard")) {
            // Focus returns to the canvas only if the same draft is still open after the dialog.
            if (Cookie2DLive(ck, sid, sk, gen)) CookieCutter2D.RequestFocus();
            return false;
        }
        // The await spans the confirm dialog: the owning session may have been replaced or
        // closed meanwhile, and then the draft belongs to content that is gone.
        if (!Cookie2DLive(ck, sid, sk, gen)) {
            _ccsPanel?.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.2D.Gate.Stale"]);
            return false;
        }
        if (answer == "discard") {
            // Discarding just closes the session, which leaves the document as it was before the
            // draft.
            CancelCookieCutter2D(); // the editor produces no document patch of its own
            return true;
        }
        var outcome = ApplyCookieCutter2D();
        // None means no session or no panel; Refused means stroke points remain. In both cases
        // nothing was adopted, so the gate fails.
        if (outcome is Cookie2DApplyOutcome.None or Cookie2DApplyOutcome.Refused) return false;
        // Adopted or unchanged: let the pipeline settle before judging the result.
        while (_ccsStepQueue is { } q && !q.IsCompleted) {
            await q;
            if (edit != _ccsEdit || vm != _ccsPanel) return false;
        }
        // Evaluation dirty with no draft error: evaluate the current pending request first.
        if (edit.DraftErrors.Count == 0 && !edit.CanUseCurrentResult) await RebuildCookieCutterAsync();
        if (edit != _ccsEdit || vm != _ccsPanel) return false;
        if (edit.CanUseCurrentResult) return true;
        // Still unusable after the rebuild: name the first issues, the last failure or the
        // pending evaluation.
        var model = _ccsLastModel;
        var issues = model != null ? model.Errors.ToList() : [];
        // At least 1, so the message never reports zero issues when it falls back to the last
        // failure or the evaluating state.
        var shown = Math.Max(1, issues.Count);
        string names;
        if (issues.Count > 0) {
            // Only the first two issues are named. Each name is cut at the full-width colon,
            // keeping the text before it.
            names = string.Join(CadTexts["Design.CookieCutter.Arg.ListSeparator"], issues.Take(2)
                .Select(e => CookieCutterIssueText(e).Split('：')[0]));
        } else if (_ccsFailure is { } f) {
            names = f.Build();
        } else {
            names = CadTexts["Design.CookieCutter.State.Evaluating"];
        }
        // The names are copied into a local so the status text is rebuilt from this fixed value
        // whenever it is localized again.
        var namesCapture = names;
        vm.SetLocalizedStatus(() => CadTexts.Format("Design.CookieCutter.2D.Gate.AdoptedIssues", shown, namesCapture, target));
        return false;
    }

    internal void CookieCutter2DAddPoint(CookieCutterPoint world) {
        var s = Cookie2DActive();
        if (s == null || s.Tool == CookieCutterCanvasTool.Select) return;
        // The canvas point is mapped into drawing-local space through the current transform, then
        // rounded, before it is stored.
        s.Pts.Add(Cookie2DRound(Cookie2DToLocal(s, world, Cookie2DTransform(CookieCutterValues()))));
        // Clears any lingering sub-tool note (e.g. a soft "which ring?" refusal).
        _cc2dNote = null;
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DRemoveLastPoint() {
        var s = Cookie2DActive();
        if (s is not { Pts.Count: > 0 }) return;
        s.Pts.RemoveAt(s.Pts.Count - 1);
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DUndoStroke() {
        var s = Cookie2DActive();
        if (s is not { Pts.Count: > 0 }) return;
        s.Pts.Clear();
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DFinishStroke() {
        var s = Cookie2DActive();
        if (s is not { Pts.Count: > 0 }) return;
        var pts = s.Pts.ToArray();
        // Outer (shape) mode: every finished stroke is one ring.
        if (s.Mode == "outer") {
            // A ring needs at least 3 points. Shorter strokes are kept, so the user can add more
            // points.
            if (pts.Length < 3) {
                Cookie2DNote(() => CadTexts["Design.CookieCutter.2D.Note.RingMin"]);
                return;
            }
            if (s.Tool == CookieCutterCanvasTool.Replace) {
                var t = Cookie2DTarget(s, null);
                if (t == null || !t.IsRing) {
                    Cookie2DNote(() => CadTexts["Design.CookieCutter.2D.Note.ReplaceNoSel"]);
                    return;
                }
                var idx = t.Index;
                Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.Replace", t.Id), () => {
                    var rs = new List<IReadOnlyList<CookieCutterPoint>>();
                    // The ring at the same index is swapped and Ids is untouched, so the replaced
                    // ring keeps its id and position.
                    rs.AddRange(s.Rings.Select((r, i) => i == idx ? pts : r));
                    s.Rings = rs;
                    s.Pts.Clear();
                    s.Node = null;
                });
            } else {
                // The new id is taken from the current ids before the edit runs.
                var id = CookieCutterParameterResolver.NextDrawId(s.Ids);
                var before = s.Rings.Count;
                Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.Append", id), () => {
                    s.Rings = [.. s.Rings, pts];
                    s.Ids = [.. s.Ids, id];
                    s.Pts.Clear();
                    s.Sel = id;
                    s.Node = null;
                });
                // The note appears only when rings already existed. before + 1 is the new ring
                // count, for example 2 existing rings give 3.
                if (before > 0) _cc2dNote = () => CadTexts.Format("Design.CookieCutter.2D.Note.RingAppended", id, before + 1);
            }
            RefreshCookieCutter2D();
            return;
        }
        if (s.Tool == CookieCutterCanvasTool.Fill && pts.Length < 3) {
            Cookie2DNote(() => CadTexts["Design.CookieCutter.2D.Note.FillMin"]);
            return;
        }
        if (s.Tool != CookieCutterCanvasTool.Fill && pts.Length < 2) {
            Cookie2DNote(() => CadTexts["Design.CookieCutter.2D.Note.LineMin"]);
            return;
        }
        // Fill gets its own item kind; fills and lines share the draw namespace.
        var (itemId, n) = Cookie2DNewItemId(s);
        var item = s.Tool == CookieCutterCanvasTool.Fill
            ? CookieCutterItem.Fill(itemId, "draw", [pts], "nonzero")
            : CookieCutterItem.Line(itemId, "draw", pts, s.Tool == CookieCutterCanvasTool.Closed && pts.Length >= 3);
        var note = CadTexts.Format(s.Tool == CookieCutterCanvasTool.Fill ? "Design.CookieCutter.2D.Edit.DrawFill" : "Design.CookieCutter.2D.Edit.DrawLine", itemId);
        Cookie2DEdit(s, note, () => {
            s.Items = [.. s.Items, item];
            s.Pts.Clear();
            s.Sel = itemId;
            // The counter returned with the id is saved, so the next item gets a fresh id.
            s.N = n;
            s.Node = null;
        });
        RefreshCookieCutter2D();
    }

    internal void SetCookieCutter2DTool(string tool) {
        var s = Cookie2DActive();
        if (s == null) return;
        var t = tool switch {
            "line" => CookieCutterCanvasTool.Line,
            "closed" => CookieCutterCanvasTool.Closed,
            "fill" => CookieCutterCanvasTool.Fill,
            "replace" => CookieCutterCanvasTool.Replace,
            _ => CookieCutterCanvasTool.Select,
        };
        // Outer mode has no line tools; inner mode has no replace.
        if (s.Mode == "outer" && t is CookieCutterCanvasTool.Line or CookieCutterCanvasTool.Closed) return;
        if (s.Mode == "inner" && t == CookieCutterCanvasTool.Replace) return;
        // A tool change never interrupts an unfinished stroke; finish it first or clear
        // it deliberately.
        if (s.Pts.Count > 0) {
            var points = s.Pts.Count;
            Cookie2DNote(() => CadTexts.Format("Design.CookieCutter.2D.Note.ToolStroke", points));
            return;
        }
        // Replace requires a selected ring up front.
        if (t == CookieCutterCanvasTool.Replace) {
            var pick = Cookie2DTarget(s, null);
            if (pick == null || !pick.IsRing) {
                Cookie2DNote(() => CadTexts["Design.CookieCutter.2D.Note.ReplaceNeedsSel"]);
                return;
            }
        }
        // Switching tools clears the node selection and any sub-tool note.
        s.Tool = t;
        s.Node = null;
        _cc2dNote = null;
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DSelect(string? target, int path, int node) {
        var s = Cookie2DActive();
        var t = s == null ? null : Cookie2DTarget(s, target);
        if (s == null || t == null) return;
        s.Sel = t.Id;
        // A negative or out-of-range path or node selects the whole target with no node.
        s.Node = node < 0 || path < 0 || path >= t.Paths.Count || node >= t.Paths[path].Count ? null : new CookieCutterNodeRef(path, node);
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DClearSelection() {
        var s = Cookie2DActive();
        if (s == null || (s.Sel == null && s.Node == null)) return;
        s.Sel = null;
        s.Node = null;
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DDragStarted(CookieCutterCanvasDragEventArgs args) {
        ArgumentNullException.ThrowIfNull(args);
        var s = Cookie2DActive();
        var t = s == null ? null : Cookie2DTarget(s, args.TargetId); // a gone-target drag is ignored, not a crash
        if (s == null || t == null) return;
        s.Sel = t.Id;
        var note = args.IsNodeDrag ? CadTexts.Format("Design.CookieCutter.2D.Edit.MoveNode", t.Id, args.NodeIndex + 1)
            : CadTexts.Format("Design.CookieCutter.2D.Edit.Move", t.Id);
        // The empty edit records one undo step holding the geometry from before the drag. All
        // later moves then merge into that single step.
        Cookie2DEdit(s, note, () => { });
        // Frozen at the gesture start: the paths and the display transform are kept so each
        // cumulative delta from the host is applied to the same starting geometry.
        s.Drag = new Cookie2DDrag(t.Id, args.PathIndex, args.NodeIndex, t.Paths, Cookie2DTransform(CookieCutterValues()));
        if (args.IsNodeDrag) s.Node = new CookieCutterNodeRef(args.PathIndex, args.NodeIndex);
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DDragMoved(CookieCutterCanvasDragEventArgs args) {
        ArgumentNullException.ThrowIfNull(args);
        var s = Cookie2DActive();
        // Moves are ignored unless they belong to the drag that is currently running.
        if (s is not { Drag: { } dr } || dr.Target != args.TargetId) return;
        var t = Cookie2DTarget(s, dr.Target);
        if (t == null) return;
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> moved;
        // A node index that fails these bounds falls back to moving the whole target.
        if (dr.Node >= 0 && dr.Path >= 0 && dr.Path < dr.Paths.Count && dr.Node < dr.Paths[dr.Path].Count) {
            // Vertex drag: the point's new position is written straight into its path;
            // the other paths stay fixed.
            var p = Cookie2DRound(Cookie2DToLocal(s, args.Current, dr.Transform));
            moved = Cookie2DReplacePath(dr.Paths, dr.Path,
                dr.Paths[dr.Path].Select((q, i) => i == dr.Node ? p : q));
        } else {
            // Whole shape/line/region drag: the gesture-start paths translated by the
            // local delta.
            var d = Cookie2DLocalDelta(s, args.DeltaX, args.DeltaY, dr.Transform);
            // The delta is cumulative from the gesture start. Applying it to the frozen paths, for
            // example +5 then +7, puts the shape 7 from its start, not 12.
            moved = Cookie2DMap(dr.Paths, q2 => new CookieCutterPoint(q2.X + d.X, q2.Y + d.Y));
        }
        Cookie2DPut(s, t, moved);
        RefreshCookieCutter2D();
    }
}
