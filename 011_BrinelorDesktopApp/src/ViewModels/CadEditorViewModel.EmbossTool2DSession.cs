/*
 * Two jobs are handled here for the emboss tool's template edit: saving changed Show parameters
 * back into the CAD document, and running a 2D canvas session over the tool's items and drawn
 * rings. PersistEmbossToolShowAsync finds the Show keys that differ from the committed instance,
 * builds a candidate document, checks again after the await that nothing moved, then commits
 * through the edit session and `_session` in a fixed order. Each 2D session records the edit
 * instance, `_emtGeneration` and the project owner when it opens; any read through
 * EmbossTool2DActive drops a session whose recorded values no longer match. The lazily built
 * canvas view routes every command back into these methods and enables each one from the current
 * session state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.EmbossTool;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Holds the instance most recently committed by PersistEmbossToolShowAsync.
        /// </summary>
        private CadPartSetTemplateInstance? _emtResult;
        /// <summary>
        /// Is true only while the commit steps run; the finally block clears it even if a step
        /// throws.
        /// </summary>
        private bool _emtCommitting;

        // Identity of the edit the 2D canvas follows, and the document the
        // session last produced itself.
        private long _emtGeneration;
        private CadDocument? _emtObservedDocument;

        /// <summary>
        /// Passed to the canvas view as its AutomationPrefix.
        /// </summary>
        private const string EmbossTool2DAutomationPrefix = "Design.EmbossTool.Canvas";
        /// <summary>
        /// Is incremented before each new 2D session is built, so the first session opened gets 1.
        /// </summary>
        private long _emt2dSerial;
        /// <summary>
        /// Is created on first read of EmbossTool2D and then reused.
        /// </summary>
        private CookieCutter2DViewModel? _emt2dView;

        // M7: persist exactly the changed M4 Show parameter keys through the shared committer.
        private async Task<bool> PersistEmbossToolShowAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
        {
            // False means the edit is stale or the panel is gone; true with no work means there is
            // nothing to persist yet.
            if (!ReferenceEquals(edit, _emtEdit) || _emtPanel is not { } vm)
                return false;
            if (!edit.CanOutput)
                return true;
            if (edit.Committed is not { } committed)
                return true;

            // Only Show keys that exist in the current values and differ from the committed
            // parameters count. A key missing from the committed set compares as its default
            // value. For example, if one of the Show keys changed, `changed` holds that single
            // entry.
            var values = EmbossToolValues();
            var changed = EmbossToolTemplateDefinition.ShowKeys
                .Where(k => values.TryGetValue(k, out var v)
                            && !Equals(committed.Parameters.GetValueOrDefault(k), v))
                .ToDictionary(k => k, k => values[k], StringComparer.Ordinal);
            if (changed.Count == 0)
                return true;
            // Revision and a hash of all values are captured before the await, so edits made while
            // the candidate is prepared can be detected afterwards.
            var revision = edit.Revision;
            var valueHash = CadTemplateInstance.Hash(values);
            var merged = EmbossToolParameterResolver.Apply(committed.Parameters, changed);
            // A copy of the committed record with the merged parameters and a fingerprint
            // recomputed from them; every other field is carried over.
            var next = committed with
            {
                Parameters = merged,
                InputFingerprint = CadPartSetTemplateInstance.ComputeInputFingerprint(
                    committed.TemplateId, merged, committed.TextOutlines, committed.Patterns, committed.QrCodes,
                    committed.Outputs.Select(o => (o.Role, o.ItemId)), committed.Origin,
                    committed.LayoutPolicyVersion)
            };
            var owner = CadProjectOwner;

            try
            {
                // Candidate preparation is awaited without cancellation; all identity checks
                // happen after it returns.
                var (document, baseDocument) = await PrepareEmbossToolCandidateAsync(next, CancellationToken.None);
                // If the project, edit, panel, document or committed instance changed during the
                // await, the result is dropped silently.
                if (owner != CadProjectOwner || !ReferenceEquals(edit, _emtEdit) || !ReferenceEquals(vm, _emtPanel) ||
                    !ReferenceEquals(document, _session.Document) || !ReferenceEquals(edit.Committed, committed))
                    return false;
                // If the inputs changed during the await, the user sees a status message instead
                // of an outdated value being committed.
                if (edit.Revision != revision || EmbossToolPendingInput(edit) != null || EmbossToolOutputPending ||
                    CadTemplateInstance.Hash(EmbossToolValues()) != valueHash)
                {
                    vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Host.InputChangedDuringFinish"));
                    return false;
                }
                _emtCommitting = true;
                try
                {
                    // The order is: open a build ticket for the new fingerprint, accept the result
                    // under that ticket, write the part set into the document, then mark it
                    // committed on the edit.
                    var (ticket, _) = edit.BeginBuild(next.InputFingerprint);
                    edit.TryAccept(ticket, next, true, new TemplateResultCapabilities(true, true));
                    _session.CommitPartSet(next, baseDocument, Guid.NewGuid(), () => true);
                    edit.ConfirmCommitted(next);
                    _emtResult = next;
                }
                finally {
                    // Runs in finally, so the observed document follows `_session.Document` even
                    // when a commit step throws.
                    _emtObservedDocument = _session.Document;
                    _emtCommitting = false;
                }
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                if (ReferenceEquals(vm, _emtPanel))
                    vm.SetFailureStatus(ex, false);
                return false;
            }
        }

        // Close, keeping the persisted M4 state (persist only when it changed).
        private void CloseEmbossToolKeepingShow(TemplateEditSession<CadPartSetTemplateInstance> edit)
        {
            // Uses the same Show-key comparison as the persist path. If nothing differs, the tool
            // closes at once.
            var values = EmbossToolValues();
            if (edit.Committed is { } committed
                && EmbossToolTemplateDefinition.ShowKeys.Any(k =>
                    values.TryGetValue(k, out var v) && !Equals(committed.Parameters.GetValueOrDefault(k), v)))
            {
                // Runs without being awaited. The tool closes only if the persist succeeds and the
                // edit is still current, so a failed or stale persist leaves it open.
                _ = PersistThenCloseEmbossToolAsync(edit);
                return;
            }
            CloseEmbossTool();
        }

        private async Task PersistThenCloseEmbossToolAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
        {
            if (await PersistEmbossToolShowAsync(edit) && ReferenceEquals(edit, _emtEdit))
                CloseEmbossTool();
        }

        /// <summary>
        /// Reads -1 when no edit is open.
        /// </summary>
        internal long EmbossToolEditRevision => _emtEdit?.Revision ?? -1;
        internal bool EmbossToolCanOutput => _emtEdit?.CanOutput ?? false;
        internal void ApplyEmbossToolTestSet(IReadOnlyDictionary<string, TemplateParameterValue> values) => ApplyEmbossToolSet(values); // tests

        // M7 tests: wait out the
        // background work so a hang becomes a failing test.
        internal async Task WaitEmbossToolBackgroundAsync()
        {
            // Runs at most 8 rounds. Each round waits for the three background tasks captured now,
            // then yields. It stops early once none of the fields has been replaced by a newer
            // task.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                Task? pending = _emtEvaluation, fixes = _emtFixTask, thinning = _emtThinTask;
                // The continuation absorbs faults and cancellation, so the await itself never
                // throws for them.
                await Task.WhenAll(new Task[] { pending!, fixes!, thinning! })
                    .ContinueWith(_ => { }, TaskScheduler.Default);
                await Task.Yield();
                if (ReferenceEquals(pending, _emtEvaluation) && ReferenceEquals(fixes, _emtFixTask) &&
                    ReferenceEquals(thinning, _emtThinTask)) return;
            }
        }

        public CookieCutter2DViewModel EmbossTool2D => _emt2dView ??= CreateEmbossTool2DView();

        /// <summary>
        /// Reads non-null only while the view is shown as an overlay.
        /// </summary>
        private CookieCutter2DViewModel? EmbossTool2DOverlay => _emt2dView is { IsOverlay: true } vm ? vm : null;

        internal bool HasEmbossTool2DSession => _emt2d != null;
        internal long? EmbossTool2DSessionId => _emt2d?.Ck;
        internal IReadOnlyList<CookieCutterItem>? EmbossTool2DItems => _emt2d?.Items;
        internal (IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings, IReadOnlyList<string> Ids)?
            EmbossTool2DRings => _emt2d is { } edit ? (edit.Rings, edit.Ids) : null;
        internal string? EmbossTool2DMode => _emt2d?.Mode;
        internal (string? Sel, CookieCutterNodeRef? Node, int Hist, int Fut) EmbossTool2DSelection =>
            _emt2d is { } edit ? (edit.Sel, edit.Node, edit.Hist.Count, edit.Fut.Count) : (null, null, 0, 0);

        /// <summary>
        /// Reads None when there is no session or it belongs elsewhere, and Stroke while stroke
        /// points are pending. Otherwise it reads Clean if Key still equals Base, which is set at
        /// open, and Unadopted once they differ.
        /// </summary>
        internal EmbossTool2DState EmbossTool2DCurrentState => _emt2d is { } edit && EmbossTool2DBelongs(edit)
            ? (edit.Pts.Count > 0 ? EmbossTool2DState.Stroke
                : edit.Key == edit.Base ? EmbossTool2DState.Clean : EmbossTool2DState.Unadopted)
            : EmbossTool2DState.None;

        private bool EmbossTool2DHasContent => EmbossTool2DCurrentState is EmbossTool2DState.Unadopted or EmbossTool2DState.Stroke;
        private bool EmbossTool2DIsOpen => EmbossTool2DCurrentState != EmbossTool2DState.None;

        private CookieCutter2DViewModel CreateEmbossTool2DView()
        {
            // These local predicates are evaluated on each CanExecute query, so they reflect the
            // current `_emt2d`.
            bool Stroke() => _emt2d is { Pts.Count: > 0 };
            bool Selected() => _emt2d is { } edit && EmbossTool2DTarget(edit) != null;
            bool ong() => EmbossTool2DIsOpen;

            var view = new CookieCutter2DViewModel
            {
                AutomationPrefix = EmbossTool2DAutomationPrefix,
                SetToolCommand = new RelayCommand<string?>(tool => SetEmbossTool2DTool(tool ?? "select"), _ => ong()),
                FinishStrokeCommand = new RelayCommand(EmbossTool2DFinishStroke, Stroke),
                UndoStrokeCommand = new RelayCommand(EmbossTool2DUndoStroke, Stroke),
                UndoCommand = new RelayCommand(EmbossTool2DUndo, () => _emt2d is { Hist.Count: > 0, Pts.Count: 0 }),
                RedoCommand = new RelayCommand(EmbossTool2DRedo, () => _emt2d is { Fut.Count: > 0, Pts.Count: 0 }),
                DeleteCommand = new RelayCommand(EmbossTool2DDelete, Selected),
                CopyCommand = new RelayCommand(EmbossTool2DCopy, Selected),
                ScaleUpCommand = new RelayCommand(() => EmbossTool2DScale(1.1), Selected),
                ScaleDownCommand = new RelayCommand(() => EmbossTool2DScale(1.0 / 1.1), Selected),
                RotLCommand = new RelayCommand(() => EmbossTool2DRotate(15), Selected),
                RotRCommand = new RelayCommand(() => EmbossTool2DRotate(-15), Selected),
                DeleteNodeCommand = new RelayCommand(EmbossTool2DDeleteNode,
                    () => _emt2d is { } edit && EmbossTool2DCanDeleteNode(edit)),
                ToggleCommand = new RelayCommand(EmbossTool2DToggle, () => _emt2d is { Mode: not "outer" } edit
                    && EmbossTool2DCanToggle(edit)),
                KeepOnlyCommand = new RelayCommand(EmbossTool2DKeepOnly,
                    () => _emt2d is { Mode: "outer" } edit && EmbossTool2DTarget(edit) is { IsRing: true } && edit.Rings.Count > 1),
                MergeCommand = new RelayCommand(EmbossTool2DMerge,
                    () => _emt2d is { Mode: "outer", Sel: { } sel } edit
                        && edit.Overlaps.Any(o => o.First == sel || o.Second == sel)),
                ConvertCommand = new RelayCommand(EmbossTool2DConvert, () => _emt2d is { Mode: "outer", Ref: not null, Rings: { Count: 0 } }),
                SetContextCommand = new RelayCommand<string?>(target => OpenEmbossTool2D(target ?? "art"), _ => ong()),
                ApplyCommand = new RelayCommand(() => ApplyEmbossTool2D(), ong),
                CancelCommand = new RelayCommand(CancelEmbossTool2D, ong)
            };
            // Changes to IsOverlay are forwarded as a change of ActiveContent2D, so bindings on
            // the host update.
            view.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CookieCutter2DViewModel.IsOverlay)) OnPropertyChanged(nameof(ActiveContent2D)); };
            return view;
        }

        // Same project owner and current tool edit.
        private bool EmbossTool2DBelongs(EmbossTool2DSession session)
        {
            // A session belongs only if the open edit's instance id, the current generation and
            // the project owner all equal the values recorded at open, and a panel exists.
            if (!(_emtEdit is { } edit && _emtPanel != null && edit.InstanceId == session.Sid
                  && _emtGeneration == session.Sk && CadProjectOwner == session.Owner))
                return false;
            return true;
        }

        /// <summary>
        /// Like EmbossTool2DBelongs, but it also requires the session fields to equal values the
        /// caller captured earlier, so a replaced session with equal ownership does not pass.
        /// </summary>
        private bool EmbossTool2DLive(long ck, Guid sid, long sk, (Guid SessionId, long DocumentSerial) owner) =>
            _emt2d is { } edit && edit.Ck == ck && edit.Sid == sid && edit.Sk == sk
            && edit.Owner == owner && _emtEdit is { } active && active.InstanceId == sid
            && _emtGeneration == sk && CadProjectOwner == owner;

        /// <summary>
        /// Reading the active session also drops a stale one as a side effect.
        /// </summary>
        private EmbossTool2DSession? EmbossTool2DActive()
        {
            if (_emt2d is not { } session)
                return null;
            if (EmbossTool2DBelongs(session))
                return session;
            DropEmbossTool2D();
            return null;
        }

        /// <summary>
        /// Roller values force "unroll" whatever the target. Otherwise only "outer" maps to itself;
        /// any other target, such as "inner", becomes "art".
        /// </summary>
        private string EmbossTool2DModeOf(string target) =>
            EmbossToolParameterResolver.IsRoller(EmbossToolValues()) ? "unroll" : (target == "outer" ? "outer" : "art");

        internal void OpenEmbossTool2D(string target)
        {
            if (_emtEdit is not { } edit || _emtPanel is null) return;
            var mode = EmbossTool2DModeOf(target);
            // Same mode: refresh and refocus. Different mode with content: go through the async
            // gate. Different mode when clean: drop the session and open directly.
            if (EmbossTool2DActive() is { } existing)
            {
                if (existing.Mode == mode)
                {
                    _emt2dNote = () => EmtF("Design.EmbossTool.2D.Note.Reentered",
                        EmtT("Design.EmbossTool.2D.Target." + mode));
                    RefreshEmbossTool2D();
                    EmbossTool2D.RequestFocus();
                    return;
                }
                if (EmbossTool2DHasContent)
                {
                    _ = SwitchEmbossTool2DAsync(edit, mode);
                    return;
                }
                DropEmbossTool2D();
            }
            OpenEmbossTool2DCore(edit, mode);
        }

        private async Task SwitchEmbossTool2DAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string mode)
        {
            // The edit is checked again after the gate, and the session is looked up again because
            // the await may have replaced or dropped it.
            if (!await PassEmbossTool2DGateAsync(EmtT("Design.EmbossTool.Target.Switch2D"), true) || !ReferenceEquals(edit, _emtEdit)) return;
            if (EmbossTool2DActive() is { } active)
            {
                if (active.Mode == mode)
                {
                    RefreshEmbossTool2D();
                    return;
                }
                DropEmbossTool2D();
            }
            OpenEmbossTool2DCore(edit, mode);
        }

        private void OpenEmbossTool2DCore(TemplateEditSession<CadPartSetTemplateInstance> edit, string mode)
        {
            if (_emtPanel is not { } panel) return;
            // A pending import blocks opening, with only a status note shown.
            if (IsEmbossToolImportPending)
            {
                panel.SetLocalizedStatus(() => EmtT("Design.EmbossTool.2D.Note.ImportBusy"));
                return;
            }
            var values = EmbossToolValues();
            var items = EmbossToolParameterResolver.Items(values);
            var drawing = EmbossToolParameterResolver.Drawing(values);
            // Fails when the items cannot be read, or when the drawing text is non-blank but does
            // not parse. Blank drawing text simply gives zero rings.
            if (items == null || (drawing == null && EmbossToolParameterResolver.T(values, "o.draw").Trim().Length > 0))
            {
                panel.SetLocalizedStatus(() => EmtT("Design.EmbossTool.2D.Note.Unreadable"));
                return;
            }
            var session = new EmbossTool2DSession
            {
                Ck = ++_emt2dSerial,
                Sid = edit.InstanceId,
                Sk = _emtGeneration,
                Owner = CadProjectOwner,
                Mode = mode,
                Items = [.. items],
                Rings = [.. drawing?.Rings ?? Array.Empty<IReadOnlyList<CookieCutterPoint>>()],
                Ids = [.. EmbossToolParameterResolver.DrawIds(drawing)],
                From = drawing?.From
            };
            EmbossTool2DLoadReference(session, values);
            // Base is taken after the reference loads, so a fresh session reads Clean until Key
            // changes.
            session.Base = session.Key;
            session.SyncItems = session.Items;
            // Count0 counts rings in outer mode and items in the other modes.
            session.Count0 = mode == "outer" ? session.Rings.Count : session.Items.Count;
            // Outer mode starts on Select when rings exist and on Point when there are none; the
            // other modes start on Circle.
            session.Tool = mode == "outer"
                ? (session.Rings.Count > 0 ? CookieCutterCanvasTool.Select : CookieCutterCanvasTool.Point)
                : CookieCutterCanvasTool.Circle;
            // Geo is computed first because the view frame is derived from it.
            session.Geo = EmbossTool2DGeoOf(session, values);
            session.View = EmbossTool2DFrame(session, session.Geo);
            _emt2d = session;
            // Clears any leftover note, such as the re-entry message.
            _emt2dNote = null;
            RefreshEmbossTool2D();
            EmbossTool2D.RequestFocus();
        }

        private void EmbossTool2DLoadReference(EmbossTool2DSession session, IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            // The reference fields are cleared first, so every early return leaves the session
            // without a reference.
            session.Ref = null;
            session.RefFrom = null;
            session.RefName = "";
            // A reference is built only in outer mode, and only when the outer shape does not come
            // from the drawing itself.
            if (session.Mode != "outer" || EmbossToolParameterResolver.OuterSource(values) == "draw") return;
            try
            {
                // Evaluated with rotation reset to 0, so the reference shape is unrotated.
                var result = EmbossToolOuter.Evaluate(EmbossToolParameterResolver.Resolve(values).Outer with { Rotation = 0 });
                if (result.HasErrors || result.Region.Count == 0) return;
                session.Ref = CookieCutterPlanar.ToRings(result.Region);
                // Gives the source followed by ":" and then either the SVG resource or the library
                // key; for SVG that is "svg:" plus the resource.
                session.RefFrom = EmbossToolParameterResolver.OuterSource(values) + ":" + (EmbossToolParameterResolver.OuterSource(values) == "svg"
                    ? EmbossToolParameterResolver.SvgOutline(values)?.Resource ?? ""
                    : EmbossToolParameterResolver.OuterLibraryKey(values));
                session.RefName = EmbossToolArgumentText(EmbossToolParameterResolver.OuterLabel(values));
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException) { }
        }
    }
}
