/*
 * Supports the bookmark 2D editor, its trace overlay, SVG and trace imports, and the bookmark
 * batch window. Draft items are turned into view projections with non-finite points removed, and
 * the trace image is sized and placed on the canvas. The 2D session `_bmk2d` is kept in step with
 * the draft, and undo, redo and Escape are sent to it while it is active. Actions are gated while
 * an import is pending; a serial is captured before an awaited dialog and checked again
 * afterwards, so a stale answer is dropped. The single-entry trace image cache is cleared when the
 * session ends and when import state is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Clipper2Lib;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad.PhotoPlaque;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The state last reported to the panel. `Bookmark2DStateMaybeChanged` compares against it to
    /// skip redundant refreshes, and `EndBookmark2DSession` resets it to `None`.
    /// </summary>
    private Bookmark2DState _bmk2dShownState;
    /// <summary>
    /// Single-entry decoded trace cache keyed by resource id. `W` and `H` are the oriented source
    /// pixel sizes, not the preview raster size, so the millimetre scale follows the source image.
    /// </summary>
    private (string Id, IImage Image, int W, int H)? _bmk2dTrace;
    /// <summary>
    /// Captured before the gate dialog is awaited and compared afterwards; any change means the
    /// answer belongs to an older import and is ignored.
    /// </summary>
    private long _bmkImportSerial;

    /// <summary>
    /// Each Clipper path becomes a ring, and each ring is then stripped of non-finite points.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Bookmark2DRings(Paths64 paths) =>
        [.. CookieCutterPlanar.ToRings(paths).Select(Bookmark2DFinite)];

    /// <summary>
    /// The larger view side, floored at 40, is scaled by 1.15; with no view both sides default to
    /// 70, giving 70 × 1.15 = 80.5.
    /// </summary>
    private static double Bookmark2DSpan(Bookmark2DSession s) =>
        Math.Max(40, Math.Max(s.View?.Width ?? 70, s.View?.Height ?? 70)) * 1.15;

    /// <summary>
    /// Returns the same ring instance when every point is finite, so the common case allocates
    /// nothing. Otherwise it returns a filtered copy, which is empty if no point is finite.
    /// </summary>
    private static IReadOnlyList<CookieCutterPoint> Bookmark2DFinite(IReadOnlyList<CookieCutterPoint> ring) =>
        !ring.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y))
        ? ring.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToArray()
        : ring;

    /// <summary>
    /// Points are filtered before the transform is applied, so the transform never sees NaN or
    /// infinity. A width that is non-finite or not positive becomes 0, and items in the "draw"
    /// namespace are flagged.
    /// </summary>
    private static CookieCutterItemProjection Bookmark2DProjection(
        CookieCutterItem item,
        CookieCutterInnerTransform transform,
        double globalWidth,
        bool selected)
    {
        var kind = item.IsLine
            ? item.Closed ? CookieCutterItemKind.ClosedLine : CookieCutterItemKind.OpenLine
            : CookieCutterItemKind.Fill;
        var paths = Bookmark2DItemPaths(item)
            .Select(path => Bookmark2DFinite(path)
                .Select(transform.Apply)
                .ToArray())
            .ToArray();
        var width = item.EffectiveWidth(globalWidth);
        return new CookieCutterItemProjection(
            item.Id,
            kind,
            paths,
            double.IsFinite(width) && width > 0 ? width : 0,
            selected,
            item.Namespace == "draw",
            item.EvenOdd);
    }

    /// <summary>
    /// Clears both the image and its bounds when tracing is off, no trace is resolved, or its image
    /// cannot be decoded. Opacity is left as it was in that case.
    /// </summary>
    private void RefreshBookmark2DTrace(
        CookieCutter2DViewModel view,
        Bookmark2DSession s,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (!BookmarkParameterResolver.Flag(values, "tr.use", false) ||
            BookmarkParameterResolver.Trace(values) is not { } trace ||
            Bookmark2DTraceImage(trace.Resource) is not { } cached)
        {
            view.TraceImage = null;
            view.TraceImageBounds = null;
            return;
        }

        // Published scale is mm per source pixel.
        double wMm, hMm;
        // With scale 0.1 mm per pixel, a 1024×768 oriented source gives bounds of 102.4×76.8 mm.
        if (trace.Scale is { } sc && sc > 0 && double.IsFinite(sc))
        {
            wMm = cached.W * sc;
            hMm = cached.H * sc;
        }
        else
        {
            // No publisher unit chosen (raw pixels): show it generously at the
            // draft's own scale instead of inventing a millimetre-exact print size.
            wMm = hMm = 0.87 * Bookmark2DSpan(s);
        }

        // The bounds are centred on the trace point. A trace at (10, 20) that is 80 mm wide spans
        // x from −30 to 50.
        view.TraceImage = cached.Image;
        view.TraceImageOpacity = Math.Clamp(trace.Opacity, 0, 1);
        // Centered on the trace position.
        view.TraceImageBounds = new CookieCutterWorldRect(
            trace.X - wMm / 2, trace.Y - hMm / 2, trace.X + wMm / 2, trace.Y + hMm / 2);
    }

    /// <summary>
    /// Only one image is cached, so switching ids decodes again. A failed decode returns null
    /// without caching, so the next call retries. Exceptions of the listed types are swallowed and
    /// all others propagate.
    /// </summary>
    private (string Id, IImage Image, int W, int H)? Bookmark2DTraceImage(string id)
    {
        if (_bmk2dTrace is { } cached && cached.Id == id) return cached;
        if (!_bmkTraceImages.TryGetValue(id, out var bytes)) return null;
        try
        {
            // The oriented image — best fit and scale. The overlay cannot rotate
            // or mirror the preview raster the way the plaque can.
            var d = PhotoPlaqueImageDecoder.Decode(bytes, null);
            var image = d.Image;
            if (image == null) return null;
            var source = PhotoPlaqueImagePreview.Source(
                image,
                new PhotoPlaqueImageSettings("contain", "white", 0, false, false,
                    0.5, 0.5, 1, 0, 1, 1, 60, 68, 0.3),
                1024).Raster;
            // The cache stores the preview bitmap but the oriented source dimensions, which
            // `RefreshBookmark2DTrace` multiplies by the published scale.
            _bmk2dTrace = (id, PhotoPlaqueBitmaps.Create(source), image.OrientedWidth, image.OrientedHeight);
            return _bmk2dTrace;
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or System.IO.InvalidDataException or
            ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parts are joined with a localized separator in this order: art counts, stroke points,
    /// selection, history, and then two fixed texts.
    /// </summary>
    private string Bookmark2DStatus(Bookmark2DSession s, Bookmark2DTargetPaths? target)
    {
        var parts = new List<string>
        {
            BmkF("Design.Bookmark.2D.Status.Art", s.Items.Count, s.Items.Count(i => i.Namespace == "draw")),
        };
        if (s.Pts.Count > 0) parts.Add(BmkF("Design.Bookmark.2D.Status.Stroke", s.Pts.Count));
        if (target != null)
        {
            var kind = target.Item.IsLine
                ? BmkT(target.Item.Closed ? "Design.Bookmark.2D.Kind.ClosedLine" : "Design.Bookmark.2D.Kind.OpenLine")
                : BmkF("Design.Bookmark.2D.Kind.Fill", target.Item.Rule.Length > 0 ? target.Item.Rule : "nonzero");
            // The point count is summed across every path of the selected item.
            var info = BmkF("Design.Bookmark.2D.Status.Selected", target.Id, kind, target.Paths.Sum(p => p.Count));
            if (target.Paths.Count > 1) info += BmkF("Design.Bookmark.2D.Status.Paths", target.Paths.Count);
            // Node and path indexes are shown one-based.
            if (s.Node is { } node) info += BmkF("Design.Bookmark.2D.Status.Node", node.PathIndex + 1, node.NodeIndex + 1);
            parts.Add(info);
        }
        if (s.Hist.Count > 0) parts.Add(BmkF("Design.Bookmark.2D.Status.History", s.Hist.Count));
        parts.Add(BmkT("Design.Bookmark.2D.Status.Text"));
        parts.Add(BmkT("Design.Bookmark.2D.Status.NotAdopted"));
        return string.Join(BmkT("Design.Bookmark.2D.Status.Separator"), parts);
    }

    /// <summary>
    /// The new state is recorded before the edit and panel check, so a change seen while no panel
    /// exists is not reported later.
    /// </summary>
    private void Bookmark2DStateMaybeChanged()
    {
        var state = Bookmark2DCurrentState;
        if (state == _bmk2dShownState) return;
        _bmk2dShownState = state;
        if (_bmkEdit == null || _bmkPanel == null) return;
        UpdateBookmarkEligibility();
        RefreshBookmarkPanel();
        RefreshBookmarkSavedState();
    }

    private CookieCutter2DViewModel? Bookmark2DOverlay =>
        _bmk2dView is { IsOverlay: true } v ? v : null;

    /// <summary>
    /// Open means any state other than `None`; unadopted content and an in-progress stroke count as
    /// content.
    /// </summary>
    internal bool Bookmark2DIsOpen => Bookmark2DCurrentState != Bookmark2DState.None;

    internal bool Bookmark2DHasContent => Bookmark2DCurrentState is Bookmark2DState.Unadopted or Bookmark2DState.Stroke;

    /// <summary>
    /// The second argument is true for every target except output and copy.
    /// </summary>
    internal Task<bool> PassBookmark2DGateAsync(string target) =>
        PassBookmark2DGateAsync(
            target,
            target != BmkT("Design.Bookmark.Target.Output") && target != BmkT("Design.Bookmark.Target.Copy"));

    /// <summary>
    /// Nothing to do when there is no session and the view is not an overlay. Clearing the trace
    /// cache makes a reopened session decode the image again.
    /// </summary>
    private void EndBookmark2DSession()
    {
        if (_bmk2d == null && _bmk2dView is not { IsOverlay: true }) return;
        _bmk2d = null;
        _bmk2dNote = null;
        _bmk2dTrace = null;
        _bmk2dShownState = Bookmark2DState.None;
        StaleBookmark2DAsk();
        Bookmark2D.Clear();
        NotifyBookmark2DHistoryAvailability();
    }

    /// <summary>
    /// Runs only for a session that belongs to the current draft.
    /// </summary>
    private void SyncBookmark2DWithDraft()
    {
        var s = _bmk2d;
        if (s == null || !Bookmark2DBelongs(s)) return;
        // Unsaved stroke points, an active drag, or a key that differs from `Base` mean local work
        // exists. The draft is merged under that work instead of replacing it.
        if (s.Pts.Count > 0 || s.Drag != null || s.Key != s.Base)
        {
            // Unsaved 2D work is not in the draft yet; fold the draft in under
            // it — its resolved geometry still changes while 2D is open.
            MergeBookmark2DItems(s);
            return;
        }
        var items = BookmarkParameterResolver.Items(BookmarkValues());
        // Nothing changes when the draft has no items or its crop key already equals `Base`.
        if (items == null || BookmarkParameterResolver.CropKey(items) == s.Base) return;
        s.Items = [.. items];
        s.SyncItems = s.Items;
        // Replacing the items makes the old undo and redo steps meaningless, so both are cleared.
        s.Hist.Clear();
        s.Fut.Clear();
        // Selection and node are dropped only when the selected target no longer exists among the
        // new items.
        if (Bookmark2DTarget(s) == null)
        {
            s.Sel = null;
            s.Node = null;
        }
        s.Base = s.Key;
        RefreshBookmark2D();
    }

    /// <summary>
    /// Re-entrancy guard: a nested refresh returns at once, so the refresh core runs once per
    /// outermost call.
    /// </summary>
    private bool _bmk2dRefreshing;

    private void RefreshBookmark2D()
    {
        if (_bmk2dRefreshing) return;
        _bmk2dRefreshing = true;
        try { RefreshBookmark2DCore(); }
        finally { _bmk2dRefreshing = false; }
        // Runs after the guard is released and only in the outermost call.
        Bookmark2DStateMaybeChanged();
        NotifyBookmark2DHistoryAvailability();
    }

    internal bool Bookmark2DHasHistoryStep(bool undo)
        => _bmk2d is { } s && Bookmark2DBelongs(s) && (undo ? s.Hist : s.Fut).Count > 0;

    /// <summary>
    /// Returns false when there is nothing to step, so the caller can handle the key itself. While
    /// a stroke is in progress only a note is shown and the history is untouched.
    /// </summary>
    internal bool RouteBookmarkHistoryTo2D(bool undo)
    {
        var session = Bookmark2DActive();
        if (session == null || (session.Pts.Count == 0 && (undo ? session.Hist : session.Fut).Count == 0))
            return false;
        if (session.Pts.Count > 0)
        {
            Bookmark2DSetNote(() => BmkT(undo
                ? "Design.Bookmark.2D.Note.UndoStroke"
                : "Design.Bookmark.2D.Note.RedoStroke"));
        }
        else if (undo) Bookmark2DUndo();
        else Bookmark2DRedo();
        return true;
    }

    /// <summary>
    /// When a session is already active it is not rebuilt; a note is shown and focus is returned to
    /// the editor.
    /// </summary>
    internal void OpenBookmark2D(string target)
    {
        if (_bmkEdit is not { } edit || _bmkPanel is not { } panel) return;
        if (Bookmark2DActive() != null) { _bmk2dNote = () => BmkT("Design.Bookmark.2D.Note.Reentered"); RefreshBookmark2D(); Bookmark2D.RequestFocus(); return; }
        OpenBookmark2DCore(edit, panel);
    }

    /// <summary>
    /// Consumes Escape whenever a session is active. Unsaved stroke or content only produces a
    /// warning note, and cancelling happens only when nothing is unsaved.
    /// </summary>
    internal bool HandleBookmarkEscape()
    {
        if (Bookmark2DActive() is not { } session)
            return false;
        if (session.Pts.Count > 0 || session.Key != session.Base)
        {
            _bmk2dNote = () => BmkT(session.Pts.Count > 0 ? "Design.Bookmark.2D.Note.EscStroke" : "Design.Bookmark.2D.Note.EscContent");
            RefreshBookmark2D();
            return true;
        }
        CancelBookmark2D();
        return true;
    }

    /// <summary>
    /// Returns true when no import is pending. It returns false without asking when the edit or
    /// panel is missing or a dialog is already open.
    /// </summary>
    internal async Task<bool> PassBookmarkImportGateAsync(string target)
    {
        if (!IsBookmarkImportPending)
            return true;
        if (_bmkEdit is not { } edit || _bmkPanel is not { } panel)
            return false;
        if (DeskPlateDialog.IsOpen)
        {
            panel.SetLocalizedStatus(() => BmkT("Design.Bookmark.Import.BlockedByDialog"));
            return false;
        }
        var serial = _bmkImportSerial;
        // The kind comes from the import, then from the adopt request, and is otherwise empty; the
        // role defaults to "art".
        var kind = _bmkImport?.Item2 ?? _bmkAdopt?.Item2 ?? "";
        var role = _bmkImport?.Item3 ?? "art";
        var choice = await DeskPlateDialog.AskAsync(
            BmkT("Design.Bookmark.Import.GateTitle"),
            BmkF("Design.Bookmark.Import.GateBody", kind, target),
            "continue", BmkT("Design.Bookmark.Import.GateContinue"),
            [
                ("wait", BmkF("Design.Bookmark.Import.GateWait", target), "soft"),
                ("cancel-import", BmkF("Design.Bookmark.Import.GateCancel", target), "danger"),
            ]);
        // The edit, serial and pending flag are checked again after the await, because the import
        // may have finished or changed while the dialog was open.
        if (!ReferenceEquals(edit, _bmkEdit) || serial != _bmkImportSerial || !IsBookmarkImportPending)
            return false;
        if (choice == "wait")
        {
            // "wait" records the target for later and still blocks now; any choice other than
            // "cancel-import" also blocks.
            _bmkImportWait = (serial, target, role);
            _bmkWaitNote = null;
            RefreshBookmarkImportState();
            return false;
        }
        if (choice != "cancel-import")
            return false;
        CancelBookmarkImport();
        return true;
    }

    internal void InvalidateBookmarkImport()
    {
        // The draft generation advances even when no import is pending.
        _bmkDraftGeneration++;
        if (!IsBookmarkImportPending)
            return;
        DropBookmarkImportRequest();
        RefreshBookmarkImportState();
    }
    private void ClearBookmarkImportState()
    {
        _bmkImportNote = null;
        _bmkWaitNote = null;
        _bmkImportWait = null;
        _bmk2dTrace = null;
    }

    /// <summary>
    /// Only notices for the requested group are returned. The note texts are functions, so they are
    /// re-evaluated on each call.
    /// </summary>
    private IEnumerable<DeskPlateNotice> BookmarkImportNotices(string group)
    {
        var notices = new List<DeskPlateNotice>();
        if (_bmkImport is var (_, importKind, imageGroup, stage) && imageGroup == group)
            notices.Add(new(
                PpNoticeKind.Info,
                BmkF("Design.Bookmark.Import.Busy", importKind, BmkT("Design.Bookmark.Import.Stage." + stage)),
                "Design.Bookmark.Import.Busy." + group));
        if (_bmkImportNote is var (noteKind, noteText, noteGroup) && noteGroup == group)
            notices.Add(new(noteKind, noteText(), "Design.Bookmark.Import.Note." + group));
        if (_bmkWaitNote is var (waitKind, waitText, waitGroup) && waitGroup == group)
            notices.Add(new(waitKind, waitText(), "Design.Bookmark.Import.Wait." + group));
        return notices;
    }

    private IEnumerable<DeskPlateAction> BookmarkImportActions(
        string group,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var actions = new List<DeskPlateAction>();
        if (_bmkImport is var (_, _, imageGroup, _) && imageGroup == group)
            actions.Add(new(BmkT("Design.Bookmark.Import.Cancel"), new RelayCommand(CancelBookmarkImport), "Design.Bookmark.Import.Cancel." + group, "ghost", ""));
        // The trace group gets only the cancel action.
        if (group == "trace")
            return actions;
        if (BookmarkParameterResolver.SvgReference(values) is { } reference)
        {
            var cached = _bmkSvgSources.ContainsKey(reference.Resource);
            // The keep toggle is enabled only when the SVG source is cached, the draft has no
            // errors, and no import is pending. Otherwise the button is shown without a command,
            // with a hint.
            var usable = cached &&
                         _bmkEdit?.DraftErrors is { Count: 0 } &&
                         !IsBookmarkImportPending;
            actions.Add(new(
                BmkT(reference.Keep ? "Design.Bookmark.Import.KeepOff" : "Design.Bookmark.Import.KeepOn"),
                usable ? new RelayCommand(ToggleBookmarkSvgKeep) : null,
                "Design.Bookmark.Import.Keep.Art",
                "ghost",
                BmkT(cached ? "Design.Bookmark.Panel.DraftFirst" : "Design.Bookmark.Import.KeepMissing")));
        }
        return actions;
    }

    /// <summary>
    /// Both imports are started and not awaited.
    /// </summary>
    internal void ImportBookmarkSvg(string role) => _ = ImportBookmarkSvgAsync();
    internal void ImportBookmarkTrace() => _ = ImportBookmarkTraceAsync();
    private BookmarkBatchViewModel? _bmkBatchWindow;
    private Guid? _bmkBatchStyleSource;
    private IReadOnlyDictionary<string, string>? _bmkBatchSvgSources;
    private IReadOnlyDictionary<string, byte[]>? _bmkBatchTraceImages;
    private string? _bmkBatchNotice;
    private bool _bmkBatchCommitting;

    private long BookmarkBatchGeneration => _session.ProjectLoadGeneration;

    /// <summary>
    /// A pending batch from the same project load is reused. Otherwise the old batch is cleared and
    /// the style source, SVG sources and trace images are snapshotted for the new one. The window
    /// is shown in both cases.
    /// </summary>
    internal Task OpenBookmarkBatchAsync(string text)
    {
        var batch = _bmkBatch;
        if (batch == null || !batch.Pending || batch.ProjectGeneration != BookmarkBatchGeneration)
        {
            ClearBookmarkBatch();
            var (source, styleId, styleSourceId, svgSources, traceImages) = BookmarkBatchSource();
            _bmkBatchStyleSource = styleSourceId;
            _bmkBatchSvgSources = svgSources;
            _bmkBatchTraceImages = traceImages;
            SetBookmarkBatch(BookmarkBatch.Create(
                NewBookmarkBatchId(), BookmarkBatchGeneration, source, styleId, text), null);
        }
        BookmarkBatchWindow.Show();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public BookmarkBatchViewModel BookmarkBatchWindow =>
        _bmkBatchWindow ??= new BookmarkBatchViewModel(this);

    internal BookmarkBatch? BookmarkBatchState => _bmkBatch;
    internal bool IsBookmarkBatchCommitting => _bmkBatchCommitting;
    internal string? BookmarkBatchNotice => _bmkBatchNotice;
    internal string? BookmarkBatchLastSave { get; private set; }
    internal Func<string, Task>? BookmarkBatchHoldForTests { get; set; }
    internal Func<string, Task>? BookmarkBatchCommitHoldForTests { get; set; }
    internal Func<Task>? BookmarkBatchRebuildHoldForTests { get; set; }

    /// <summary>
    /// A new batch id, distinct from every batch id used by the part sets of
    /// both the document and the preview document.
    /// </summary>
    private string NewBookmarkBatchId() =>
        BookmarkBatch.NewBatchId(
            BookmarkBatch.UsedBatchIds(
                new[] { _session.Document, _session.PreviewDocument }
                    .SelectMany(Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets)
                    .Select(located => located.Instance.Parameters)));
}
