/*
 * Keeps the stencil side panel responsive by moving stencil evaluation and the fix search into
 * background tasks. StencilResultFor and StencilFixesFor answer at once, either from a cache or
 * with the last result marked stale. When the key built from inputs and device changes, they start
 * a background task for the new key. Each task discards its result if its token was cancelled, the
 * panel was replaced or a newer key took over; otherwise it stores the result and refreshes the
 * panel. WaitStencilBackgroundAsync awaits whichever tasks are queued. The rest exposes the prompt
 * window's 2D editing session: a view built on first use whose commands are enabled by the
 * session's state, plus checks that a session still matches the open edit, generation and project.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Stencil;
using Brinelor.Desktop.Cad;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Panel that background work reports to; a task whose captured panel is no longer this
    /// reference drops its result.
    /// </summary>
    private TemplateSettingsViewModel? _stcPanel;
    /// <summary>
    /// Cancelled whenever a newer evaluation starts, so at most one evaluation keeps a live token.
    /// </summary>
    private CancellationTokenSource? _stcEvalCancel;
    /// <summary>
    /// Key of the evaluation in flight; cleared to null when it finishes or fails, so a later cache
    /// miss restarts work even for the same key.
    /// </summary>
    private string? _stcEvalKey;
    /// <summary>
    /// Last stored fix list and the key it was found for; reused only while the current key equals
    /// it exactly.
    /// </summary>
    private (string Key, IReadOnlyList<StencilFix> Fixes)? _stcFixes;
    /// <summary>
    /// Set to null once a search stores its result; together with _stcFixKey it decides whether
    /// StencilFixesFor starts a new search.
    /// </summary>
    private CancellationTokenSource? _stcFixCancel;
    private string? _stcFixKey;
    /// <summary>Width per arrowhead click (batch-9 565).</summary>
    private const double Stencil2DBridgeWidthStep = 0.1;
    /// <summary>Root of the 2D editor's UI Automation ids (batch-9 570).</summary>
    private const string Stencil2DAutomationPrefix = "Design.Stencil.Canvas";

    /// <summary>Every key the stencil resolver reads while these values are live, in resolver order; a key whose
    /// control is hidden (a disabled line, an unused source, a switched-off option) is left out.</summary>
    private static IEnumerable<string> StencilVisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Only keys for which ElementKey returns null are yielded here, each optional one followed
        // at once by its SetId key.
        foreach (string typed in StencilParameterResolver.ActiveKeys(values).Where(k => StencilTemplateDefinition.ElementKey(k) is null))
        {
            yield return typed;
            if (StencilTemplateDefinition.IsOptional(typed)) yield return StencilTemplateDefinition.SetId(typed);
        }
        // These three keys are always read; the keys after them are yielded only while their gate
        // is on, e.g. "i.src" only when ArtOn is true.
        yield return "o.src";
        yield return "i.on";
        yield return "hole.on";
        if (StencilParameterResolver.ArtOn(values)) yield return "i.src";
        // For each text line n the "on" key is always read, and its "s", "f" and "al" keys only
        // while LineEnabled holds for n.
        foreach (int n in StencilTemplateDefinition.TextLines)
        {
            yield return StencilTemplateDefinition.LineKey(n, "on");
            if (StencilParameterResolver.LineEnabled(values, n))
            {
                yield return StencilTemplateDefinition.LineKey(n, "s");
                yield return StencilTemplateDefinition.LineKey(n, "f");
                yield return StencilTemplateDefinition.LineKey(n, "al");
            }
        }
        // Each sourced key yields "key.use", and "key.src" only when that flag is true; an absent
        // flag counts as false.
        foreach (string key in StencilTemplateDefinition.SourcedReferenceKeys)
        {
            yield return key + ".use";
            if (StencilParameterResolver.Flag(values, key + ".use", false)) yield return key + ".src";
        }
        if (StencilParameterResolver.Flag(values, "pn.use", false))
        {
            yield return "pn.shape";
            yield return "pn.sh";
        }
        yield return "pa.use";
        if (StencilParameterResolver.Flag(values, "pa.use", false)) yield return "pa.kind";
        yield return "tr.use";
        yield return "tr.keep";
        yield return "out.pose";
        foreach (string kind in StencilTemplateDefinition.EvidenceKinds)
        {
            // For kind "pr", "pr.mat" comes first; every kind then yields the RecordTextKeys
            // starting with the kind and a dot, compared ordinally.
            if (kind == "pr") yield return "pr.mat";
            foreach (string key in StencilTemplateDefinition.RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal))) yield return key;
        }
    }

    /// <summary>
    /// Returns the model and whether it is stale: a cache hit gives (model, false), anything else
    /// the last finished model, null before any finish, with true.
    /// </summary>
    private (StencilEvaluation? Model, bool Stale) StencilResultFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var device = StencilCurrentDevice();
        var inputs = StencilInputsCached(values);
        if (inputs is not null && StencilEvaluator.TryCached(inputs, device) is { } warm)
        {
            _stcLastModel = warm;
            return (warm, false);
        }
        // Without cached inputs the key takes the resolver's input key with "|text|" and the
        // device key, a form distinct from the fix search's fallback key.
        string key = inputs is not null ? StencilEvaluator.CacheKey(inputs, device) : $"{StencilParameterResolver.InputKey(values)}|text|{device.Key}";
        // A repeated call with the same key while work runs starts nothing and just returns the
        // stale model.
        if (key != _stcEvalKey)
        {
            // With no panel nothing starts and _stcEvalKey is left as it was, so a later call with
            // a panel still starts the work.
            var vm = _stcPanel;
            if (vm is not null)
            {
                _stcEvalCancel?.Cancel();
                var cts = _stcEvalCancel = new CancellationTokenSource();
                _stcEvalKey = key;
                // The entries go into a new ordinal dictionary, so changes the caller later makes
                // to its own dictionary don't reach the task.
                var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                // Kept in _stcEvaluation so WaitStencilBackgroundAsync can await it.
                _stcEvaluation = EvaluateStencilInBackgroundAsync(vm, snapshot, key, device, cts.Token);
            }
        }
        return (_stcLastModel, true);
    }

    private async Task EvaluateStencilInBackgroundAsync(TemplateSettingsViewModel vm, Dictionary<string, TemplateParameterValue> values, string key, StencilDevice device, CancellationToken token)
    {
        try
        {
            // Text is awaited before the inputs are built, since StencilInputsFor needs it.
            var text = await StencilTextAsync(values, token);
            var model = await StencilEvaluator.EvaluateAsync(StencilInputsFor(values, text), device, token);
            // A result is kept only if not cancelled, the same panel is open and no newer key
            // replaced this one.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _stcPanel) || _stcEvalKey != key) return;
            _stcLastModel = model;
            _stcEvalKey = null;
            // The model is stored before the refreshes, so they read the new result.
            vm.RefreshResolution();
            RefreshStencilPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Failures are shown only for the current key and panel; exception types not caught
            // here end up in the stored task.
            if (!ReferenceEquals(vm, _stcPanel) || _stcEvalKey != key) return;
            _stcEvalKey = null;
            vm.SetFailureStatus(ex, false);
        }
    }

    private (IReadOnlyList<StencilFix> Fixes, bool Stale) StencilFixesFor(IReadOnlyDictionary<string, TemplateParameterValue> values, StencilEvaluation model)
    {
        // With no errors and no "warn" notes there is nothing to fix: an empty list that is not
        // stale.
        if (!model.Errors.Any() && !model.Notes.Any(n => n.Level == "warn")) return (Array.Empty<StencilFix>(), false);
        var device = StencilCurrentDevice();
        var inputs = StencilInputsCached(values);
        string key = inputs is not null ? StencilEvaluator.CacheKey(inputs, device) : $"{StencilParameterResolver.InputKey(values)}|{device.Key}";
        // A stored list for the same key is returned without any new work.
        if (_stcFixes is { Key: var cached, Fixes: var fixes } && cached == key) return (fixes, false);
        var vm = _stcPanel;
        // A new search starts when none is pending or the key changed; a matching search already
        // in flight is left alone.
        if (vm is not null && (_stcFixCancel is null || _stcFixKey != key))
        {
            _stcFixCancel?.Cancel();
            var cts = _stcFixCancel = new CancellationTokenSource();
            _stcFixKey = key;
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _stcFixTask = FindStencilFixesAsync(vm, snapshot, model, key, device, cts.Token);
        }
        // While a search runs, or none could start, callers get an empty list marked stale.
        return (Array.Empty<StencilFix>(), true);
    }

    private async Task FindStencilFixesAsync(TemplateSettingsViewModel vm, Dictionary<string, TemplateParameterValue> values, StencilEvaluation model, string key, StencilDevice device, CancellationToken token)
    {
        try
        {
            var text = await StencilTextAsync(values, token);
            var inputs = StencilInputsFor(values, text);
            // Runs the search on the thread pool; the token is also passed to each
            // StencilFixes.For call.
            var fixes = await Task.Run(() =>
            {
                var found = new List<StencilFix>();
                // Errors come before "warn" notes; the limit is checked per issue, so one issue
                // can push past four, e.g. 3 found plus 2 new gives 5, and Take(4) keeps the first
                // four.
                foreach (var issue in model.Errors.Concat(model.Notes.Where(n => n.Level == "warn")))
                {
                    if (found.Count >= 4) break;
                    foreach (var fix in StencilFixes.For(inputs, issue, device, token))
                    {
                        // Fixes with equal StencilFixAction values count as duplicates; the first
                        // found is kept.
                        if (!found.Any(x => StencilFixAction(x) == StencilFixAction(fix))) found.Add(fix);
                    }
                }
                IReadOnlyList<StencilFix> saved = [.. found.Take(4)];
                return saved;
            }, token);
            // Same staleness checks as the evaluation result before the list is stored.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _stcPanel) || _stcFixKey != key) return;
            _stcFixes = (key, fixes);
            // Clearing the source marks no search as pending; the stored key then answers at the
            // cache check.
            _stcFixCancel = null;
            RefreshStencilPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>Awaits the background stencil evaluation and fix search currently queued, again while a newer one
    /// was queued in the meantime (at most eight rounds).</summary>
    internal async Task WaitStencilBackgroundAsync()
    {
        for (int attempt = 0; attempt < 8; attempt++)
        {
            var evaluation = _stcEvaluation;
            var fixes = _stcFixTask;
            // The continuation absorbs faults and cancellation, so this wait never throws from the
            // awaited tasks.
            await Task.WhenAll(evaluation, fixes).ContinueWith(_ => { }, TaskScheduler.Default);
            // Yielding lets continuations that queue a newer task run before the fields are
            // compared.
            await Task.Yield();
            // Returns only when neither task field was replaced during the wait; otherwise it
            // waits again, up to eight rounds.
            if (ReferenceEquals(evaluation, _stcEvaluation) && ReferenceEquals(fixes, _stcFixTask)) return;
        }
    }

    // ---- Prompt window 2D editing (batch-9 564) ----------------------------------------------------

    /// <summary>The 2D editor view, built once on first use; its commands act on the live session.</summary>
    public CookieCutter2DViewModel? Stencil2D => _stc2dView ??= CreateStencil2DView();

    /// <summary>Whether a 2D session is live.</summary>
    internal bool HasStencil2DSession => _stc2d is not null;

    /// <summary>The live session's checkpoint id, null with none.</summary>
    internal long? Stencil2DSessionId => _stc2d?.Ck;

    /// <summary>The live session's items, null with no session.</summary>
    internal IReadOnlyList<CookieCutterItem>? Stencil2DItems => _stc2d?.Items;

    /// <summary>The live session's rings with their ids, null with no session.</summary>
    internal (IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings, IReadOnlyList<string> Ids)? Stencil2DRings
        => _stc2d is { } s ? (s.Rings, s.Ids) : null;

    /// <summary>The live session's bridges, null with none.</summary>
    internal IReadOnlyList<StencilBridge>? Stencil2DBridges => _stc2d?.Bridges;

    /// <summary>The live session's holes, null with none.</summary>
    internal IReadOnlyList<StencilHole>? Stencil2DHoles => _stc2d?.Holes;

    /// <summary>The live session's mode.</summary>
    internal string? Stencil2DMode => _stc2d?.Mode;

    /// <summary>The live session's selection, the selected node and both histories' counts.</summary>
    internal (string? Selection, CookieCutterNodeRef? Node, int Undo, int Redo) Stencil2DSelection
        => _stc2d is { } s ? (s.Sel, s.Node, s.Hist.Count, s.Fut.Count) : (null, null, 0, 0);

    /// <summary>None without a session that belongs here; Stroke while a stroke is open; Unadopted when the
    /// session's content differs from its base; otherwise Clean.</summary>
    internal Stencil2DState Stencil2DCurrentState => _stc2d is not null && Stencil2DBelongs(_stc2d)
        ? _stc2d.Pts.Count > 0
            ? Stencil2DState.Stroke
            : _stc2d.Key != _stc2d.Base
                ? Stencil2DState.Unadopted
                : Stencil2DState.Clean
        : Stencil2DState.None;

    /// <summary>
    /// True only for an open stroke or unadopted content; a Clean session is open but has no
    /// content.
    /// </summary>
    private bool Stencil2DHasContent => Stencil2DCurrentState is Stencil2DState.Stroke or Stencil2DState.Unadopted;
    private bool Stencil2DIsOpen => Stencil2DCurrentState is not Stencil2DState.None;

    /// <summary>
    /// The local predicates read _stc2d each time a command asks whether it can run, so they follow
    /// the current session.
    /// </summary>
    private CookieCutter2DViewModel CreateStencil2DView()
    {
        bool CanDraw() => Stencil2DIsOpen;
        bool Stroke() => _stc2d?.Pts is { Count: > 0 };
        bool Selected() => _stc2d is { } s && Stencil2DTarget(s, null) is not null;
        bool SelectedShape() => _stc2d is { } s && Stencil2DTarget(s, null) is { Hole: null };
        bool SelectedBridge() => _stc2d is { } s && Stencil2DTarget(s, null) is { Bridge: not null };
        bool SelectedHole() => _stc2d is { } s && Stencil2DTarget(s, null) is { Hole: not null };
        // Undo and redo need an empty stroke; scale and rotate need a target without a hole. Scale
        // steps of 1.1 and 1/1.1 cancel out, rotations are ±15, bridges widen by 0.1 and holes by
        // 0.5 per click.
        var view = new CookieCutter2DViewModel
        {
            AutomationPrefix = Stencil2DAutomationPrefix,
            SetToolCommand = new RelayCommand<string?>(tool => SetStencil2DTool(tool ?? "select"), _ => CanDraw()),
            FinishStrokeCommand = new RelayCommand(Stencil2DFinishStroke, Stroke),
            UndoStrokeCommand = new RelayCommand(Stencil2DUndoStroke, Stroke),
            UndoCommand = new RelayCommand(Stencil2DUndo, () => _stc2d is { Hist.Count: > 0, Pts.Count: 0 }),
            RedoCommand = new RelayCommand(Stencil2DRedo, () => _stc2d is { Fut.Count: > 0, Pts.Count: 0 }),
            DeleteCommand = new RelayCommand(Stencil2DDelete, Selected),
            CopyCommand = new RelayCommand(Stencil2DCopy, Selected),
            ScaleUpCommand = new RelayCommand(() => Stencil2DScale(1.1), SelectedShape),
            ScaleDownCommand = new RelayCommand(() => Stencil2DScale(1 / 1.1), SelectedShape),
            RotLCommand = new RelayCommand(() => Stencil2DRotate(15), SelectedShape),
            RotRCommand = new RelayCommand(() => Stencil2DRotate(-15), SelectedShape),
            DeleteNodeCommand = new RelayCommand(Stencil2DDeleteNode, () => _stc2d is { } s && Stencil2DCanDeleteNode(s)),
            ToggleCommand = new RelayCommand(Stencil2DToggle, () => _stc2d is { Mode: "art" } s && Stencil2DCanToggle(s)),
            KeepOnlyCommand = new RelayCommand(Stencil2DKeepOnly, () => _stc2d is { Mode: "outer", Rings.Count: > 1 } s && Stencil2DTarget(s, null) is { IsRing: true }),
            MergeCommand = new RelayCommand(Stencil2DMerge, () => _stc2d is { Mode: "outer", Sel: { } sel } s && s.Overlaps.Any(o => o.First == sel || o.Second == sel)),
            ConvertCommand = new RelayCommand(Stencil2DConvert, () => _stc2d is { Mode: "outer", Ref: not null, Rings.Count: 0 }),
            SetContextCommand = new RelayCommand<string?>(target => OpenStencil2D(target ?? "art"), _ => CanDraw()),
            WiderCommand = new RelayCommand(() => Stencil2DWiden(Stencil2DBridgeWidthStep), SelectedBridge),
            NarrowerCommand = new RelayCommand(() => Stencil2DWiden(-Stencil2DBridgeWidthStep), SelectedBridge),
            HoleUpCommand = new RelayCommand(() => Stencil2DWiden(0.5), SelectedHole),
            HoleDownCommand = new RelayCommand(() => Stencil2DWiden(-0.5), SelectedHole),
            ReanchorCommand = new RelayCommand(Stencil2DBeginReanchor, () => _stc2d is { Mode: "bridge" } s && Stencil2DSelectedStale(s)),
            ApplyCommand = new RelayCommand(() => ApplyStencil2D(), CanDraw),
            CancelCommand = new RelayCommand(CancelStencil2D, CanDraw)
        };
        // An IsOverlay change is passed on as ActiveContent2D, so views bound to that property
        // re-read it.
        view.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CookieCutter2DViewModel.IsOverlay)) OnPropertyChanged(nameof(ActiveContent2D)); };
        return view;
    }

    /// <summary>The session is this window's: the edit and the side panel are open on it, at its generation,
    /// against the project that owns it.</summary>
    private bool Stencil2DBelongs(Stencil2DSession session)
        => _stcEdit is not null && _stcPanel is not null && _stcEdit.InstanceId == session.Sid && _stcGeneration == session.Sk
        && _session.Document.ProjectId == session.Gen;

    /// <summary>
    /// Confirms that the live session still has the given ck, sid, sk and gen, and that the edit,
    /// generation and project match those ids as Stencil2DBelongs requires.
    /// </summary>
    private bool Stencil2DLive(long ck, Guid sid, long sk, Guid gen)
        => _stc2d is { } s && s.Ck == ck && s.Sid == sid && s.Sk == sk && s.Gen == gen
        && _stcEdit is not null && _stcEdit.InstanceId == sid && _stcGeneration == sk && _session.Document.ProjectId == gen;

    /// <summary>The live session, validated against the open panel: a session on an instance or project that is
    /// no longer what the panel holds is dropped instead of returned.</summary>
    private Stencil2DSession? Stencil2DActive()
    {
        // No live session gives null without dropping anything.
        if (_stc2d is not { } s) return null;
        if (Stencil2DBelongs(s)) return s;
        // A session that no longer belongs is dropped here, so callers never act on it.
        DropStencil2D();
        return null;
    }
}
