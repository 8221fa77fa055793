/*
 * Runs the 2D cookie-cutter editing session and the background search for fixes.
 * OpenCookieCutter2D builds a session in `_cc2d` from the current template values and stamps it
 * with the edit instance id, `_ccsGeneration` and the project id. Reads go through Cookie2DBelongs
 * or Cookie2DActive, which treat a session as dead once any stamp stops matching; Cookie2DActive
 * also drops it. The lazily built CookieCutter2D view model exposes commands whose CanExecute
 * checks read the session's stroke, history, selection and mode. The drop and close paths clear
 * the session, note and trace, and expire a confirmation dialog left over from an older session.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Compared with `_cc2dAsk.Ck` so that only the latest confirmation dialog can be expired as
    /// stale.
    /// </summary>
    private long _ccsConfirmSerial;
    /// <summary>
    /// Copied into each session as Sk; once it differs from a session's Sk, that session no longer
    /// belongs.
    /// </summary>
    private long _ccsGeneration;

    /// <summary>
    /// Cached evaluation that Cookie2DModel prefers over computing a fresh model.
    /// </summary>
    private CookieCutterEvaluation? _ccsLastModel;
    private CancellationTokenSource? _ccsFixCancel;
    /// <summary>
    /// Key of the fix search in flight; a finished search publishes only if its key still equals
    /// this value.
    /// </summary>
    private string? _ccsFixKey;
    private TorviNia.Core.Models.CadVector3 _ccsOrigin;
    private (long Serial, string Target, string Role)? _ccsImportWait;
    private (Brinelor.Desktop.App.Controls.PpNoticeKind Kind, Func<string> Text, string Role)? _ccsWaitNote;
    private long _ccsDraftGeneration;
    /// <summary>
    /// Incremented for each new 2D session, so every session gets its own Ck.
    /// </summary>
    private long _cc2dSerial;
    private CookieCutter2DViewModel? _cc2dView;

    /// <summary>
    /// Reset to None whenever the session ends.
    /// </summary>
    private Cookie2DState _cc2dShownState = Cookie2DState.None;

    /// <summary>
    /// Searches off the UI thread for up to four distinct fixes, taken from errors first and then
    /// warn-level notes, and publishes them only if the same panel and key are still current.
    /// </summary>
    private async Task FindCookieCutterFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        CookieCutterEvaluation model,
        string key,
        CookieCutterDevice device,
        CancellationToken token)
    {
        try
        {
            var texts = await CookieCutterTextAsync(values, token);
            var inputs = CookieCutterInputsFor(values, texts);
            var found = await Task.Run(() =>
            {
                var fixes = new List<CookieCutterFix>();
                // Errors come before warnings, so fixes for errors win the limited slots.
                foreach (var issue in model.Errors.Concat(model.Notes.Where(n => n.Level == "warn")))
                {
                    // The limit is checked once per issue, so a single issue can push the list
                    // past four. For example, 3 fixes plus 3 new ones gives 6, and Take(4) below
                    // trims this to the first four.
                    if (fixes.Count >= 4)
                    {
                        break;
                    }

                    foreach (var fix in CookieCutterFixes.For(inputs, issue, device, token))
                    {
                        // Duplicates are judged by CookieCutterFixAction, and the first fix with a
                        // given action is kept.
                        if (!fixes.Any(x => CookieCutterFixAction(x) == CookieCutterFixAction(fix)))
                        {
                            fixes.Add(fix);
                        }
                    }
                }

                var all = new List<CookieCutterFix>();
                all.AddRange(fixes.Take(4));
                return all;
            }, token);
            // A replaced panel or a changed key means a newer search owns the result, so this one
            // is discarded silently.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _ccsPanel) || _ccsFixKey != key)
            {
                return;
            }
            // Stored together with its key so readers can tell which parameter state the fixes
            // belong to.
            _ccsFixes = (key, found);
            _ccsFixCancel = null;
            RefreshCookieCutterPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Waits until the evaluation and fix tasks settle without being replaced by newer ones. It
    /// gives up after eight rounds and returns either way.
    /// </summary>
    internal async Task WaitCookieCutterBackgroundAsync()
    {
        for (var i = 0; i < 8; i++)
        {
            var eval = _ccsEvaluation;
            var fixes = _ccsFixTask;
            // The empty continuation absorbs faults and cancellation, so waiting here never throws
            // the tasks' exceptions.
            await Task.WhenAll(eval, fixes).ContinueWith(_ => { }, TaskScheduler.Default);
            // Yields so that continuations of the finished tasks, which may start replacement
            // tasks, run before the fields are compared.
            await Task.Yield();
            // If either field now holds a different task, the new work is awaited in the next
            // round.
            if (ReferenceEquals(eval, _ccsEvaluation) && ReferenceEquals(fixes, _ccsFixTask))
            {
                return;
            }
        }

    }

    public CookieCutter2DViewModel CookieCutter2D =>
        this._cc2dView ??= CreateCookieCutter2DView();

    /// <summary>
    /// Builds the command set. Stroke means points of an unfinished stroke exist, and Selected
    /// means Cookie2DTarget resolves a target.
    /// </summary>
    private CookieCutter2DViewModel CreateCookieCutter2DView()
    {
        bool Stroke() => _cc2d is { Pts: { Count: > 0 } };
        bool Selected() => _cc2d is { } s && Cookie2DTarget(s) is not null;
        // Undo and redo require an empty stroke. The scale factors 1.1 and 1/1.1 cancel each other
        // out, and the rotations are ±15. Merge needs the selection in an overlap pair. Convert
        // needs a reference outline and no rings.
        return new CookieCutter2DViewModel
        {
            SetToolCommand = new RelayCommand<string?>(
                tool => this.SetCookieCutter2DTool(tool ?? "select"),
                _ => CookieCutter2DCanUseKeys()),
            FinishStrokeCommand = new RelayCommand(this.CookieCutter2DFinishStroke, Stroke),
            UndoStrokeCommand = new RelayCommand(this.CookieCutter2DUndoStroke, Stroke),
            UndoCommand = new RelayCommand(
                this.CookieCutter2DUndo,
                () => _cc2d is { Hist.Count: > 0, Pts.Count: 0 }),
            RedoCommand = new RelayCommand(
                this.CookieCutter2DRedo,
                () => _cc2d is { Fut.Count: > 0, Pts.Count: 0 }),
            DeleteCommand = new RelayCommand(this.CookieCutter2DDelete, Selected),
            CopyCommand = new RelayCommand(this.CookieCutter2DCopy, Selected),
            ScaleUpCommand = new RelayCommand(() => this.CookieCutter2DScale(1.1), Selected),
            ScaleDownCommand = new RelayCommand(() => this.CookieCutter2DScale(1d / 1.1), Selected),
            RotLCommand = new RelayCommand(() => this.CookieCutter2DRotate(15), Selected),
            RotRCommand = new RelayCommand(() => this.CookieCutter2DRotate(-15), Selected),
            DeleteNodeCommand = new RelayCommand(
                this.CookieCutter2DDeleteNode,
                () => _cc2d is { } d && Cookie2DCanDeleteNode(d)),
            ToggleCommand = new RelayCommand(
                this.CookieCutter2DToggle,
                () => _cc2d is { Mode: "inner" } d && Cookie2DCanToggle(d)),
            KeepOnlyCommand = new RelayCommand(
                this.CookieCutter2DKeepOnly,
                () => _cc2d is { Mode: "outer" } d && Cookie2DTarget(d) is { IsRing: true } && d.Rings.Count > 1),
            MergeCommand = new RelayCommand(
                this.CookieCutter2DMerge,
                () => _cc2d is { Mode: "outer", Sel: { } s } d
                    && d.Overlaps.Any(o => o.First == s || o.Second == s)),
            ConvertCommand = new RelayCommand(
                this.CookieCutter2DConvert,
                () => _cc2d is { Mode: "outer", Ref: not null, Rings.Count: 0 }),
            ApplyCommand = new RelayCommand(() => this.ApplyCookieCutter2D(), () => this.CookieCutter2DCanUseKeys()),
            CancelCommand = new RelayCommand(this.CancelCookieCutter2D, () => this.CookieCutter2DCanUseKeys()),
        };
    }

    /// <summary>
    /// A session belongs only while an edit and a panel exist and the edit instance, generation and
    /// project id all equal the values stamped at open.
    /// </summary>
    private bool Cookie2DBelongs(Cookie2DSession session)
    {
        var edit = _ccsEdit;
        return edit is not null
            && _ccsPanel is not null
            && edit.InstanceId == session.Sid
            && _ccsGeneration == session.Sk
            && _session.Document.ProjectId == session.Gen;
    }

    internal bool HasCookieCutter2DSession => this._cc2d is not null;

    internal long? CookieCutter2DSessionId => this._cc2d?.Ck;

    internal IReadOnlyList<CookieCutterItem>? CookieCutter2DItems => this._cc2d?.Items;

    internal (
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings,
        IReadOnlyList<string> Ids
    )? CookieCutter2DRings => this._cc2d is { } s ? (s.Rings, s.Ids) : null;

    internal string? CookieCutter2DMode => this._cc2d?.Mode;

    internal (
        string? Sel,
        CookieCutterNodeRef? Node,
        int Hist,
        int Fut
    ) CookieCutter2DSelection => this._cc2d is { } s
        ? (s.Sel, s.Node, s.Hist.Count, s.Fut.Count)
        : (null, null, 0, 0);

    /// <summary>
    /// None when there is no session or it no longer belongs. Stroke wins while points are pending.
    /// Otherwise the state is Clean when Key still equals the Base taken at open, and Unadopted
    /// when it differs.
    /// </summary>
    internal Cookie2DState CookieCutter2DState =>
        this._cc2d is { } session && this.Cookie2DBelongs(session)
            ? session.Pts.Count > 0
                ? Cookie2DState.Stroke
                : session.Key == session.Base
                    ? Cookie2DState.Clean
                    : Cookie2DState.Unadopted
            : Cookie2DState.None;

    /// <summary>
    /// Takes captured identity values and checks both that the current session carries them and
    /// that the editor still matches them.
    /// </summary>
    private bool Cookie2DLive(long ck, Guid sid, long sk, Guid gen) =>
        _cc2d is { } s
        && s.Ck == ck && s.Sid == sid && s.Sk == sk && s.Gen == gen
        && _ccsEdit is { } e && e.InstanceId == sid
        && _ccsGeneration == sk
        && _session.Document.ProjectId == gen;

    /// <summary>
    /// Has a side effect: a session that no longer belongs is dropped here, not just ignored.
    /// </summary>
    private Cookie2DSession? Cookie2DActive()
    {
        if (_cc2d is not { } session)
        {
            return null;
        }

        if (this.Cookie2DBelongs(session))
        {
            return session;
        }

        this.DropCookieCutter2D();
        return null;
    }

    /// <summary>
    /// Any target other than "outer" opens inner mode. Re-entering the same mode only shows a note
    /// and refocuses. Switching modes with content goes through a confirmation gate, and otherwise
    /// the old session is dropped and a new one opened.
    /// </summary>
    private void OpenCookieCutter2D(string target)
    {
        if (_ccsEdit is not { } edit || _ccsPanel is null)
        {
            return;
        }
        var mode = target == "outer" ? "outer" : "inner";
        var active = this.Cookie2DActive();
        if (active is not null)
        {
            if (active.Mode == mode)
            {
                this._cc2dNote = () => CadTexts.Format("Design.CookieCutter.2D.Note.Reentered", CadTexts["Design.CookieCutter.2D.Target." + mode]);
                this.RefreshCookieCutter2D();
                this.CookieCutter2D.RequestFocus();
                return;
            }

            if (this.CookieCutter2DHasContent)
            {
                // Fire-and-forget; the async method rechecks its own state after the gate.
                _ = this.SwitchCookieCutter2DAsync(edit, mode);
                return;
            }

            this.DropCookieCutter2D();
        }

        this.OpenCookieCutter2DCore(edit, mode);
    }

    private async Task SwitchCookieCutter2DAsync(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit,
        string mode)
    {
        var go = await this.PassCookieCutter2DGateAsync(CadTexts["Design.CookieCutter.Target.Switch2D"], true);
        // The edit may have been replaced while the dialog was open, so the captured edit is
        // compared again.
        if (!ReferenceEquals(edit, _ccsEdit) || !go)
        {
            return;
        }

        // The session may have changed during the await, so it is looked up again rather than
        // reused.
        var active = this.Cookie2DActive();
        if (active is not null)
        {
            if (active.Mode == mode)
            {
                this.RefreshCookieCutter2D();
                return;
            }

            this.DropCookieCutter2D();
        }

        this.OpenCookieCutter2DCore(edit, mode);
    }

    private void OpenCookieCutter2DCore(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit,
        string mode)
    {

        // Refuses to open while an import is pending, when inner mode lacks S02, or when the
        // stored items or drawing cannot be read.
        if (_ccsPanel is not { } vm)
        {
            return;
        }

        if (IsCookieCutterImportPending)
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.2D.Note.ImportBusy"]);
            return;
        }
        var values = CookieCutterValues();
        if (mode == "inner"
            && !CookieCutterParameterResolver.IsS02(values))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.2D.Note.NeedsS02"]);
            return;
        }

        var items = CookieCutterParameterResolver.Items(values);
        var drawing = CookieCutterParameterResolver.Drawing(values);
        // A null drawing counts as unreadable only when the "o.draw" text is non-blank; a blank
        // value means an empty drawing.
        if (items is null || (drawing is null && CookieCutterParameterResolver.T(values, "o.draw").Trim().Length > 0))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.2D.Note.Unreadable"]);
            return;
        }

        var session = new Cookie2DSession
        {
            Ck = ++_cc2dSerial,
            Sid = edit.InstanceId,
            Sk = _ccsGeneration,
            Gen = _session.Document.ProjectId,
            Mode = mode,
            Items = items.ToArray(),
            Rings = (drawing?.Rings ?? Array.Empty<IReadOnlyList<CookieCutterPoint>>()).ToArray(),
            Ids = CookieCutterParameterResolver.DrawIds(drawing).ToArray(),
            From = drawing?.From,
        };
        // The reference is loaded before Base is taken, so the state reads Clean until Key moves
        // away from this point.
        this.Cookie2DLoadReference(session, values);
        session.Base = session.Key;
        // Count0 records the starting number of rings in outer mode, or of items in inner mode.
        session.Count0 = mode == "outer" ? session.Rings.Count : session.Items.Count;
        // Outer mode with rings starts in Select and outer mode without rings starts in Ring;
        // inner mode always starts in Focus.
        session.Tool = mode == "outer"
            ? session.Rings.Count > 0 ? CookieCutterCanvasTool.Select : CookieCutterCanvasTool.Ring
            : CookieCutterCanvasTool.Focus;
        session.View = this.Cookie2DFrame(session, values);
        this._cc2d = session;
        this._cc2dNote = null;
        this.RefreshCookieCutter2D();
        this.CookieCutter2D.RequestFocus();
    }

    /// <summary>
    /// Loads an unrotated reference outline for outer mode only, and only when the outer source is
    /// not "draw". On errors, no rings, or one of the listed exceptions, the reference stays
    /// cleared.
    /// </summary>
    private void Cookie2DLoadReference(
        Cookie2DSession session,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        session.Ref = null;
        session.RefFrom = null;
        session.RefName = "";
        if (session.Mode != "outer" || CookieCutterParameterResolver.OuterSource(values) == "draw")
        {
            return;
        }

        try
        {
            var specification = CookieCutterParameterResolver.Resolve(values);
            var evaluated = CookieCutterModel.OuterOf(
                specification with { Outer = specification.Outer with { Rotation = 0 } },
                TorviNia.Geometry.Templates.CookieCutter.CookieCutterAssetStore.Embedded);
            if (evaluated.HasErrors || evaluated.RawRings.Count == 0)
            {
                return;
            }

            session.Ref = evaluated.RawRings;
            // Recorded as source, a colon, then the evaluated key, or the library key when the
            // evaluated key is null.
            session.RefFrom = CookieCutterParameterResolver.OuterSource(values) + ":" + (evaluated.Key ?? CookieCutterParameterResolver.LibraryKey(values));
            session.RefName = CookieCutterOuterName(values);
        }
        catch (Exception reason) when (reason is InvalidOperationException or ArgumentException or InvalidDataException)
        {
        }
    }

    /// <summary>
    /// Collects every point the view should show and returns their bounding rectangle. Inner mode
    /// uses the model's Omega rings plus each item's paths mapped through the values' transform;
    /// outer mode uses the rings plus any reference.
    /// </summary>
    private CookieCutterWorldRect? Cookie2DFrame(
        Cookie2DSession session,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var points = new List<CookieCutterPoint>();
        if (session.Mode == "inner")
        {
            var transform = Cookie2DTransform(values);
            var model = this.Cookie2DModel(values)?.Model;
            if (model?.Omega is { Count: > 0 })
            {
                points.AddRange(CookieCutterPlanar.ToRings(model.Omega).SelectMany(r => r));
            }

            foreach (var item in session.Items)
            {
                points.AddRange(Cookie2DItemPaths(item).SelectMany(p => p).Select(transform.Apply));
            }
        }
        else
        {
            points.AddRange(session.Rings.SelectMany(r => r));
            if (session.Ref is { } rf)
            {
                points.AddRange(rf.SelectMany(r => r));
            }
        }

        return CookieCutterWorldRect.FromPoints(points);
    }

    /// <summary>
    /// Uses the cached last evaluation when there is one and computes the current model only
    /// otherwise.
    /// </summary>
    private CookieCutterEvaluation? Cookie2DModel(
        IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        _ccsLastModel ?? CookieCutterCurrentModel(values);

    /// <summary>
    /// Returns early when there is no session and no overlay to clear. Unlike the drop and close
    /// paths, it also resets the shown state, clears the view and notifies history availability
    /// instead of refreshing.
    /// </summary>
    private void EndCookieCutter2DSession()
    {
        if (this._cc2d is null && !this.CookieCutter2D.IsOverlay)
        {
            return;
        }

        this._cc2d = null;
        this._cc2dNote = null;
        this._cc2dTrace = null;
        this._cc2dShownState = Cookie2DState.None;
        this.StaleCookieCutter2DAsk();
        this.CookieCutter2D.Clear();
        this.NotifyCookieCutter2DHistoryAvailability();
    }

    private void DropCookieCutter2D()
    {
        this._cc2d = null;
        this._cc2dNote = null;
        this._cc2dTrace = null;
        this.StaleCookieCutter2DAsk();
        this.RefreshCookieCutter2D();
    }

    private void CloseCookieCutter2DSession()
    {
        this._cc2d = null;
        this._cc2dNote = null;
        this._cc2dTrace = null;
        this.StaleCookieCutter2DAsk();
        this.RefreshCookieCutter2D();
    }

    /// <summary>
    /// Expires the open dialog only when it is the latest confirmation and belongs to a session
    /// other than the current one.
    /// </summary>
    private void StaleCookieCutter2DAsk()
    {
        if (this._cc2dAsk is { } a && a.Ck == this._ccsConfirmSerial
            && DeskPlateDialog.IsOpen && this._cc2d?.Ck != a.Ck)
        {
            DeskPlateDialog.Expire(
                CadTexts["Design.CookieCutter.2D.Gate.StaleBody"],
                CadTexts["Design.CookieCutter.2D.Gate.Close"]);
        }
    }

    /// <summary>
    /// Returns true whenever a session is active, so the key press counts as handled. With a
    /// pending stroke or unadopted changes, Escape only shows a note; a clean session is cancelled.
    /// </summary>
    private bool HandleCookieCutterEscape()
    {
        var session = this.Cookie2DActive();
        if (session is null)
        {
            return false;
        }

        if (session.Pts.Count > 0 || session.Key != session.Base)
        {
            // The lambda reads the session's point count again each time the note is rendered.
            this._cc2dNote = () => CadTexts[session.Pts.Count > 0
                ? "Design.CookieCutter.2D.Note.EscStroke"
                : "Design.CookieCutter.2D.Note.EscContent"];
            this.RefreshCookieCutter2D();
        }
        else
        {
            this.CancelCookieCutter2D();
        }

        return true;
    }

    internal bool CookieCutter2DEscape() => this.HandleCookieCutterEscape();
}
