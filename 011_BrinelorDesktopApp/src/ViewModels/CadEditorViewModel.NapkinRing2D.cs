using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        private long _nkrGeneration;

        /// <summary>Automation prefix of the napkin ring's 2D drawing canvas.</summary>
        private const string NapkinRing2DAutomationPrefix = "Design.NapkinRing.Canvas";
        private long _nkr2dSerial;

        /// <summary>A committed 2D geometry change (undo snapshot / future snapshot).</summary>
        private sealed record NapkinRing2DSnapshot(IReadOnlyList<CookieCutterItem> Items, string Sel, string Label);

        /// <summary>Snapshots taken at the start of a drag gesture.</summary>
        private sealed record GeoDrag(List<List<CookieCutterPoint>> Rings0, List<List<List<CookieCutterPoint>>> Undo, List<List<List<CookieCutterPoint>>> Fut, string Sel0, CookieCutterNodeRef? Node0, string Item0);

        internal NapkinRingEvaluation? NapkinRingLastEvaluation => _nkrLastEvaluation;

        internal void ApplyNapkinRingTestSet(IReadOnlyDictionary<string, TemplateParameterValue> values) => ApplyNapkinRingSet(values);

        /// <summary>
        /// Waits until both background tasks stop being replaced: each pass snapshots the
        /// evaluation and fix tasks, awaits both, and returns only when neither field changed
        /// meanwhile. After 8 passes it returns even if work is still being queued.
        /// </summary>
        internal async Task WaitNapkinRingBackgroundAsync()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                Task evaluation = _nkrEvaluation;
                Task fixes = _nkrFixTask;
                // The empty continuation swallows faults and cancellation, so a failed evaluation
                // or fix never throws out of this wait.
                await Task.WhenAll(evaluation, fixes).ContinueWith(_ => { }, TaskScheduler.Default);
                await Task.Yield();
                // Compares by reference, because a task started during the await replaces the
                // field and must be awaited too.
                if (ReferenceEquals(evaluation, _nkrEvaluation) && ReferenceEquals(fixes, _nkrFixTask)) return;
            }
        }

        /// <summary>The drawing overlay's viewmodel — lazily built on first access.</summary>
        public CookieCutter2DViewModel NapkinRing2D => _nkr2dView ??= CreateNapkinRing2DView();

        /// <summary>Whether a drawing overlay session is open.</summary>
        internal bool HasNapkinRing2DSession => _nkr2d != null;

        /// <summary>The open session's token, for test identity witnesses.</summary>
        internal long? NapkinRing2DSessionId => _nkr2d?.Ck;

        /// <summary>Probe: the open session's drawn items.</summary>
        internal IReadOnlyList<CookieCutterItem>? NapkinRing2DItems => _nkr2d?.Items;

        /// <summary>Probe: the open session's active tool.</summary>
        internal CookieCutterCanvasTool? NapkinRing2DTool => _nkr2d?.Tool;

        /// <summary>Probe: the open session's selection and revision counters.</summary>
        internal (string? Key, CookieCutterNodeRef? Node, int Undo, int Redo) NapkinRing2DSelection
            => _nkr2d is { } s ? (s.Sel, s.Node, s.Hist.Count, s.Fut.Count) : (null, null, 0, 0);

        /// <summary>Probe: the open session's drawing state.</summary>
        internal NapkinRing2DState NapkinRing2DCurrentState
        {
            get
            {
                NapkinRing2DSession? session = _nkr2d;
                // A session that no longer belongs to the current edit reports None here but is
                // not dropped; only NapkinRing2DActive drops it.
                if (session == null || !NapkinRing2DBelongs(session)) return NapkinRing2DState.None;
                if (session.Pts.Count > 0) return NapkinRing2DState.Stroke;
                // Base and Key are form keys; equal keys mean the draft matches the document as
                // received, so there is nothing to adopt.
                return session.Key == session.Base ? NapkinRing2DState.Clean : NapkinRing2DState.Unadopted;
            }
        }

        /// <summary>Builds the drawing canvas viewmodel and its commands.</summary>
        private CookieCutter2DViewModel CreateNapkinRing2DView()
        {
            // Undo and redo stay disabled while a stroke is in progress, so history never changes
            // under an unfinished stroke.
            bool Stroke() => _nkr2d?.Pts is { Count: > 0 };
            bool Selected() => _nkr2d is { } session && NapkinRing2DTarget(session) != null;
            bool pac() => NapkinRing2DIsOpen;
            CookieCutter2DViewModel view = new()
            {
                AutomationPrefix = NapkinRing2DAutomationPrefix,
                SetToolCommand = new RelayCommand<string>(tool => SetNapkinRing2DTool(tool ?? "select"), _ => pac()),
                FinishStrokeCommand = new RelayCommand(NapkinRing2DFinishStroke, Stroke),
                UndoStrokeCommand = new RelayCommand(NapkinRing2DUndoStroke, Stroke),
                UndoCommand = new RelayCommand(NapkinRing2DUndo, () => _nkr2d is { Hist.Count: > 0 } && _nkr2d.Pts.Count == 0),
                RedoCommand = new RelayCommand(NapkinRing2DRedo, () => _nkr2d is { Fut.Count: > 0 } && _nkr2d.Pts.Count == 0),
                DeleteCommand = new RelayCommand(NapkinRing2DDelete, Selected),
                CopyCommand = new RelayCommand(NapkinRing2DCopy, Selected),
                ScaleUpCommand = new RelayCommand(() => NapkinRing2DScale(1.1), Selected),
                ScaleDownCommand = new RelayCommand(() => NapkinRing2DScale(1 / 1.1), Selected),
                RotLCommand = new RelayCommand(() => NapkinRing2DRotate(15), Selected),
                RotRCommand = new RelayCommand(() => NapkinRing2DRotate(-15), Selected),
                DeleteNodeCommand = new RelayCommand(NapkinRing2DDeleteNode, () => _nkr2d is { } session && NapkinRing2DCanDeleteNode(session)),
                ToggleCommand = new RelayCommand(NapkinRing2DToggle, () => _nkr2d is { } session && NapkinRing2DCanToggle(session)),
                ApplyCommand = new RelayCommand(() => ApplyNapkinRing2D(), pac),
                CancelCommand = new RelayCommand(CancelNapkinRing2D, pac),
            };
            view.PropertyChanged += (_, e) =>
            {
                // Only IsOverlay is forwarded; ActiveContent2D depends on it, so the overlay's
                // visibility reaches the bound view.
                if (e.PropertyName == nameof(CookieCutter2DViewModel.IsOverlay)) OnPropertyChanged(nameof(ActiveContent2D));
            };
            return view;
        }

        // ── The drawing gate ──

        /// <summary>That the open session still belongs to the current edit:
        /// same instance, same generation and same project owner.</summary>
        private bool NapkinRing2DBelongs(NapkinRing2DSession session)
        {
            TemplateEditSession<CadPartSetTemplateInstance>? d = _nkrEdit;
            // All three must match: the edit instance, the generation counter and the project
            // owner. Any one changing means the session was opened against a different document
            // state.
            return d != null && _nkrPanel != null && d.InstanceId == session.Sid && _nkrGeneration == session.Sk && CadProjectOwner == session.Owner;
        }

        /// <summary>That the open session and the current edit both still match
        /// the values read earlier.</summary>
        private bool NapkinRing2DLive(long ck, Guid sid, long sk, (Guid P, long K) owner)
            => _nkr2d is { } s && s.Ck == ck && s.Sid == sid && s.Sk == sk && s.Owner == owner &&
               _nkrEdit is { } d && d.InstanceId == sid && _nkrGeneration == sk && CadProjectOwner == owner;

        /// <summary>The OPEN session, or NULL after dropping it whenever it no
        /// longer belongs to the current edit.</summary>
        private NapkinRing2DSession? NapkinRing2DActive()
        {
            NapkinRing2DSession? session = _nkr2d;
            if (session == null) return null;
            if (NapkinRing2DBelongs(session)) return session;
            DropNapkinRing2D();
            return null;
        }
        /// <summary>Opens the drawing overlay: reads the current values and builds
        /// the session. Each skip says why.</summary>
        private void OpenNapkinRing2DCore(TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel vm)
        {
            // Each early return leaves no session open and sets a status note on the panel
            // instead.
            if (IsNapkinRingImportPending)
            {
                vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.2D.Note.ImportBusy"));
                return;
            }

            Dictionary<string, TemplateParameterValue> values = NapkinRingValues();
            // Plain values have no art items to draw, so the overlay stays closed.
            if (NapkinRingParameterResolver.IsPlain(values))
            {
                vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.2D.Note.PlainDormant"));
                return;
            }
            IReadOnlyList<CookieCutterItem>? items = NapkinRingParameterResolver.Items(values);
            if (items == null)
            {
                vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.2D.Note.Unreadable"));
                return;
            }

            // Ck comes from a serial that only increases, so each opened session gets a new token
            // even for the same edit and generation.
            NapkinRing2DSession session = new()
            {
                Ck = ++_nkr2dSerial,
                Sid = edit.InstanceId,
                Sk = _nkrGeneration,
                Owner = CadProjectOwner,
                Items = [.. items],
                Tool = CookieCutterCanvasTool.Line,
            };
            // Key is still empty here, so Base starts equal to Key and a freshly opened session
            // counts as clean.
            session.Base = session.Key;
            session.SyncItems = session.Items;
            session.Count0 = session.Items.Count;
            // Geo is built before View because the frame is computed from the body rings and the
            // transformed items.
            session.Geo = NapkinRing2DGeoOf(session, values);
            session.View = NapkinRing2DFrame(session, session.Geo);
            _nkr2d = session;
            _nkr2dNote = null;

            // Content is refreshed before focus is requested, so focus lands on a canvas that
            // already shows the new session.
            RefreshNapkinRing2D();  // content first, then focus
            NapkinRing2D.RequestFocus();
        }

        /// <summary>The frame-all rect: every rendered body point and every
        /// transformed item point. NULL is an empty rect.</summary>
        private static CookieCutterWorldRect? NapkinRing2DFrame(NapkinRing2DSession session, NapkinRing2DGeo geo)
        {
            List<CookieCutterPoint> points = [.. geo.Body.SelectMany(r => r)];
            foreach (CookieCutterItem item in session.Items)
                points.AddRange(NapkinRing2DItemPaths(item).SelectMany(p => p).Select(geo.Transform.Apply));
            return CookieCutterWorldRect.FromPoints(points);
        }

        // ── The rendered body ──
        //
        // Plaque outline = (disk ∪ declared plaque) − bore, together with the disk,
        // the design region, the art transform and a bounds key. While a drag is in
        // progress the existing geometry is kept. Resolution failures yield an
        // empty geometry.
        private static NapkinRing2DGeo NapkinRing2DGeoOf(NapkinRing2DSession s, IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            // Keeps the geometry while a drag is in progress, so the body does not shift under the
            // pointer.
            if (s.Drag != null && s.Geo != null) return s.Geo;  // gesture in progress: keep the geometry
            try
            {
                NapkinRingSpec spec = NapkinRingParameterResolver.Resolve(values);
                NapkinRingChain chain = spec.Chain;
                // A chain that fails yields the same empty geometry as a resolution error.
                if (!chain.Ok)
                    return new([], [], [], NapkinRing2DIdentity, "");

                Paths64 disk = NapkinRingContent.Disk(chain);
                // The bore is an ellipse with radii A and B; its point count is derived from A, B
                // and T + R.
                Paths64 hole = NapkinRingPlanar.EllipseRegion(
                    chain.A, chain.B, 0, NapkinRingEllipse.PointCount(chain.A, chain.B, chain.T + chain.R));
                (bool declared, NapkinRingPlaqueShape? shape, Paths64 design, NapkinRingChain _) =
                    NapkinRingContent.FaceDomains(spec);
                // Only a declared plaque with a shape is merged; otherwise the body is the disk
                // alone.
                Paths64 body = declared && shape != null
                    ? CookieCutterPlanar.Union(disk, shape.Plaque)
                    : disk;
                // The bore is cut after the union, so the plaque can never cover the hole.
                Paths64 plate = CookieCutterPlanar.Difference(body, hole);

                CookieCutterInnerTransform transform = NapkinRingContent.TransformOf(
                    spec.Art with
                    {
                        Dx = NapkinRingParameterResolver.N(values, "i.dx"),
                        Dy = NapkinRingParameterResolver.N(values, "i.dy"),
                        Scale = NapkinRingParameterResolver.N(values, "i.sc"),
                        Rotation = NapkinRingParameterResolver.N(values, "i.rot"),
                    }, NapkinRingContent.ArtCenter(spec));
                IReadOnlyList<IReadOnlyList<CookieCutterPoint>> rings = NapkinRing2DRings(plate);
                CookieCutterWorldRect? bounds = CookieCutterWorldRect.FromPoints(rings.SelectMany(r => r));
                // Round-trip, culture-invariant formatting, so equal bounds always give equal
                // keys. For example, bounds 0, 0, 10, 5 give the key "0|0|10|5". Empty bounds give
                // an empty key.
                string bkey = bounds is { } b
                    ? FormattableString.Invariant($"{b.MinX:R}|{b.MinY:R}|{b.MaxX:R}|{b.MaxY:R}")
                    : "";
                return new(
                    rings, NapkinRing2DRings(disk), declared ? NapkinRing2DRings(design) : [], transform, bkey);
            }
            catch (Exception error) when (error is InvalidOperationException or ArgumentException or InvalidDataException)
            {
                return new([], [], [], NapkinRing2DIdentity, "");
            }
        }

        // ── Session teardown ──

        /// <summary>Drops the drawing session outright, together with its note
        /// and decision trace.</summary>
        private void DropNapkinRing2D()
        {
            _nkr2d = null;
            _nkr2dNote = null;
            // Clearing the session also clears its note and trace, so neither outlives it.
            _nkr2dTrace = null;  // the decision trace belongs to its session
            // Runs after _nkr2d is cleared, so an ask raised by this session is always seen as
            // stale.
            StaleNapkinRing2DAsk();
            RefreshNapkinRing2D();
        }

        /// <summary>Closes the drawing session.</summary>
        private void CloseNapkinRing2DSession()
        {
            DropNapkinRing2D();
        }

        /// <summary>Expires the open confirm dialog when its pending ask belongs
        /// to a drawing session that is no longer open.</summary>
        private void StaleNapkinRing2DAsk()
        {
            // Acts only when the pending ask matches the current confirm serial and the dialog is
            // open.
            if (_nkr2dAsk is not { } a || a.Serial != _nkrConfirmSerial || !DeskPlateDialog.IsOpen) return;
            // An ask raised by the still-open session, matched by its Ck token, is left alone.
            if (_nkr2d is { } s && a.Key == s.Ck) return;
            DeskPlateDialog.Expire(
                NkrT("Design.NapkinRing.2D.Gate.StaleBody"),
                NkrT("Design.NapkinRing.2D.Gate.Close"));
        }

        /// <summary>Esc handling for the drawing overlay. True means handled.</summary>
        internal bool NapkinRing2DEscape() => HandleNapkinRingEscape();

        /// <summary>Cancels the open drawing session without writing anything.</summary>
        internal void CancelNapkinRing2D()
        {
            if (_nkr2d == null) return;
            CloseNapkinRing2DSession();
            _nkrPanel?.SetLocalizedStatus(() => NkrT("Design.NapkinRing.2D.Note.Cancelled"));
            RefreshNapkinRingSavedState();
        }

        /// <summary>Applies the drawing through the regular content write path.
        /// An unfinished stroke or an unchanged item set each say why instead of writing.</summary>
        internal NapkinRing2DApplyOutcome ApplyNapkinRing2D()
        {
            NapkinRing2DSession? session = NapkinRing2DActive();
            if (session == null || _nkrPanel is not { } vm) return NapkinRing2DApplyOutcome.None;
            // An unfinished stroke refuses the apply and the session stays open, so the stroke is
            // not lost.
            if (session.Pts.Count > 0)
            {
                _nkr2dNote = () => NkrT("Design.NapkinRing.2D.Note.ApplyStroke");  // stroke stays
                RefreshNapkinRing2D();
                return NapkinRing2DApplyOutcome.Refused;
            }
            // An unchanged draft closes the session without writing anything and reports
            // Unchanged.
            if (session.Key == session.Base)
            {
                CloseNapkinRing2DSession();
                vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.2D.Note.ApplySame"));
                RefreshNapkinRingSavedState();
                return NapkinRing2DApplyOutcome.Unchanged;
            }

            // The source enum is picked by priority: draw before svg: before lib:. An empty item
            // list also gives "draw".
            string src = session.Items.Any(i => i.Namespace == "draw") ? "draw"
                : session.Items.Any(i => i.Namespace.StartsWith("svg:", StringComparison.Ordinal)) ? "svg"
                    : session.Items.Any(i => i.Namespace.StartsWith("lib:", StringComparison.Ordinal)) ? "lib" : "draw";
            Dictionary<string, TemplateParameterValue> set = new(StringComparer.Ordinal)
            {
                ["i.items"] = new TemplateTextValue(NapkinRingParameterResolver.FormatItems(session.Items)),
                ["i.src"] = new TemplateEnumValue(src),
                ["i.on"] = new TemplateBooleanValue(true),
            }; int count = session.Items.Count; int drawn = session.Items.Count(i => i.Namespace == "draw");
            Func<string> note = () => NkrF("Design.NapkinRing.2D.Note.AppliedArt", count, drawn);
            // The session closes before the write, so the write path never sees an open overlay
            // session.
            CloseNapkinRing2DSession();
            // Set before the write so the shared save path can show it. It is cleared again when
            // the write reports no change.
            _nkrNote = note;
            if (!WriteNapkinRingContent(set, "content"))
            {
                _nkrNote = null;
                vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.2D.Note.AppliedSameDraft"));
            }
            else
                vm.SetLocalizedStatus(note);
            RefreshNapkinRingSavedState();
            // Adopted is returned whether the write changed the draft or not; only the status text
            // differs.
            return NapkinRing2DApplyOutcome.Adopted;
        }
    }
}
