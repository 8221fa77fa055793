/*
 * Runs a 2D canvas session for editing bookmark items. Opening copies the saved items into a
 * Bookmark2DSession stamped with a fresh serial, the edit's instance id, the bookmark generation
 * and the project owner. Bookmark2DBelongs and Bookmark2DLive compare these stamps against current
 * state, and a session that no longer matches is dropped. Canvas commands route to session
 * handlers and are enabled from the session's state. Applying writes the items back as parameter
 * values, cancelling or dropping clears the session and expires a confirmation gate tied to it,
 * and merging folds external item changes into the items and the undo and redo snapshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Copied into each session's Sk at open; once this value differs from Sk, Bookmark2DBelongs
    /// rejects the session.
    /// </summary>
    private long _bmkGeneration;
    private const string Bookmark2DAutomationPrefix = "Design.Bookmark.Canvas";
    /// <summary>
    /// Pre-incremented at every open, so each session gets its own Ck that Bookmark2DLive and the
    /// stale-gate check compare against.
    /// </summary>
    private long _bmk2dSerial;

    /// <summary>
    /// Each command's CanExecute reads _bmk2d at query time, so enablement follows whichever
    /// session is current, or none.
    /// </summary>
    private CookieCutter2DViewModel CreateBookmark2DView()
    {
        var view = new CookieCutter2DViewModel
        {
            AutomationPrefix = Bookmark2DAutomationPrefix,
            SetToolCommand = new RelayCommand<string>(tool => SetBookmark2DTool(tool ?? "select"),
                _ => Bookmark2DIsOpen),
            FinishStrokeCommand = new RelayCommand(Bookmark2DFinishStroke, () => _bmk2d?.Pts.Count > 0),
            UndoStrokeCommand = new RelayCommand(Bookmark2DUndoStroke, () => _bmk2d?.Pts.Count > 0),
            UndoCommand = new RelayCommand(Bookmark2DUndo, () => _bmk2d is { Hist.Count: > 0, Pts: [] }),
            RedoCommand = new RelayCommand(Bookmark2DRedo, () => _bmk2d is { Fut.Count: > 0, Pts: [] }),
            DeleteCommand = new RelayCommand(Bookmark2DDelete,
                () =>
                {
                    // The field is read once into a local, so the null test and the target lookup
                    // both see the same session.
                    var selSession = _bmk2d;
                    return selSession is not null && Bookmark2DTarget(selSession) is not null;
                }),
            CopyCommand = new RelayCommand(Bookmark2DCopy,
                () =>
                {
                    var selSession = _bmk2d;
                    return selSession is not null && Bookmark2DTarget(selSession) is not null;
                }),
            ScaleUpCommand = new RelayCommand(() => Bookmark2DScale(1.1),
                () =>
                {
                    var selSession = _bmk2d;
                    return selSession is not null && Bookmark2DTarget(selSession) is not null;
                }),
            ScaleDownCommand = new RelayCommand(() => Bookmark2DScale(1d / 1.1),
                () =>
                {
                    var selSession = _bmk2d;
                    return selSession is not null && Bookmark2DTarget(selSession) is not null;
                }),
            RotLCommand = new RelayCommand(() => Bookmark2DRotate(15),
                () =>
                {
                    var selSession = _bmk2d;
                    return selSession is not null && Bookmark2DTarget(selSession) is not null;
                }),
            RotRCommand = new RelayCommand(() => Bookmark2DRotate(-15),
                () =>
                {
                    var selSession = _bmk2d;
                    return selSession is not null && Bookmark2DTarget(selSession) is not null;
                }),
            DeleteNodeCommand = new RelayCommand(Bookmark2DDeleteNode,
                () => _bmk2d is { } dnSession && Bookmark2DCanDeleteNode(dnSession)),
            ToggleCommand = new RelayCommand(Bookmark2DToggle,
                () => _bmk2d is { } tgSession && Bookmark2DCanToggle(tgSession)),
            ApplyCommand = new RelayCommand(() => { _ = ApplyBookmark2D(); }, () => Bookmark2DIsOpen),
            CancelCommand = new RelayCommand(CancelBookmark2D, () => Bookmark2DIsOpen),
        };
        // When the overlay flag flips, ActiveContent2D is re-raised so bindings to it re-evaluate.
        view.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CookieCutter2DViewModel.IsOverlay)) OnPropertyChanged(nameof(ActiveContent2D));
        };
        return view;
    }

    // The session still belongs to the open edit, its generation and the current project.
    private bool Bookmark2DBelongs(Bookmark2DSession session) =>
        _bmkEdit is { } edit && _bmkPanel is not null && edit.InstanceId == session.Sid && _bmkGeneration == session.Sk && CadProjectOwner == session.Owner;
    /// <summary>
    /// Lets a caller that captured a session's stamps check later that _bmk2d is still that exact
    /// session and that the edit, generation and owner still match; unlike Bookmark2DBelongs, it
    /// does not check _bmkPanel.
    /// </summary>
    private bool Bookmark2DLive(long ck, Guid sid, long sk, (Guid Id, long Serial) owner) =>
        _bmk2d is { } m && m.Ck == ck && m.Sid == sid && m.Sk == sk && m.Owner == owner &&
        _bmkEdit is { } e && e.InstanceId == sid && _bmkGeneration == sk && CadProjectOwner == owner;
    // The live in-flight session, else null after validating and closing a gone subject.
    private Bookmark2DSession? Bookmark2DActive()
    {
        var s = _bmk2d;
        if (s is null) return null;
        if (Bookmark2DBelongs(s)) return s;
        // A session that fails the ownership check is dropped right away, which also clears the
        // note and trace and may expire a pending gate.
        DropBookmark2D();
        return null;
    }

    // Start from the saved items, keeping a private copy for the session.
    private void OpenBookmark2DCore(TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel vm)
    {
        // No session is opened while an import is pending; only a status note is set.
        if (IsBookmarkImportPending)
        {
            vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.2D.Note.ImportBusy"));
            return;
        }
        var values = BookmarkValues();
        var items = BookmarkParameterResolver.Items(values);
        // Null items means the saved value could not be read, so no session starts.
        if (items is null)
        {
            vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.2D.Note.Unreadable"));
            return;
        }
        // The spread builds a new list, so in-session edits never touch the resolver's list. The
        // tool starts as Line.
        var session = new Bookmark2DSession
        {
            Ck = ++_bmk2dSerial,
            Sid = edit.InstanceId,
            Sk = _bmkGeneration,
            Owner = CadProjectOwner,
            Items = [.. items],
            Tool = CookieCutterCanvasTool.Line,
        };
        // Base records the key at open, and ApplyBookmark2D treats Key == Base as nothing changed.
        // SyncItems keeps the resolver's list for the next merge diff.
        session.Base = session.Key;
        session.SyncItems = session.Items;
        session.Count0 = session.Items.Count;
        // Geo must be set before View, because the frame is computed from the geometry. Drag is
        // unset at open, so the geometry is always resolved fresh.
        session.Geo = Bookmark2DGeoOf(session, values);
        session.View = Bookmark2DFrame(session, session.Geo);
        _bmk2d = session;
        _bmk2dNote = null;
        RefreshBookmark2D();
        Bookmark2D.RequestFocus();
    }

    // Union the frame (or the body when there is none) and every item's paths; null with no geometry to frame.
    private static CookieCutterWorldRect? Bookmark2DFrame(Bookmark2DSession session, Bookmark2DGeo geo)
    {
        // Frame rings are used when present, otherwise body rings. Their points go in as they are,
        // while item path points pass through geo.Transform first.
        var bounds = new List<CookieCutterPoint>((geo.Frame.Count > 0 ? geo.Frame : geo.Body).SelectMany(r => r));
        foreach (var item in session.Items)
        {
            bounds.AddRange(Bookmark2DItemPaths(item).SelectMany(p => p).Select(geo.Transform.Apply));
        }

        return CookieCutterWorldRect.FromPoints(bounds);
    }

    // While dragging, the cached geometry is reused.
    private static Bookmark2DGeo Bookmark2DGeoOf(Bookmark2DSession s, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Outside a drag, or with no cached geometry, the contract is resolved again from the
        // values.
        if (s.Drag is not null && s.Geo is { } cached) return cached;
        try
        {
            var contract = BookmarkParameterResolver.Resolve(values);
            var (found, paintedPaths, recessedPaths, _, content) = BookmarkContent.FaceDomains(contract);
            // If no face content is found, empty geometry is returned, keeping the previous
            // transform.
            if (!found || content is null) return Bookmark2DNoGeo(s);
            // The art's offset, scale and rotation are replaced by the current i.dx, i.dy, i.sc
            // and i.rot values and applied about the art center.
            var transform = BookmarkGraphics.TransformOf(contract.Art with
            {
                Dx = BookmarkParameterResolver.N(values, "i.dx"),
                Dy = BookmarkParameterResolver.N(values, "i.dy"),
                Scale = BookmarkParameterResolver.N(values, "i.sc"),
                Rotation = BookmarkParameterResolver.N(values, "i.rot"),
            }, BookmarkContent.ArtCenter(contract));
            var regionRings = Bookmark2DRings(content.Region);
            // The frame is the band clipped to the outline; with no band it is empty.
            var frame = content.Band.Count > 0
                ? Bookmark2DRings(CookieCutterPlanar.Intersect(content.Band, content.Outline))
                : Array.Empty<IReadOnlyList<CookieCutterPoint>>();
            // Painted holds the painted path rings first, then the frame rings.
            var painted = Enumerable.Concat(Bookmark2DRings(paintedPaths), frame).ToArray();
            // The key joins the bounding boxes of the region and painted rings, so geometry with
            // equal extents yields equal keys. With no points on either side it is "/".
            var key = Bookmark2DBoxKey(regionRings) + "/" + Bookmark2DBoxKey(painted);
            return new Bookmark2DGeo(regionRings, frame, Bookmark2DRings(recessedPaths), painted, transform, key);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return Bookmark2DNoGeo(s);
        }
    }

    /// <summary>
    /// The previous transform is kept when there is one, otherwise identity; the key is empty.
    /// </summary>
    private static Bookmark2DGeo Bookmark2DNoGeo(Bookmark2DSession s) =>
        new(Array.Empty<IReadOnlyList<CookieCutterPoint>>(), Array.Empty<IReadOnlyList<CookieCutterPoint>>(),
            Array.Empty<IReadOnlyList<CookieCutterPoint>>(), Array.Empty<IReadOnlyList<CookieCutterPoint>>(),
            s.Geo?.Transform ?? Bookmark2DIdentity, "");

    /// <summary>
    /// Round-trip "R" formatting under the invariant culture keeps the text independent of locale
    /// and distinct for any differing doubles.
    /// </summary>
    private static string Bookmark2DBoxKey(IReadOnlyList<IReadOnlyList<CookieCutterPoint>> rings) =>
        CookieCutterWorldRect.FromPoints(rings.SelectMany(r => r)) is { } b
            ? System.FormattableString.Invariant($"{b.MinX:R}|{b.MinY:R}|{b.MaxX:R}|{b.MaxY:R}")
            : "";

    // Nothing to close; an unfinished curve just isn't part of the result.
    private void DropBookmark2D()
    {
        _bmk2d = null;
        _bmk2dNote = null;
        _bmk2dTrace = null;
        // Runs after _bmk2d is nulled, so a gate opened for the old session sees a mismatch.
        StaleBookmark2DAsk();
        RefreshBookmark2D();
    }

    private void CloseBookmark2DSession() => DropBookmark2D();

    // The session behind an open gate is gone or replaced — mark the gate stale.
    private void StaleBookmark2DAsk()
    {
        // Expires only when a gate exists, its serial matches the current confirm serial, the
        // dialog is open and the gate's session serial differs from the current Ck. For example, a
        // gate for Ck 3 with the session dropped gives null != 3, so it expires.
        if (_bmk2dAsk is not ({ } serial, var ask) || serial != _bmkConfirmSerial || !DeskPlateDialog.IsOpen ||
            _bmk2d?.Ck == ask) return;
        DeskPlateDialog.Expire(BmkT("Design.Bookmark.2D.Gate.StaleBody"), BmkT("Design.Bookmark.2D.Gate.Close"));
    }

    // The host's Escape exit — returns whether a 2D session consumed it.
    internal bool Bookmark2DEscape() => HandleBookmarkEscape();

    // Leaving the 2D view, throwing the in-flight state away.
    internal void CancelBookmark2D()
    {
        // Without a session nothing happens and no status is set.
        if (_bmk2d is null) return;
        CloseBookmark2DSession();
        _bmkPanel?.SetLocalizedStatus(() => BmkT("Design.Bookmark.2D.Note.Cancelled"));
        RefreshBookmarkSavedState();
    }

    // Writes the in-flight items back; refused while a stroke is still open.
    internal Bookmark2DApplyOutcome ApplyBookmark2D()
    {
        // Bookmark2DActive may drop a stale session here, and the result is then None.
        if (Bookmark2DActive() is not { } s || _bmkPanel is not { } vm) return Bookmark2DApplyOutcome.None;
        // An open stroke refuses the apply; the session stays open and shows a note.
        if (s.Pts.Count > 0)
        {
            _bmk2dNote = () => BmkT("Design.Bookmark.2D.Note.ApplyStroke");
            RefreshBookmark2D();
            return Bookmark2DApplyOutcome.Refused;
        }

        // An unchanged key closes the session without writing anything.
        if (s.Key == s.Base)
        {
            CloseBookmark2DSession();
            vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.2D.Note.ApplySame"));
            RefreshBookmarkSavedState();
            return Bookmark2DApplyOutcome.Unchanged;
        }

        // Any "draw" item wins, then "svg:", then "lib:". An empty or unmatched list defaults to
        // "draw".
        var source = s.Items.Any(i => i.Namespace == "draw") ? "draw" :
            s.Items.Any(i => i.Namespace.StartsWith("svg:", StringComparison.Ordinal)) ? "svg" :
            s.Items.Any(i => i.Namespace.StartsWith("lib:", StringComparison.Ordinal)) ? "lib" : "draw";
        var values = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["i.items"] = new TemplateTextValue(BookmarkParameterResolver.FormatItems(s.Items)),
            ["i.src"] = new TemplateEnumValue(source),
            ["i.on"] = new TemplateBooleanValue(true),
        };
        var count = s.Items.Count;
        var drawn = s.Items.Count(i => i.Namespace == "draw");
        // Count and drawn are taken before the session closes; the lambda only formats the text
        // when it is called.
        Func<string> step = () => BmkF("Design.Bookmark.2D.Note.AppliedArt", count, drawn);
        // The session is closed and _bmkNote set before the write. If the write returns false, the
        // note is cleared, but the result is still Adopted.
        CloseBookmark2DSession();
        _bmkNote = step;
        if (!WriteBookmarkContent(values, "content"))
        {
            _bmkNote = null;
            vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.2D.Note.AppliedSameDraft"));
        }
        else vm.SetLocalizedStatus(step);
        RefreshBookmarkSavedState();
        return Bookmark2DApplyOutcome.Adopted;
    }

    // Swap only on a change; node/selection refs that no longer resolve drop, the rest stay untouched.
    private void MergeBookmark2DItems(Bookmark2DSession s)
    {
        // Current saved values are read fresh; if they are unreadable, the session is left as it
        // is.
        var values = BookmarkValues();
        if (BookmarkParameterResolver.Items(values) is not { } items) return;
        var old = s.SyncItems;
        // The comparison is against SyncItems, the last synced list, not the edited items, so
        // in-session edits alone never trigger a merge.
        if (old.SequenceEqual(items)) return;
        // Ids present before but missing now, compared ordinally. For example, old {a,b} and new
        // {b,c} give gone {a}.
        var gone = old.Select(i => i.Id).Except(items.Select(i => i.Id), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        s.Items = Bookmark2DSync.MergeItems(s.Items, old, items, gone);
        // Every undo and redo snapshot goes through the same merge with the same old, new and gone
        // inputs as the live items.
        for (var k = 0; k < s.Hist.Count; k++) s.Hist[k] = Bookmark2DSync.MergeSave(s.Hist[k], old, items, gone);
        for (var k = 0; k < s.Fut.Count; k++) s.Fut[k] = Bookmark2DSync.MergeSave(s.Fut[k], old, items, gone);
        // Updated only after the merge, so the next call diffs against this list.
        s.SyncItems = items;
        // Refresh the baseline key, and drop a subject that no longer resolves.
        s.Base = BookmarkParameterResolver.CropKeyOf(values);
        // If the selected subject no longer resolves, both the selection and the node are cleared.
        if (Bookmark2DTarget(s) is null)
        {
            s.Sel = null;
            s.Node = null;
        }
        RefreshBookmark2D();
    }
}
