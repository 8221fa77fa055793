/*
 * Commits a 2D stencil editing session back into the template draft, and guards actions that would
 * leave a session with pending work. ApplyStencil2D turns the list for the session's mode (outer
 * drawing, bridges, holes or art items) into parameter edits, closes the session and writes the
 * edits through WriteStencilContent. For bridges, it first re-anchors moved bridges against a
 * model built without bridges. PassStencil2DGateAsync asks the user to continue, adopt or discard,
 * then waits for queued steps and a rebuild before saying whether the result can be used.
 * SyncStencil2DWithDraft reloads an untouched session when the draft changed underneath it, and
 * the point and hole methods feed canvas clicks into the session.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The gate reads only Text from this, and only when the last model lists no errors; Text is a
    /// delegate, so the message is looked up when it is shown.
    /// </summary>
    private (string Code, Func<string> Text, IReadOnlyList<string> Args)? _stcFailure;
    /// <summary>
    /// Serial and Ck of the open gate dialog. It is cleared in a finally only while the serial
    /// still matches, so an older ask that finishes late cannot clear a newer one.
    /// </summary>
    private (long Serial, long Ck)? _stc2dAsk;

    /// <summary>
    /// Returns None without an active session and panel, Refused while a stroke has pending points,
    /// and Unchanged when nothing was edited. Otherwise it returns Adopted, even when the write
    /// reports that the draft already held these values.
    /// </summary>
    internal Stencil2DApplyOutcome ApplyStencil2D()
    {
        if (Stencil2DActive() is not { } s || _stcPanel is not { } panel) return Stencil2DApplyOutcome.None;
        // Pending stroke points would be lost by closing the session, so the apply is refused and
        // a note asks the user to finish the stroke.
        if (s.Pts.Count > 0)
        {
            _stc2dNote = () => CadTexts["Design.Stencil.2D.Note.ApplyStroke"];
            RefreshStencil2D();
            return Stencil2DApplyOutcome.Refused;
        }
        // Base is the key recorded when the session was loaded or synced, so equality means no
        // edits. The session is closed without writing anything.
        if (s.Key == s.Base)
        {
            CloseStencil2DSession();
            panel.SetLocalizedStatus(() => CadTexts["Design.Stencil.2D.Note.ApplySame"]);
            RefreshStencilSavedState();
            return Stencil2DApplyOutcome.Unchanged;
        }
        // Draft values are read before the session closes; they feed the id counters and the
        // bridge anchoring.
        var values = StencilValues();
        var edits = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        Func<string> note;
        switch (s.Mode)
        {
            case "outer":
                // Outer mode switches the outline source to a drawing and stores the rings as JSON
                // with their ids, millimetre units and the session's From reference.
                edits["o.src"] = new TemplateEnumValue("draw");
                edits["o.draw"] = new TemplateTextValue(CookieCutterDrawing
                    .Create(s.Rings, s.Ids, "mm", s.From).Json);
                // Counts and ids are copied into locals, so the note closure, which runs later
                // after the session has closed, never reads session state.
                var outerCount = s.Rings.Count;
                var outerIds = string.Join(CadTexts["Design.Stencil.Arg.ListSeparator"], s.Ids);
                note = () => CadTexts.Format("Design.Stencil.2D.Note.OuterApplied", outerCount, outerIds);
                break;
            case "bridge":
                var anchored = Stencil2DAnchored(values, s.Bridges);
                edits["br.items"] = new TemplateTextValue(StencilParameterResolver.FormatBridges(anchored));
                // The larger counter wins, so ids already handed out are not reused: for example,
                // stored 5 and session 3 give 5.
                edits["br.n"] = new TemplateIntegerValue(Math.Max(Stencil2DCounter(values, "br.n"), s.BridgeN));
                var brCount = anchored.Count;
                var brIds = string.Join(CadTexts["Design.Stencil.Arg.ListSeparator"], anchored.Select(b => b.Id));
                // The bridge selection carries over only if the selected id is still in the
                // anchored list.
                if (s.Sel is { } brSel && anchored.Any(b => b.Id == brSel)) _stcSelectedBridge = brSel;
                note = () => CadTexts.Format("Design.Stencil.2D.Note.AppliedBridge", brCount, brIds);
                break;
            case "hole":
                edits["hole.items"] = new TemplateTextValue(StencilParameterResolver.FormatHoles(s.Holes));
                edits["hole.n"] = new TemplateIntegerValue(Math.Max(Stencil2DCounter(values, "hole.n"), s.HoleN));
                // hole.on is set only when at least one hole exists; an empty list leaves that
                // flag as the draft had it.
                if (s.Holes.Count > 0) edits["hole.on"] = new TemplateBooleanValue(true);
                var holeCount = s.Holes.Count;
                var holeIds = string.Join(CadTexts["Design.Stencil.Arg.ListSeparator"], s.Holes.Select(h => h.Id));
                if (s.Sel is { } holeSel && s.Holes.Any(h => h.Id == holeSel)) _stcSelectedHole = holeSel;
                note = () => CadTexts.Format("Design.Stencil.2D.Note.AppliedHole", holeCount, holeIds);
                break;
            default:
                // Art source by priority: any "draw" item gives draw, otherwise any svg: namespace
                // gives svg, then lib: gives lib, and the fallback is draw. Items "svg:a" and
                // "lib:b" therefore give svg.
                var niMode = s.Items.Any(i => i.Namespace == "draw") ? "draw"
                    : s.Items.Any(i => i.Namespace.StartsWith("svg:", StringComparison.Ordinal)) ? "svg"
                    : s.Items.Any(i => i.Namespace.StartsWith("lib:", StringComparison.Ordinal)) ? "lib"
                    : "draw";
                edits["i.items"] = new TemplateTextValue(StencilParameterResolver.FormatItems(s.Items));
                edits["i.src"] = new TemplateEnumValue(niMode);
                edits["i.on"] = new TemplateBooleanValue(true);
                var niCount = s.Items.Count;
                var niDrawn = s.Items.Count(i => i.Namespace == "draw");
                note = () => CadTexts.Format("Design.Stencil.2D.Note.AppliedArt", niCount, niDrawn);
                break;
        }
        // The session is closed before the write, so the write and the refreshes see no active
        // session.
        CloseStencil2DSession();
        _stcNote = note;
        // When the write returns false, the pending note is dropped and the panel shows the
        // same-draft message instead.
        if (!WriteStencilContent(edits, "content"))
        {
            _stcNote = null;
            panel.SetLocalizedStatus(() => CadTexts["Design.Stencil.2D.Note.AppliedSameDraft"]);
        }
        else panel.SetLocalizedStatus(note);
        RefreshStencilSavedState();
        return Stencil2DApplyOutcome.Adopted;
    }

    /// <summary>
    /// Returns the bridges untouched when each one matches a stored bridge with the same id in
    /// place. Otherwise it builds a model with no bridges and anchors each drawn bridge to the
    /// floating island it crosses.
    /// </summary>
    private IReadOnlyList<StencilBridge> Stencil2DAnchored(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyList<StencilBridge> bridges)
    {
        var old = (StencilParameterResolver.Bridges(values) ?? [])
            .ToDictionary(b => b.Id, StringComparer.Ordinal);
        var text = Stencil2DTextInputs(values);
        var frames = StencilBridges.FrameResolver(_ => text);
        // This is the fast path, which needs no model build; an empty bridge list passes All and
        // is returned as is.
        if (bridges.All(b => old.TryGetValue(b.Id, out var o) && Stencil2DSamePlace(o, b))) return bridges;
        StencilModel? m = null;
        // Emptying br.items exposes which islands float when no bridge holds them.
        var bare = StencilParameterResolver.Apply(values,
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["br.items"] = new TemplateTextValue("[]"),
            });
        try
        {
            var spec = StencilParameterResolver.Resolve(bare, null);
            if (spec.GeometryReady)
            {
                m = StencilModel.Build(spec, text, CancellationToken.None);
            }
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or InvalidDataException) { }
        if (m is null || !m.HasMaterial) return bridges;
        var list = new List<StencilBridge>();
        // A bridge whose anchor lookup yields null is kept exactly as drawn.
        list.AddRange(bridges.Select(b => Stencil2DAnchor(m, b, frames, values) is { } anchor ? b.WithAnchor(anchor) : b));
        return list;
    }

    // The island a drawn bridge holds (016 StencilBridgeSuggest's anchor form): the floating island of the bridge-less
    // model its centre line crosses most, tied to the root, or to the island when it also crosses another floating
    // one; its frame comes from the frame resolver. A bridge crossing no floating island keeps its anchor.
    private static StencilAnchor? Stencil2DAnchor(StencilModel m, StencilBridge b, StencilFrameResolver frames,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A bridge with a non-finite centre, angle or length keeps its existing anchor, because no
        // centre line can be built.
        if (!double.IsFinite(b.Cx) || !double.IsFinite(b.Cy) || !double.IsFinite(b.Angle) || !double.IsFinite(b.Length))
            return b.Anchor;
        // Angle is in degrees. Centre (10,0), angle 90 and length 6 give h = 3, from (10,-3) and
        // to (10,3).
        double angle = b.Angle * Math.PI / 180, h = b.Length / 2;
        var from = new CookieCutterPoint(b.Cx - h * Math.Cos(angle), b.Cy - h * Math.Sin(angle));
        var to = new CookieCutterPoint(b.Cx + h * Math.Cos(angle), b.Cy + h * Math.Sin(angle));
        // Chord length of the centre line through each floating island; islands it does not touch
        // are dropped, and the longest chord comes first.
        var crossed = m.Islands.Where(k => !k.Connected)
            .Select(k => (Island: k, Length: StencilChords.Length(k.Region, from, to)))
            .Where(x => x.Length > 0).OrderByDescending(x => x.Length).ToList();
        if (crossed.Count == 0) return b.Anchor;
        var island = crossed[0].Island;
        // With one crossed island the tie goes to "root", and with several it goes to "island". A
        // missing frame falls back to Identity.
        return new StencilAnchor(island.Key, crossed.Count > 1 ? "island" : "root",
            frames(values, island.Key) ?? StencilFrame.Identity);
    }

    /// <summary>
    /// All four fields, both positions, the angle and the length, must lie within the same
    /// tolerance.
    /// </summary>
    private static bool Stencil2DSamePlace(StencilBridge a, StencilBridgePlacement b) =>
        Math.Abs(a.Cx - b.Cx) <= SplitCollarAxisRotationTolerance
        && Math.Abs(a.Cy - b.Cy) <= SplitCollarAxisRotationTolerance
        && Math.Abs(a.Angle - b.Angle) <= SplitCollarAxisRotationTolerance
        && Math.Abs(a.Length - b.Length) <= SplitCollarAxisRotationTolerance;

    // The same test between two authored bridges (the drawn list against the stored one).
    private static bool Stencil2DSamePlace(StencilBridge a, StencilBridge b) =>
        Math.Abs(a.Cx - b.Cx) <= SplitCollarAxisRotationTolerance
        && Math.Abs(a.Cy - b.Cy) <= SplitCollarAxisRotationTolerance
        && Math.Abs(a.Angle - b.Angle) <= SplitCollarAxisRotationTolerance
        && Math.Abs(a.Length - b.Length) <= SplitCollarAxisRotationTolerance;

    /// <summary>
    /// Re-reads the drafted values into an open, still-unedited session whose draft has moved since
    /// it was opened, and resets its reference so a later apply compares against what is on screen.
    /// A session with a stroke, a drag or unapplied edits merges its lists instead.
    /// </summary>
    private void SyncStencil2DWithDraft()
    {
        // Nothing happens without a session or when the session does not belong to the current
        // stencil.
        if (_stc2d is not { } s || !Stencil2DBelongs(s)) return;
        if (s.Pts.Count > 0 || s.Drag is not null || s.Key != s.Base) { MergeStencil2DLists(s); return; }
        var values = StencilValues();
        // If any of the three lists fails to parse, the session is left as it is.
        if (StencilParameterResolver.Items(values) is not { } items
            || StencilParameterResolver.Bridges(values) is not { } bridges
            || StencilParameterResolver.Holes(values) is not { } holes) return;
        var drawing = StencilParameterResolver.Drawing(values);
        var rings = (drawing?.Rings ?? []).ToArray();
        var ids = StencilParameterResolver.DrawIds(drawing).ToArray();
        // RefFrom is captured before reloading the reference, so a change to the reference alone
        // also forces the reload.
        var from = s.RefFrom;
        Stencil2DLoadReference(s, values);
        // An unchanged crop key and reference mean the draft did not really move, so the session
        // stays as it is.
        if (StencilParameterResolver.CropKey(items, rings, ids, bridges, holes) == s.Base && s.RefFrom == from)
            return;
        // Id counters never move backwards; take the larger of the two.
        s.Items = items.ToArray();
        s.Rings = rings;
        s.Ids = ids;
        s.From = drawing?.From;
        s.Bridges = bridges.ToArray();
        s.Holes = holes.ToArray();
        // Snapshot of the lists exactly as loaded from the draft.
        s.SyncBridges = s.Bridges;
        s.SyncHoles = s.Holes;
        s.BridgeN = Math.Max(s.BridgeN, Stencil2DCounter(values, "br.n"));
        s.HoleN = Math.Max(s.HoleN, Stencil2DCounter(values, "hole.n"));
        // Undo and redo entries describe the old lists, so both are emptied.
        s.Hist.Clear();
        s.Fut.Clear();
        // The selection is dropped when its target no longer exists in the reloaded lists.
        if (Stencil2DTarget(s) is null) { s.Sel = null; s.Node = null; }
        // Base takes the recomputed Key, so the reloaded session counts as unedited and a later
        // apply returns Unchanged.
        s.Base = s.Key;
        RefreshStencil2D();
    }

    /// <summary>
    /// Output and copy targets keep a clean session open; any other target ends it.
    /// </summary>
    internal Task<bool> PassStencil2DGateAsync(string target) => PassStencil2DGateAsync(target,
        target != CadTexts["Design.Stencil.Target.Output"] && target != CadTexts["Design.Stencil.Target.Copy"]);

    private async Task<bool> PassStencil2DGateAsync(string target, bool ends)
    {
        if (Stencil2DActive() is not { } s) return true;
        var state = Stencil2DCurrentState;
        // A clean session always passes, closing first when the target ends it.
        if (state == Stencil2DState.Clean) { if (ends) CloseStencil2DSession(); return true; }
        if (_stcEdit is not { } edit || _stcPanel is not { } vm) return false;
        var stroke = state == Stencil2DState.Stroke;
        // These identity values are captured before the await, so that after the dialog
        // Stencil2DLive can tell whether the same session is still open.
        var ck = s.Ck;
        var sk = s.Sk;
        var sid = s.Sid;
        var gen = s.Gen;
        var options = new List<(string Key, string Text, string Style)>();
        // Adopt is offered only outside the stroke state, matching ApplyStencil2D, which refuses
        // pending points.
        if (!stroke) options.Add(("adopt", CadTexts.Format("Design.Stencil.2D.Gate.Adopt", target), "soft"));
        options.Add(("discard", CadTexts.Format("Design.Stencil.2D.Gate.Discard", target), "danger"));
        var body = stroke
            ? CadTexts.Format("Design.Stencil.2D.Gate.BodyStroke", _stcName!, target, s.Pts.Count)
            : CadTexts.Format("Design.Stencil.2D.Gate.BodyContent", _stcName!, target);
        var mode = s.Mode;
        var summary = mode switch
        {
            "outer" => CadTexts.Format("Design.Stencil.2D.Gate.LineOuter", s.Rings.Count, s.Count0),
            "bridge" => CadTexts.Format("Design.Stencil.2D.Gate.LineBridge", s.Bridges.Count, s.Count0),
            "hole" => CadTexts.Format("Design.Stencil.2D.Gate.LineHole", s.Holes.Count, s.Count0),
            _ => CadTexts.Format("Design.Stencil.2D.Gate.LineArt", s.Items.Count, s.Count0),
        };
        // The serial is one past _stcConfirmSerial and is stored with Ck while the dialog is open.
        var serial = _stcConfirmSerial + 1;
        _stc2dAsk = (serial, ck);
        string choice;
        try
        {
            choice = await AskStencilAsync(CadTexts["Design.Stencil.2D.Gate.Title"], body, "continue",
                CadTexts["Design.Stencil.2D.Gate.Continue"], options,
                [new DeskPlateLine(CadTexts["Design.Stencil.2D.Gate.Line"], summary, "Design.Stencil.2D.Gate.Line")],
                true);
        }
        finally
        {
            if (_stc2dAsk is { } ask && ask.Serial == serial) _stc2dAsk = null;
        }
        // Continue, or any other answer, blocks the action and refocuses the canvas if the session
        // survived.
        if (choice is not ("adopt" or "discard")) { if (Stencil2DLive(ck, sid, sk, gen)) Stencil2D.RequestFocus(); return false; }
        // The session changed or closed during the dialog, so acting on the old choice is refused.
        if (!Stencil2DLive(ck, sid, sk, gen))
        { _stcPanel?.SetLocalizedStatus(() => CadTexts["Design.Stencil.2D.Gate.Stale"]); return false; }
        if (choice == "discard") { CancelStencil2D(); return true; }
        var applied = ApplyStencil2D();
        // None and Refused block the action; Unchanged and Adopted go on to the result checks.
        if (applied is Stencil2DApplyOutcome.None or Stencil2DApplyOutcome.Refused) return false;
        // Queued steps are awaited one by one. If the editor or panel was replaced meanwhile, the
        // gate gives up.
        while (_stcStepQueue is { IsCompleted: false } queue)
        {
            await queue;
            if (edit != _stcEdit || vm != _stcPanel) return false;
        }
        // A rebuild is started only when the draft has no errors but the current result is not yet
        // usable.
        if (edit.DraftErrors.Count == 0 && !edit.CanUseCurrentResult) await RebuildStencilAsync();
        if (edit != _stcEdit || vm != _stcPanel) return false;
        if (edit.CanUseCurrentResult) return true;
        var issues = _stcLastModel?.Errors.ToList() ?? [];
        // The count is at least 1. The names are the first two issue texts cut at the full-width
        // colon, otherwise the failure text, otherwise the evaluating text.
        var count = Math.Max(1, issues.Count);
        var names = issues.Count > 0
            ? string.Join(CadTexts["Design.Stencil.Arg.ListSeparator"], issues.Take(2).Select(e => StencilIssueText(e).Split('：')[0]))
            : _stcFailure is { } f ? f.Text() : CadTexts["Design.Stencil.State.Evaluating"];
        vm.SetLocalizedStatus(() => CadTexts.Format("Design.Stencil.2D.Gate.AdoptedIssues", count, names, target));
        return false;
    }

    internal void Stencil2DAddPoint(CookieCutterPoint world)
    {
        // Clicks are ignored without a session or without an active tool.
        if (Stencil2DActive() is not { } s || s.Tool == CookieCutterCanvasTool.None) return;
        // While re-anchoring, a click picks an island instead of adding a point.
        if (s.Reanchor is not null) { Stencil2DPickIsland(s, world); return; }
        if (s.Tool == CookieCutterCanvasTool.Hole) { Stencil2DAddHole(s, world); return; }
        // The click is converted to local coordinates with the current transform and rounded
        // before it is stored.
        s.Pts.Add(Stencil2DRound(Stencil2DToLocal(s, world,
            Stencil2DTransform(StencilValues()))));
        _stc2dNote = null;
        // A bridge stroke finishes automatically on its second point.
        if (s.Tool == CookieCutterCanvasTool.Bridge && s.Pts.Count >= 2)
        {
            Stencil2DFinishStroke();
            return;
        }
        RefreshStencil2D();
    }

    private void Stencil2DAddHole(Stencil2DSession s, CookieCutterPoint world)
    {
        // The next id comes from the session's own lists, so holes added but not yet applied are
        // counted.
        var (id, n) = StencilParameterResolver.NextHoleId(Stencil2DIdValues(s));
        // Unlike stroke points, the centre is taken straight from world coordinates, rounded to
        // two decimals.
        var hole = StencilParameterResolver.NewHole(
            id, Math.Round(world.X, 2), Math.Round(world.Y, 2), 4);
        // The change runs through Stencil2DEdit under a label naming the id; it selects the new
        // hole and clears the node selection.
        Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.AddHole", id), () =>
        {
            s.Holes = [.. s.Holes, hole];
            s.HoleN = n;
            s.Sel = id;
            s.Node = null;
        });
        _stc2dNote = null;
        RefreshStencil2D();
    }

    /// <summary>
    /// Session lists are formatted into the same parameter shape as the draft, so the resolver's id
    /// helpers can read them.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Stencil2DIdValues(Stencil2DSession s) => new(StringComparer.Ordinal)
    {
        ["br.items"] = new TemplateTextValue(StencilParameterResolver.FormatBridges(s.Bridges)),
        ["br.n"] = new TemplateIntegerValue(s.BridgeN),
        ["hole.items"] = new TemplateTextValue(StencilParameterResolver.FormatHoles(s.Holes)),
        ["hole.n"] = new TemplateIntegerValue(s.HoleN),
    };

    internal void Stencil2DRemoveLastPoint()
    {
        // Does nothing when there are no pending points; otherwise it removes only the newest one.
        if (Stencil2DActive() is not { Pts.Count: > 0 } s) return;
        s.Pts.RemoveAt(s.Pts.Count - 1);
        RefreshStencil2D();
    }

    internal void Stencil2DUndoStroke()
    {
        // Discards every pending point of the stroke at once.
        if (Stencil2DActive() is not { Pts.Count: > 0 } s) return;
        s.Pts.Clear();
        RefreshStencil2D();
    }
}
