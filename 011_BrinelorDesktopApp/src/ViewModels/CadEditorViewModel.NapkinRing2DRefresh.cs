/*
 * Projects the napkin ring 2D art session onto the shared cookie-cutter canvas model and keeps it
 * in step with the draft, the sidebar and a pending import. RefreshNapkinRing2D guards against
 * re-entry and then runs RefreshNapkinRing2DCore, which writes the geometry, items, selection
 * nodes, stroke, text rings and trace photo into the NapkinRing2D view. Afterwards it checks for a
 * state transition and updates history availability. SyncNapkinRing2DWithDraft merges, closes or
 * rebases the session when the draft changes, and EndNapkinRing2DSession resets everything the
 * session owned. The import gate asks whether to continue, wait or cancel before another action
 * proceeds.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad.PhotoPlaque;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Last template evaluation, read first as the source of text paths before the model is
    /// recomputed.
    /// </summary>
    private TorviNia.Geometry.Templates.NapkinRing.NapkinRingEvaluation? _nkrLastEvaluation;
    /// <summary>
    /// The open 2D session, or null when no 2D editor is open.
    /// </summary>
    private NapkinRing2DSession? _nkr2d;
    private CookieCutter2DViewModel? _nkr2dView;
    /// <summary>
    /// State for which the sidebar was last refreshed; only a change from this value triggers the
    /// sidebar refresh.
    /// </summary>
    private NapkinRing2DState _nkr2dShownState = NapkinRing2DState.None;
    /// <summary>
    /// Cache of the decoded trace photo, keyed by resource id so refreshes do not decode again;
    /// cleared when the session ends or the import state is cleared.
    /// </summary>
    private (string Id, IImage Image, int Width, int Height)? _nkr2dTrace;
    /// <summary>
    /// Re-entrancy guard for RefreshNapkinRing2D.
    /// </summary>
    private bool _nkr2dRefreshing;
    /// <summary>
    /// Set when the user picks "wait" at the import gate, recording the import serial, the blocked
    /// target and the import role.
    /// </summary>
    private (long Serial, string Target, string Role)? _nkrImportWait;
    private void RefreshNapkinRing2DCore()
    {
        var view = NapkinRing2D;
        var s = _nkr2d;
        if (s is null || !NapkinRing2DBelongs(s))
        {
            // Clears only when something is actually shown, so repeated refreshes with no session
            // leave an empty overlay untouched.
            if (view.IsOverlay || view.Items.Count > 0 || view.FaceRegions.Count > 0)
            {
                view.Clear();
            }
            return;
        }

        var values = NapkinRingValues();
        // The frame is recomputed only when a previously computed geometry key differs from the
        // new one; the first computation (null old key) keeps the existing View.
        var oldKey = s.Geo?.Key;
        var geo = s.Geo = NapkinRing2DGeoOf(s, values);
        if (oldKey is not null && oldKey != geo.Key)
        {
            s.View = NapkinRing2DFrame(s, geo);
        }
        var transform = geo.Transform;
        // Global line width "k.w", used as the fallback each item's EffectiveWidth resolves
        // against.
        var globalWidth = NapkinRingParameterResolver.N(values, "k.w");
        view.Mode = CookieCutterCanvasMode.Draw;
        view.Tool = s.Tool;
        view.FillToolLabel = NkrT("Design.NapkinRing.2D.Tool.Fill");
        view.HasTwoContexts = false;
        // Ring ids are "ring/0", "ring/1", … formatted with the invariant culture; non-finite
        // points are dropped before projection.
        view.Rings = [.. geo.RingEdge.Select((r, i) => new CookieCutterRingProjection($"ring/{i.ToString(System.Globalization.CultureInfo.InvariantCulture)}", NapkinRing2DFinite(r), false, true))];
        view.FaceRegions = geo.Body;
        view.AllowedRegions = geo.Allowed;
        view.Items = [.. s.Items.Select(item => NapkinRing2DProjection(item, transform, globalWidth, item.Id == s.Sel))];
        view.TextRegions = NapkinRing2DTextRings(values);

        var target = NapkinRing2DTarget(s);
        // Editable node paths exist only for the selected target; each path is mapped into canvas
        // space and takes its closed flag from the same index in target.Closed.
        view.NodePaths = target is null
            ? []
            : [.. target.Paths.Select((p, k) => new CookieCutterNodePath(
                [.. p.Select(transform.Apply)], target.Closed[k]))];
        view.SelectedNode = target is not null ? s.Node : null;
        // Points of the stroke in progress, mapped through the same transform as the items.
        view.StrokePoints = [.. s.Pts.Select(transform.Apply)];
        RefreshNapkinRing2DTrace(view, s, values);

        // The pan/zoom frame is the authored model crop (world = mm), with no fixed square floor; it changes only
        // with the session (open, reset, R2, a size param the frame derives from, or a crop change), never on
        // geometry edits, so nothing the user placed or points at ever moves. Sharing the exact frame is what keeps
        // 2D↔3D transforms clean (exact ratio, no letterbox skew).
        view.ViewBounds = s.View;
        // The title shows the grid spacing the canvas derives from the session span.
        view.Title = NkrF("Design.NapkinRing.2D.Title.art", PpCookieCutterCanvas.GridSpacingMillimeters(NapkinRing2DSpan(s)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        view.StatusText = NapkinRing2DStatus(s, target);
        // The note provider is invoked on every refresh; with no provider the notice is empty.
        view.Notice = _nkr2dNote?.Invoke() ?? "";
        view.IsOverlay = true;
        view.NotifyCommands();
    }

    // The stroke text (word/embed, ns name/nkt/*, global) rendered into { text, global } rings in the same canvas
    // space as the art, so the 2D canvas shows the exact glyphs the 3D recess cuts (T-200 #8).
    private IReadOnlyList<IReadOnlyList<CookieCutterPoint>> NapkinRing2DTextRings(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Prefers the last evaluation and computes the current model only when there is none; an
        // empty or missing text result yields no rings.
        var paths = (_nkrLastEvaluation ?? NapkinRingCurrentModel(values))?.Model?.Content.Text;
        return paths is { Count: > 0 } ? NapkinRing2DRings(paths) : [];
    }

    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> NapkinRing2DRings(Paths64 paths)
        => [.. CookieCutterPlanar.ToRings(paths).Select(NapkinRing2DFinite)];

    /// <summary>
    /// Larger view side, or 70 when there is no view, floored at 40 and padded by 15%. Example: a
    /// 100×60 view gives 115; no view gives 80.5; a 30×20 view gives 46.
    /// </summary>
    private static double NapkinRing2DSpan(NapkinRing2DSession s) => Math.Max(40.0, Math.Max(s.View?.Width ?? 70.0, s.View?.Height ?? 70.0)) * 1.15;

    private static IReadOnlyList<CookieCutterPoint> NapkinRing2DFinite(IReadOnlyList<CookieCutterPoint> ring)
        => ring.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)) ? ring : [.. ring.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y))];

    private static CookieCutterItemProjection NapkinRing2DProjection(CookieCutterItem item, CookieCutterInnerTransform transform, double globalWidth, bool selected)
    {
        // Lines become closed or open line kinds; everything else is a fill.
        var kind = item.IsLine
            ? item.Closed ? CookieCutterItemKind.ClosedLine : CookieCutterItemKind.OpenLine
            : CookieCutterItemKind.Fill;
        var paths = NapkinRing2DItemPaths(item).Select(p => NapkinRing2DFinite(p).Select(transform.Apply).ToArray()).ToArray();
        // A non-finite or non-positive effective width is projected as 0.
        var width = item.EffectiveWidth(globalWidth);
        return new CookieCutterItemProjection(
            item.Id, kind, paths, double.IsFinite(width) && width > 0 ? width : 0,
            selected, item.Namespace == "draw", item.EvenOdd);
    }

    // The background photo is a display layer only: centred at the trace position and sized by its scale,
    // or by a share of the canvas span when no usable scale is set.
    private void RefreshNapkinRing2DTrace(CookieCutter2DViewModel view, NapkinRing2DSession s, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The photo shows only when the "tr.use" flag is set (default off), a trace parameter
        // exists and its resource decodes; otherwise both image and bounds are cleared.
        if (!NapkinRingParameterResolver.Flag(values, "tr.use", false) || NapkinRingParameterResolver.Trace(values) is not { } t || NapkinRing2DTraceImage(t.Resource) is not { } trace)
        {
            view.TraceImage = null;
            view.TraceImageBounds = null;
            return;
        }
        double width, height;
        // With a valid scale the size follows the image's oriented pixel size, e.g. 200×100 px at
        // scale 0.1 gives 20×10. Without one it falls back to a square of 0.87 × span, e.g. 0.87 ×
        // 80.5 ≈ 70.
        if (t.Scale is { } scale && scale > 0 && double.IsFinite(scale))
        {
            width = trace.Width * scale; height = trace.Height * scale;
        }
        else
        {
            width = height = 0.87 * NapkinRing2DSpan(s);
        }
        view.TraceImage = trace.Image;
        view.TraceImageOpacity = Math.Clamp(t.Opacity, 0, 1);
        // Bounds are centred on the trace position (t.X, t.Y).
        view.TraceImageBounds = new CookieCutterWorldRect(t.X - width / 2, t.Y - height / 2, t.X + width / 2, t.Y + height / 2);
    }

    private (string Id, IImage Image, int Width, int Height)? NapkinRing2DTraceImage(string id)
    {
        // Cache hit when the cached entry has the same resource id.
        if (_nkr2dTrace is var trace && trace?.Id == id) return trace;
        if (!_nkrTraceImages.TryGetValue(id, out var bytes)) return null;
        try
        {
            var decoded = PhotoPlaqueImageDecoder.Decode(bytes, null).Image;
            if (decoded is null) return null;
            // Renders a preview raster of at most 1024 for display, but the returned width and
            // height are the decoded image's oriented dimensions, which the scale sizing uses.
            var raster = PhotoPlaqueImagePreview.Source(decoded, new PhotoPlaqueImageSettings("contain", "white", 0, false, false, 0.5, 0.5, 1.0, 0, 1.0, 1.0, 60.0, 68.0, 0.3), 1024).Raster;
            return _nkr2dTrace = (id, Services.PhotoPlaqueBitmaps.Create(raster), decoded.OrientedWidth, decoded.OrientedHeight);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private string NapkinRing2DStatus(NapkinRing2DSession s, NapkinRing2DTargetPaths? target)
    {
        // First part: total item count and how many are in the "draw" namespace.
        var parts = new List<string>
        {
            NkrF("Design.NapkinRing.2D.Status.Art", s.Items.Count, s.Items.Count(i => i.Namespace == "draw")),
        };
        if (s.Pts.Count > 0) parts.Add(NkrF("Design.NapkinRing.2D.Status.Stroke", s.Pts.Count));
        if (target is not null)
        {
            var kind = target.Item.IsLine
                ? NkrT(target.Item.Closed ? "Design.NapkinRing.2D.Kind.ClosedLine" : "Design.NapkinRing.2D.Kind.OpenLine")
                : NkrF("Design.NapkinRing.2D.Kind.Fill", target.Item.Rule.Length > 0 ? target.Item.Rule : "nonzero");
            var currentStatus = NkrF("Design.NapkinRing.2D.Status.Selected", target.Id, kind, target.Paths.Sum(p => p.Count));
            if (target.Paths.Count > 1) currentStatus += NkrF("Design.NapkinRing.2D.Status.Paths", target.Paths.Count);
            // Node position is shown 1-based, e.g. PathIndex 0 and NodeIndex 2 appear as 1 and 3.
            if (s.Node is { } node) currentStatus += NkrF("Design.NapkinRing.2D.Status.Node", node.PathIndex + 1, node.NodeIndex + 1);
            parts.Add(currentStatus);
        }
        if (s.Hist.Count > 0) parts.Add(NkrF("Design.NapkinRing.2D.Status.History", s.Hist.Count));
        parts.Add(NkrT("Design.NapkinRing.2D.Status.Text"));
        parts.Add(NkrT("Design.NapkinRing.2D.Status.NotAdopted"));
        // Parts are joined with a localized separator.
        return string.Join(NkrT("Design.NapkinRing.2D.Status.Separator"), parts);
    }

    // React to any 2D-state change: open/close affect the sidebar (Apply/Reset/Cancel) and the Preview
    // image (overlay vs model), so refresh the sidebar eligibility and re-render the preview - but only
    // when the state actually transitions, since refreshing the form mid-view would clobber the user's slider.
    private void NapkinRing2DStateMaybeChanged()
    {
        var state = NapkinRing2DCurrentState;
        if (state == _nkr2dShownState) return;
        // The shown state is recorded before the edit/panel check, so a transition with no panel
        // is consumed and will not refresh later.
        _nkr2dShownState = state;
        if (_nkrEdit is null || _nkrPanel is null) return;
        UpdateNapkinRingEligibility();
        RefreshNapkinRingPanel();
        RefreshNapkinRingSavedState();
    }

    private CookieCutter2DViewModel? NapkinRing2DOverlay => _nkr2dView is { IsOverlay: true } v ? v : null;

    internal bool NapkinRing2DIsOpen => NapkinRing2DCurrentState != NapkinRing2DState.None;

    internal bool NapkinRing2DHasContent => NapkinRing2DCurrentState is NapkinRing2DState.Unadopted or NapkinRing2DState.Stroke;
    internal Task<bool> PassNapkinRing2DGateAsync(string target)
        => PassNapkinRing2DGateAsync(target, target != NkrT("Design.NapkinRing.Target.Output") && target != NkrT("Design.NapkinRing.Target.Copy"));
    private void EndNapkinRing2DSession()
    {
        // A no-op when there is no session and the overlay is not showing.
        if (_nkr2d is null && _nkr2dView is not { IsOverlay: true }) return;
        _nkr2d = null;
        _nkr2dNote = null;
        _nkr2dTrace = null;
        _nkr2dShownState = NapkinRing2DState.None;
        StaleNapkinRing2DAsk();
        // EndNapkinRing2DSession is the one authoritative exit (reopen of a new template,
        // ResetNapkinRing2D, discard, teardown), so the overlay - items/trace/regions/view AND Tool, a live
        // drawing mode - resets here; nothing may outlive the session (a stale Filling would inject fills into
        // the next session's ghost).
        NapkinRing2D.Clear();
        NotifyNapkinRing2DHistoryAvailability();
    }

    // Bring the open 2D editor into step with a change to the draft: while a stroke, a drag or an unadopted edit
    // is in progress, the draft's items are merged into the session; otherwise a plain draft closes the session
    // and a changed item list rebases it.
    private void SyncNapkinRing2DWithDraft()
    {
        var s = _nkr2d;
        if (s is null || !NapkinRing2DBelongs(s)) return;
        // A stroke, a drag, or a Key that differs from Base (unadopted edits) counts as
        // in-progress work, which is merged rather than replaced.
        if (s.Pts.Count > 0 || s.Drag is not null || s.Key != s.Base)
        {
            MergeNapkinRing2DItems(s);
            return;
        }
        var values = NapkinRingValues();
        if (NapkinRingParameterResolver.IsPlain(values))
        {
            CloseNapkinRing2DSession();
            return;
        }
        // Rebase only when the draft's item list differs from the session's base.
        if (NapkinRingParameterResolver.Items(values) is not { } contextItems
            || NapkinRingParameterResolver.CropKey(contextItems) == s.Base) return;
        s.Items = [.. contextItems];
        s.SyncItems = s.Items;
        s.Hist.Clear();
        s.Fut.Clear();
        if (NapkinRing2DTarget(s) is null)
        {
            s.Sel = null;
            s.Node = null;
        }
        s.Base = s.Key;
        RefreshNapkinRing2D();
    }

    private void RefreshNapkinRing2D()
    {
        // A nested call returns at once, skipping the post-refresh state and history updates.
        if (_nkr2dRefreshing) return;
        _nkr2dRefreshing = true;
        try { RefreshNapkinRing2DCore(); }
        finally { _nkr2dRefreshing = false; }
        NapkinRing2DStateMaybeChanged();
        NotifyNapkinRing2DHistoryAvailability();
    }

    internal bool NapkinRing2DHasHistoryStep(bool undo)
        => _nkr2d is { } s && NapkinRing2DBelongs(s) && (undo ? s.Hist.Count : s.Fut.Count) > 0;

    internal bool RouteNapkinRingHistoryTo2D(bool undo)
    {
        var s = NapkinRing2DActive();
        // Returns false when no session is active, or when there is no stroke and no step in the
        // requested direction.
        if (s is null || s.Pts.Count == 0 && (undo ? s.Hist.Count : s.Fut.Count) == 0) return false;
        // While a stroke is in progress, undo and redo only show a note, yet still return true so
        // the request counts as handled.
        if (s.Pts.Count > 0)
            NapkinRing2DSetNote(() => NkrT(undo ? "Design.NapkinRing.2D.Note.UndoStroke" : "Design.NapkinRing.2D.Note.RedoStroke"));
        else if (undo) NapkinRing2DUndo();
        else NapkinRing2DRedo();
        return true;
    }

    internal void OpenNapkinRing2D(string target)
    {
        if (_nkrEdit is not { } edit || _nkrPanel is not { } panel) return;
        // Reopening while a session is active keeps it, shows a note and refocuses the canvas
        // instead of starting a new one.
        if (NapkinRing2DActive() is not null)
        {
            _nkr2dNote = () => NkrT("Design.NapkinRing.2D.Note.Reentered");
            RefreshNapkinRing2D();
            NapkinRing2D.RequestFocus();
            return;
        }
        OpenNapkinRing2DCore(edit, panel);
    }

    internal bool HandleNapkinRingEscape()
    {
        var session = NapkinRing2DActive();
        if (session is null) return false;
        // Escape never discards a stroke or unadopted content; it only posts a note, and cancels
        // only a session with nothing pending.
        if (session.Pts.Count > 0 || session.Key != session.Base)
        {
            _nkr2dNote = () => NkrT(session.Pts.Count > 0 ? "Design.NapkinRing.2D.Note.EscStroke" : "Design.NapkinRing.2D.Note.EscContent");
            RefreshNapkinRing2D();
            return true;
        }
        CancelNapkinRing2D();
        return true;
    }

    internal async Task<bool> PassNapkinRingImportGateAsync(string target)
    {
        // Returns true at once when no import is pending; returns false without asking when there
        // is no edit or panel, or another dialog is open.
        if (!IsNapkinRingImportPending) return true;
        if (_nkrEdit is not { } edit || _nkrPanel is not { } panel) return false;
        if (DeskPlateDialog.IsOpen)
        {
            panel.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Import.BlockedByDialog"));
            return false;
        }
        // Edit, serial and role are captured before the await so the answer can be checked against
        // the state after the dialog closes.
        var serial = _nkrImportSerial;
        var name = _nkrImport?.File ?? _nkrAdopt?.source ?? "";
        // Role defaults to "art" when no import group is known.
        var role = _nkrImport?.Group ?? "art";
        var choice = await DeskPlateDialog.AskAsync(
            NkrT("Design.NapkinRing.Import.GateTitle"),
            NkrF("Design.NapkinRing.Import.GateBody", name, target),
            "continue", NkrT("Design.NapkinRing.Import.GateContinue"),
            [
                ("wait", NkrF("Design.NapkinRing.Import.GateWait", target), "soft"),
                ("cancel-import", NkrF("Design.NapkinRing.Import.GateCancel", target), "danger"),
            ]);
        // If the edit changed, a newer import started or the import finished while the dialog was
        // open, the answer is ignored.
        if (!ReferenceEquals(edit, _nkrEdit) || serial != _nkrImportSerial || !IsNapkinRingImportPending) return false;
        if (choice == "wait")
        {
            _nkrImportWait = (serial, target, role);
            _nkrWaitNote = null;
            RefreshNapkinRingImportState();
            return false;
        }
        // Only "cancel-import" lets the action proceed; "continue" and any other answer return
        // false.
        if (choice != "cancel-import") return false;
        CancelNapkinRingImport();
        return true;
    }

    internal void InvalidateNapkinRingImport()
    {
        // The draft generation advances on every call, even when no import is pending.
        _nkrDraftGeneration++;
        if (!IsNapkinRingImportPending) return;
        DropNapkinRingImportRequest();
        RefreshNapkinRingImportState();
    }

    private void ClearNapkinRingImportState()
    {
        _nkrImportNote = null;
        _nkrWaitNote = null;
        _nkrImportWait = null;
        // The cached trace photo is also dropped, so the next refresh decodes it again from the
        // stored bytes.
        _nkr2dTrace = null;
    }
}
