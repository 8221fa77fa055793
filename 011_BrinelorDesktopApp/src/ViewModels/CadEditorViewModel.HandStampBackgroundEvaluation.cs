/*
 * Resolves hand stamp parameters for the settings panel in two tiers and runs the costly parts in
 * the background. HandStampResolveQuick checks the raw values and, when they are complete and free
 * of structural issues, marks the visible parameters active and validates the current model.
 * HandStampResultFor returns a cached evaluation or starts a background evaluation keyed by inputs
 * and device, handing back the last model meanwhile. HandStampFixesFor keeps up to four fix
 * suggestions per key in the same way, and each background run drops its result when cancelled,
 * when the panel changed or when a newer key replaced it. WaitHandStampBackgroundAsync lets
 * callers wait until both kinds of run settle, and the remaining properties expose the 2D session
 * and pick the 2D view the overlay binds to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Geometry.Templates.HandStamp;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Cancels the running evaluation when a new key starts one; _hstEvalKey is the key in flight
    /// and is cleared once a result or failure for it lands.
    /// </summary>
    private CancellationTokenSource? _hstEvalCancel;
    private string? _hstEvalKey;
    /// <summary>
    /// The last finished fix search with its key; HandStampFixesFor returns its list only while the
    /// key still matches.
    /// </summary>
    private (string Key, IReadOnlyList<HandStampFix> Fixes)? _hstFixes;
    /// <summary>
    /// Null when no fix search is running, since a finished or failed search sets it back to null.
    /// </summary>
    private CancellationTokenSource? _hstFixCancel;
    private string? _hstFixKey;
    /// <summary>
    /// Created lazily by HandStamp2D.
    /// </summary>
    private CookieCutter2DViewModel? _hs2dView;
    private CookieCutter2DViewModel _stc2dView = default!;

    /// <summary>
    /// Builds a resolution without the full graph. It copies the values before filling missing
    /// sources, so the caller's dictionary is left as it was. Every parameter starts inactive with
    /// its definition's minimum and maximum.
    /// </summary>
    private TorviNia.Core.Templates.TemplateParameterResolution HandStampResolveQuick(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var resolved = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        TorviNia.Core.Templates.HandStampTemplateDefinition.FillMissingSources(resolved);
        var definition = TorviNia.Core.Templates.HandStampTemplateDefinition.Definition;
        var fields = definition.Parameters.ToDictionary(p => p.Id, p =>
            new TorviNia.Core.Templates.TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var issues = TorviNia.Core.Templates.TemplateParameterValidator.Validate(definition, resolved).Issues;
        var owners = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>());
        // Absent keys and parameter-level issues would offer parameters that this quick tier
        // omits from the graph. The complete tier has the whole graph and lands in a moment.
        if (definition.Parameters.Any(p => !resolved.ContainsKey(p.Id))
            || issues.Any(i => i.Code is "allowlist" or "unknown" or "type"
                || (i.Code == "finite" && !TorviNia.Core.Templates.HandStampTemplateDefinition.NumberKeys.Contains(
                    i.ParameterId))))
        {
            // Returning here keeps every field inactive and reports only the validator's issues.
            return new TorviNia.Core.Templates.TemplateParameterResolution(resolved, fields,
                issues.ToArray(), owners);
        }
        // Only keys that have a field are switched on; visible keys the definition lacks are
        // skipped.
        foreach (var key in HandStampVisibleKeys(resolved))
        {
            if (fields.TryGetValue(key, out var old))
            {
                fields[key] = old with { IsActive = true };
            }
        }
        var model = HandStampCurrentModel(resolved);
        // With no current model the values pass with no issues; otherwise the issues come from
        // validating the model, not from the validator above.
        return model is null
            ? new TorviNia.Core.Templates.TemplateParameterResolution(resolved, fields, Array.Empty<TemplateValidationIssue>(), owners)
            : new TorviNia.Core.Templates.TemplateParameterResolution(
                resolved, fields, [.. HandStampValidation(model).ToArray()], owners);
    }

    /// <summary>
    /// Yields the keys the panel shows for these values: the resolver's active keys, each followed
    /// by its set id when optional, then fixed keys, then keys that appear only when their switch
    /// is on. For example, a text line that is off contributes only its "on" key, while an enabled
    /// line adds its s, f and al keys.
    /// </summary>
    private static IEnumerable<string> HandStampVisibleKeys(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        foreach (var key in HandStampParameterResolver.ActiveKeys(values))
        {
            yield return key;
            if (HandStampTemplateDefinition.IsOptional(key))
            {
                yield return HandStampTemplateDefinition.SetId(key);
            }
        }
        yield return "pol";
        yield return "o.src";
        yield return "i.on";
        yield return "blank";
        if (HandStampParameterResolver.ArtOn(values))
        {
            yield return "i.src";
        }
        foreach (var n in HandStampTemplateDefinition.TextLines)
        {
            yield return HandStampTemplateDefinition.LineKey(n, "on");
            if (HandStampParameterResolver.LineEnabled(values, n))
            {
                yield return HandStampTemplateDefinition.LineKey(n, "s");
                yield return HandStampTemplateDefinition.LineKey(n, "f");
                yield return HandStampTemplateDefinition.LineKey(n, "al");
            }
        }
        yield return "b.on";
        yield return "hl.on";
        yield return "hst.mode";
        foreach (var key in HandStampTemplateDefinition.SourcedReferenceKeys)
        {
            yield return key + ".use";
            if (HandStampParameterResolver.Flag(values, key + ".use", false))
            {
                yield return key + ".src";
            }
        }
        yield return "hn.use";
        yield return "tr.use";
        yield return "tr.keep";
        yield return "out.pose";
        foreach (var kind in HandStampTemplateDefinition.EvidenceKinds)
        {
            // The material key is emitted just before the pr record keys.
            if (kind == "pr")
            {
                yield return "pr.mat";
            }
            foreach (var key in HandStampTemplateDefinition.RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
            {
                yield return key;
            }
        }
    }

    /// <summary>
    /// Returns the evaluation to show and whether a newer one is still being computed.
    /// </summary>
    private (HandStampEvaluation Model, bool Completing) HandStampResultFor(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // The exact tier needs the text. A costly miss evaluates in the background; the panel
        // repaints from the quick tier now and again when the result lands.
        var device = HandStampCurrentDevice();
        // A hit needs both cached inputs and a cached evaluation for this device; a miss on either
        // falls through to the background path.
        var cached = HandStampInputsCached(values);
        if (cached is not null)
        {
            var model = HandStampEvaluator.TryCached(cached, device);
            if (model is not null)
            {
                _hstLastModel = model;
                return (model, false);
            }
        }
        // Without cached inputs the key is built from the parameter values with a text marker and
        // the device key.
        var key = cached is not null
            ? HandStampEvaluator.CacheKey(cached, device)
            : $"{HandStampParameterResolver.InputKey(values)}|text|{device.Key}";
        // A repeated call with the key already in flight starts nothing, and a new key cancels the
        // older run first. Without an open panel no run starts. The values are copied so later
        // edits cannot change what the run evaluates.
        if (key != _hstEvalKey && _hstPanel is { } vm)
        {
            _hstEvalCancel?.Cancel();
            var cancel = _hstEvalCancel = new CancellationTokenSource();
            _hstEvalKey = key;
            var captured = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _hstEvaluation = EvaluateHandStampInBackgroundAsync(vm, captured, key, device, cancel.Token);
        }
        // Until the run lands, the caller gets the previous model flagged as completing.
        return (_hstLastModel!, true);
    }

    private async Task EvaluateHandStampInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key,
        HandStampDevice device,
        CancellationToken token)
    {
        try
        {
            var text = await HandStampTextAsync(values, token);
            var model = await HandStampEvaluator.EvaluateAsync(
                HandStampInputsFor(values, text), device, token);
            // A result from a cancelled token, a replaced panel or a superseded key is discarded.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _hstPanel) || _hstEvalKey != key)
            {
                return;
            }
            _hstLastModel = model;
            // Clearing the key lets a later miss on the same key start a fresh run.
            _hstEvalKey = null;
            vm.RefreshResolution();
            RefreshHandStampPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // A failure is reported only when this run is still the current one for the same
            // panel.
            if (!ReferenceEquals(vm, _hstPanel) || _hstEvalKey != key)
            {
                return;
            }
            _hstEvalKey = null;
            vm.SetFailureStatus(ex, false);
        }
    }

    private (IReadOnlyList<HandStampFix> Fixes, bool Completing) HandStampFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        HandStampEvaluation model)
    {
        // Fixes are searched only when the model has errors or warning notes.
        var needed = model.Errors.Any()
            || model.Notes.Any(n => n.Level == "warn");
        if (!needed)
        {
            return ([], false);
        }
        var device = HandStampCurrentDevice();
        var cached = HandStampInputsCached(values);
        // Fix keys fall back to the values and device key without the text marker used by
        // evaluation keys.
        var key = cached is not null
            ? HandStampEvaluator.CacheKey(cached, device)
            : $"{HandStampParameterResolver.InputKey(values)}|{device.Key}";
        if (_hstFixes is { } held && held.Key == key)
        {
            return (held.Fixes, false);
        }
        // A search starts when none is running or when the running one has another key. A finished
        // search leaves _hstFixCancel null, so a new key starts one too.
        if (_hstPanel is { } vm && (_hstFixCancel is null || _hstFixKey != key))
        {
            _hstFixCancel?.Cancel();
            var cancel = _hstFixCancel = new CancellationTokenSource();
            _hstFixKey = key;
            var captured = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _hstFixTask = FindHandStampFixesAsync(vm, captured, model, key, device, cancel.Token);
        }
        // While the search runs, the caller gets an empty list flagged as completing.
        return ([], true);
    }

    private async Task FindHandStampFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        HandStampEvaluation model,
        string key,
        HandStampDevice device,
        CancellationToken token)
    {
        try
        {
            var text = await HandStampTextAsync(values, token);
            var inputs = HandStampInputsFor(values, text);
            var found = await Task.Run(() =>
            {
                var all = new List<HandStampFix>();
                // One finding may come with several candidates; keep each whose
                // action is not already offered.
                foreach (var issue in model.Errors.Concat(model.Notes.Where(n => n.Level == "warn")))
                {
                    // The limit is checked once per finding, so one finding can push the list past
                    // four. For example, three fixes followed by a finding with three new
                    // candidates gives six, and Take then offers the first four.
                    if (all.Count >= 4)
                    {
                        break;
                    }
                    foreach (var fix in HandStampFixes.For(inputs, issue, device, token))
                    {
                        // Fixes are compared by their action, so a candidate is skipped when an
                        // earlier one already does the same thing.
                        if (!all.Any(x => HandStampFixAction(x) == HandStampFixAction(fix)))
                        {
                            all.Add(fix);
                        }
                    }
                }
                var offered = new List<HandStampFix>();
                offered.AddRange(all.Take(4));
                return offered;
            }, token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _hstPanel) || _hstFixKey != key)
            {
                return;
            }
            _hstFixes = (key, found);
            _hstFixCancel = null;
            RefreshHandStampPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        { }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // A failed search is stored as an empty result for this key, so the panel stops
            // reporting a running search and no retry loop starts. A superseded run is ignored.
            if (!ReferenceEquals(vm, _hstPanel) || _hstFixKey != key)
            {
                return;
            }
            _hstFixes = (key, []);
            _hstFixCancel = null;
            RefreshHandStampPanel();
        }
    }

    /// <summary>
    /// Waits until no new evaluation or fix search has replaced the ones being awaited, for at most
    /// eight rounds. The continuation swallows faults and cancellations of the awaited tasks. The
    /// yield lets continuations that start new runs execute before the references are compared.
    /// After eight rounds it returns even if the tasks are still changing.
    /// </summary>
    internal async Task WaitHandStampBackgroundAsync()
    {
        for (var guard = 0; guard < 8; guard++)
        {
            var evaluation = _hstEvaluation;
            var fixes = _hstFixTask;
            await Task.WhenAll(evaluation ?? Task.CompletedTask, fixes ?? Task.CompletedTask)
                .ContinueWith(_ => { }, TaskScheduler.Default);
            await Task.Yield();
            if (ReferenceEquals(evaluation, _hstEvaluation) && ReferenceEquals(fixes, _hstFixTask))
            {
                return;
            }
        }
    }

    internal (int Hits, int Misses, int Entries) HandStampUnionStats => _hstUnion.Stats;

    /// <summary>
    /// Created on first read and reused afterwards.
    /// </summary>
    public CookieCutter2DViewModel HandStamp2D => _hs2dView ??= CreateHandStamp2DView();

    /// <summary>
    /// What the content overlay binds to: the first open overlay, else the
    /// cookie cutter's own 2D view.
    /// </summary>
    public CookieCutter2DViewModel ActiveContent2D =>
        Bookmark2DOverlay
            ?? NapkinRing2DOverlay
            ?? EmbossTool2DOverlay
            ?? (_stc2dView is { IsOverlay: true } st ? st : (_hs2dView is { IsOverlay: true } hs ? hs : CookieCutter2D));

    /// <summary>
    /// Whether a hand stamp 2D session is held.
    /// </summary>
    internal bool HasHandStamp2DSession => _hs2d is not null;

    /// <summary>
    /// Null when no 2D session is held, as are the other session properties below.
    /// </summary>
    internal long? HandStamp2DSessionId => _hs2d?.Ck;

    internal IReadOnlyList<CookieCutterItem>? HandStamp2DItems => _hs2d?.Items;

    /// <summary>
    /// Rings and Ids are taken together from the same session.
    /// </summary>
    internal (IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings, IReadOnlyList<string> Ids)? HandStamp2DRings
        => _hs2d is { } s ? (s.Rings, s.Ids) : null;

    internal string? HandStamp2DMode => _hs2d?.Mode;

    /// <summary>
    /// Undo and Redo are the counts of the session's history and future stacks; with no session the
    /// values are null, null, 0 and 0.
    /// </summary>
    internal (string? Sel, CookieCutterNodeRef? Node, int Undo, int Redo) HandStamp2DSelection
        => _hs2d is { } s ? (s.Sel, s.Node, s.Hist.Count, s.Fut.Count) : (null, null, 0, 0);

    /// <summary>
    /// The state of the 2D session for the open hand stamp, read from what the
    /// session holds.
    /// </summary>
    internal HandStamp2DState HandStamp2DCurrentState =>
        _hs2d is { } s && HandStamp2DBelongs(s)
            ? s.Pts.Count > 0 ? HandStamp2DState.Stroke
            : s.Key == s.Base ? HandStamp2DState.Clean : HandStamp2DState.Unadopted
            : HandStamp2DState.None;

    /// <summary>The 2D view holds content when it has pending strokes or an input
    /// that is not yet adopted.</summary>
    private bool HandStamp2DHasContent
        => HandStamp2DCurrentState is HandStamp2DState.Stroke
            or HandStamp2DState.Unadopted;

    /// <summary>Whether a 2D session belongs to the open hand stamp.</summary>
    private bool HandStamp2DIsOpen => HandStamp2DCurrentState is not HandStamp2DState.None;
}
