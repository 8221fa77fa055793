/*
 * Keeps the bushing template panel responsive: parameters resolve synchronously from a cache,
 * while evaluations and fix searches run as background tasks. BushingResultFor and BushingFixesFor
 * return a cached result at once, or start a cancellable task keyed by the canonical parameter
 * text. That task stores its result and refreshes the panel only if the panel, key and project
 * owner still match. Fit profiles load once per source and bump a stamp that is part of each
 * evaluation key. The remaining code maps fields and tabs to dimension groups and asks the user
 * before leaving an edit that cannot yet produce output.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.Bushing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Panel of the open bushing edit; background results are dropped once this no longer refers to
    /// the panel that started them.
    /// </summary>
    private TemplateSettingsViewModel? _bshPanel;

    /// <summary>
    /// Cancels the running evaluation when a different key starts a new one.
    /// </summary>
    private CancellationTokenSource? _bshEvalCancel;
    /// <summary>
    /// Key of the evaluation in flight; cleared when a current run finishes or fails.
    /// </summary>
    private string? _bshEvalKey;
    /// <summary>
    /// Latest finished evaluation, returned with Pending set while a newer run is going, so the
    /// panel keeps showing the older result.
    /// </summary>
    private BushingEvaluation? _bshLastEvaluation;

    // 1.4.394 fit fix search results, keyed by the current candidate set.
    private (string Key, IReadOnlyList<(int Index, BushingFix Fix)> Fixes)? _bshFixes;
    /// <summary>
    /// The token source is cleared when a search ends, so a later call after that can start a new
    /// search.
    /// </summary>
    private CancellationTokenSource? _bshFixCancel;
    private string? _bshFixKey;
    /// <summary>
    /// Bumped when profiles are loaded; evaluation keys carry it, so entries cached before the load
    /// no longer match.
    /// </summary>
    private int _bshProfileStamp;
    private long _bshGeneration;
    private Brinelor.Desktop.Cad.BushingCandidate? _bshCandidate;
    private TemplateBuildTicket? _bshTicket;
    private TorviNia.Core.Models.CadDocument? _bshObservedDocument;
    private Func<string>? _bshMembersNote;
    private bool _bshLastStepStructural, _bshCommitting;
    private TorviNia.Core.Models.CadVector3 _bshOrigin;
    private DeskPlateProgress? _bshBarProgress;

    /// <summary>
    /// Returns true when the caller may switch to target. An edit that cannot yet output, with its
    /// panel open, prompts for continue, discard or, when allowed, finish; any other state closes
    /// the edit directly.
    /// </summary>
    private async Task<bool> LeaveBushingAsync(string target)
    {
        var edit = _bshEdit;
        if (edit is not null && !edit.CanOutput && _bshPanel is not null)
        {
            var body = CadTexts.Format("Template.Host.LeaveBody", _bshName!, TemplatePendingText(edit),
                edit.Committed is { } c ? BshF("Design.Bushing.Kept", c.ResultVersion) : CadTexts["Template.Host.Kept.FirstPreview"], target);
            var actions = new List<(string, string, string)>
            {
                ("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")
            };
            if (BushingCanFinishThenLeave(edit))
                actions.Add(("finish", BshF("Design.Bushing.Host.FinishAnd", target), "soft"));
            StopBushingBuildForAsk(edit);
            var pick = await AskBushingAsync(BshT("Design.Bushing.PendingTitle"), body,
                "continue", CadTexts["Template.Host.ContinueFix"], actions, null, true, null);
            // The edit may have been replaced or closed while the prompt was open; the pick is
            // then ignored and leaving is allowed only if no edit remains.
            if (!ReferenceEquals(edit, _bshEdit)) return _bshEdit is null;
            if (pick == "finish")
            {
                // Finishing may leave the edit open, so success is judged by whether the edit is
                // gone afterwards.
                await FinishBushingAsync();
                return _bshEdit is null;
            }
            if (pick != "discard") return false;
            CloseBushing();
            return true;
        }
        CloseBushing();
        return true;
    }

    /// <summary>
    /// fit maps to mount, out stays out, and every other tab id, unknown ones included, falls to
    /// bore.
    /// </summary>
    private static string BushingTabGroup(string tab) => tab switch
    {
        "fit" => "mount",
        "out" => "out",
        _ => "bore"
    };

    /// <summary>
    /// Whole-template actions such as preset or structure, and unmatched fields, keep the current
    /// group; e.g. a mountRef. field gives mount, a flange. field gives bore, output.pose gives
    /// out.
    /// </summary>
    private static string BushingFieldGroup(string field, string current) => field switch
    {
        "output.pose" => "out",
        "structure" or "dimension" or "preset" or "device" or "scene"
            or "adopt" or "correction" or "evidence" => current,
        _ when field.StartsWith("mountRef.", StringComparison.Ordinal) || field == "plan.mode" => "mount",
        _ when field.StartsWith("bore.", StringComparison.Ordinal)
            || field.StartsWith("body.", StringComparison.Ordinal)
            || field.StartsWith("flange.", StringComparison.Ordinal)
            || field.StartsWith("shaftRef.", StringComparison.Ordinal)
            || field == "fit.intent" || field == "fit.deltaView"
            => "bore",
        _ => current
    };

    private void BushingPanelPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only tab changes on the current panel count; events from a replaced panel or an empty
        // selection are ignored.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab)
            || !ReferenceEquals(sender, _bshPanel)
            || _bshPanel?.SelectedTab is not { } tab)
            return;
        _bshLastFieldGroup = BushingTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    internal string? BushingAutoGroup => _bshLastFieldGroup;

    /// <summary>
    /// Never starts an evaluation and only reads the cache, so evaluation issues appear once a
    /// background run has stored a model for these values.
    /// </summary>
    private TemplateParameterResolution BushingResolveQuick(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> panel)
    {
        var panelCopy = panel.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var definition = TorviNia.Core.Templates.BushingTemplateDefinition.Definition;
        // Every field starts inactive with its declared bounds; only visible keys are switched on
        // below.
        var fields = definition.Parameters.ToDictionary(p => p.Id, p =>
            new TorviNia.Core.Templates.TemplateResolvedField(
                IsActive: false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var issues = TorviNia.Core.Templates.TemplateParameterValidator
            .Validate(definition, panelCopy).Issues;
        var semantics = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>());
        // Ends early on a missing parameter, an allowlist, unknown or type issue, or a finite
        // issue on a non-number key; a finite issue on a number key does not stop it. The early
        // result keeps all fields inactive and returns the validator issues.
        if (definition.Parameters.Any(p => !panelCopy.ContainsKey(p.Id))
            || issues.Any(i => i.Code is "allowlist" or "unknown" or "type"
                || (i.Code == "finite"
                    && !TorviNia.Core.Templates.BushingTemplateDefinition.NumberKeys
                        .Contains(i.ParameterId))))
            return new TorviNia.Core.Templates.TemplateParameterResolution(
                panelCopy, fields, issues.ToArray(), semantics);

        var parsed = BushingFromPanel(panelCopy);
        foreach (var key in BushingVisibleKeys(parsed))
            if (fields.TryGetValue(key, out var field)) fields[key] = field with { IsActive = true };
        var model = BushingCachedEvaluation(parsed);
        // No cached model yet: fields resolve but no issues are reported until the background
        // evaluation lands.
        if (model is null)
            return new TorviNia.Core.Templates.TemplateParameterResolution(
                panelCopy, fields,
                Array.Empty<TorviNia.Core.Templates.TemplateValidationIssue>(), semantics);
        return new TorviNia.Core.Templates.TemplateParameterResolution(
            panelCopy, fields,
            [.. BushingValidation(model)],
            semantics);
    }

    /// <summary>
    /// Active numeric keys come first, then fixed keys. source.model is added only when the source
    /// kind is model, and the shaftRef and mountRef detail keys only when their enabled flag is on,
    /// which defaults to off.
    /// </summary>
    internal static IEnumerable<string> BushingVisibleKeys(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        foreach (var key in TorviNia.Core.Templates.BushingParameterResolver.ActiveKeys(values))
            if (TorviNia.Core.Templates.BushingTemplateDefinition.IsNumber(key))
                yield return key;
        yield return "structure";
        yield return "source.kind";
        yield return "source.note";
        if (TorviNia.Core.Templates.BushingParameterResolver.SourceKind(values) == "model")
            yield return "source.model";
        yield return "fit.deltaView";
        yield return "fit.intent";
        yield return "shaftRef.enabled";
        if (TorviNia.Core.Templates.BushingParameterResolver.Flag(values, "shaftRef.enabled", false))
        {
            yield return "shaftRef.source";
            yield return "shaftRef.note";
            yield return "shaftRef.inProduct";
        }
        yield return "mountRef.enabled";
        if (TorviNia.Core.Templates.BushingParameterResolver.Flag(values, "mountRef.enabled", false))
        {
            yield return "mountRef.source";
            yield return "mountRef.note";
        }
        yield return "plan.mode";
        yield return "process.material";
        yield return "output.pose";
        foreach (var key in TorviNia.Core.Templates.BushingTemplateDefinition.RecordTextKeys)
            yield return key;
    }

    /// <summary>
    /// Profiles fall back from the argument to the loaded list to an empty list, so evaluation
    /// still runs without profiles.
    /// </summary>
    private BushingInputs BushingInputsFor(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw,
        IReadOnlyList<HoleShaftFitProfile>? profiles = null) =>
        new(values, raw) { FitProfiles = profiles ?? _bshProfiles ?? [], FitService = _bshFitSource.Status };

    /// <summary>
    /// An empty raw map counts as absent; the profile stamp and service readability are appended,
    /// so a change in either gives a new key.
    /// </summary>
    private string BushingEvalKey(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw) =>
        TorviNia.Core.Templates.BushingParameterResolver.Canonical(values, raw is { Count: > 0 } ? raw : null)
        + "|j01=" + _bshProfileStamp.ToString(CultureInfo.InvariantCulture)
        + "|svc=" + (_bshFitSource.Status.CanRead ? "1" : "0");

    /// <summary>
    /// First-in-first-out cache of 24 entries. A key is queued only on first insert, so overwriting
    /// does not renew its age; the 25th distinct key evicts the oldest.
    /// </summary>
    private void RememberBushingEvaluation(string key, BushingEvaluation model)
    {
        if (!_bshEvalCache.ContainsKey(key)) _bshEvalOrder.Enqueue(key);
        _bshEvalCache[key] = model;
        while (_bshEvalOrder.Count > 24 && _bshEvalOrder.TryDequeue(out var old))
            _bshEvalCache.Remove(old);
    }

    private BushingEvaluation? BushingCachedEvaluation(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        // While the service is readable but profiles are not loaded, nothing counts as cached,
        // which makes BushingResultFor start a run that loads them.
        if (_bshProfiles is null && _bshFitSource.Status.CanRead) return null;
        return _bshEvalCache.GetValueOrDefault(BushingEvalKey(values, raw));
    }

    /// <summary>
    /// An unreadable service caches an empty list without bumping the stamp; a load failing with
    /// one of the listed exceptions also yields an empty list.
    /// </summary>
    private async Task<IReadOnlyList<HoleShaftFitProfile>> BushingProfilesAsync(CancellationToken token)
    {
        if (_bshProfiles is { } current) return current;
        var source = _bshFitSource;
        if (!source.Status.CanRead)
        {
            _bshProfiles = [];
            return [];
        }
        IReadOnlyList<HoleShaftFitProfile> loaded;
        try { loaded = await source.ListAsync(token); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            loaded = [];
        }
        // Stored only if the source was not swapped and no other load stored first.
        if (ReferenceEquals(source, _bshFitSource) && _bshProfiles is null)
        {
            _bshProfiles = loaded;
            _bshProfileStamp++;
        }
        return loaded;
    }

    private static HoleShaftFitProfile? BushingProfileFor(
        IReadOnlyList<HoleShaftFitProfile> profiles, string? reference)
    {
        // An unparsable reference gives null; otherwise both id and version must match.
        var parsed = HoleShaftFitReference.Parse(reference);
        return parsed is null ? null : profiles.FirstOrDefault(p => p.Id == parsed.Id && p.Version == parsed.Version);
    }

    /// <summary>
    /// Returns a cached model with Pending false. Otherwise it returns the last model, which may be
    /// null or belong to older values, with Pending true, after ensuring a run for the current
    /// values is going.
    /// </summary>
    private (BushingEvaluation? Model, bool Pending) BushingResultFor(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var raw = BushingRawInputs();
        var cached = BushingCachedEvaluation(values, raw);
        if (cached is not null)
        {
            _bshLastEvaluation = cached;
            return (cached, false);
        }

        // Identifies the running task only; unlike BushingEvalKey it omits the service flag, and
        // the result is cached under BushingEvalKey.
        var key = TorviNia.Core.Templates.BushingParameterResolver.Canonical(values, raw) + "|j01="
            + _bshProfileStamp.ToString(CultureInfo.InvariantCulture);
        // The same key already running is not restarted; with no open panel nothing starts.
        if (key != _bshEvalKey && _bshPanel is { } vm)
        {
            _bshEvalCancel?.Cancel();
            var cancel = _bshEvalCancel = new System.Threading.CancellationTokenSource();
            _bshEvalKey = key;
            // Copied so edits made during the run do not change what is evaluated.
            var frozen = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _bshEvaluation = EvaluateBushingInBackgroundAsync(vm, frozen, raw, key, cancel.Token);
        }
        return (_bshLastEvaluation, true);
    }

    internal bool BushingEvaluating => _bshEvalKey is not null && _bshEvaluation is { IsCompleted: false };

    /// <summary>
    /// Commits only if not cancelled and still current (same panel, key and project owner): it
    /// caches the model, clears the key and refreshes resolution, panel and viewport.
    /// </summary>
    private async Task EvaluateBushingInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        Dictionary<string, string> raw,
        string key,
        CancellationToken token)
    {
        var owner = CadProjectOwner;
        try
        {
            var profiles = await BushingProfilesAsync(token);
            var model = await BushingEvaluator.EvaluateAsync(
                BushingInputsFor(values, raw.Count == 0 ? null : raw, profiles), token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _bshPanel)
                || _bshEvalKey != key || owner != CadProjectOwner) return;
            RememberBushingEvaluation(BushingEvalKey(values, raw.Count == 0 ? null : raw), model);
            _bshLastEvaluation = model;
            _bshEvalKey = null;
            vm.RefreshResolution(); RefreshBushingPanel(); RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Failures are reported only while this run is still current.
            if (!ReferenceEquals(vm, _bshPanel) || _bshEvalKey != key) return;
            _bshEvalKey = null;
            vm.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// With no errors there is nothing to fix and nothing pending; a matching cached list is
    /// returned as is; otherwise a search starts and an empty pending list is returned.
    /// </summary>
    private (IReadOnlyList<(int Index, BushingFix Fix)> Fixes, bool Pending)
        BushingFixesFor(
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
            BushingEvaluation model)
    {
        if (!model.Errors.Any()) return (Array.Empty<(int, BushingFix)>(), false);
        // Keyed without raw inputs, unlike the evaluation lookup.
        var key = BushingEvalKey(values, null);
        if (_bshFixes is { } cached && cached.Key == key) return (cached.Fixes, false);
        if (_bshPanel is { } vm && (_bshFixCancel is null || _bshFixKey != key))
        {
            _bshFixCancel?.Cancel();
            var cancel = _bshFixCancel = new System.Threading.CancellationTokenSource();
            _bshFixKey = key;
            _bshFixTask = FindBushingFixesAsync(vm, model, key, cancel.Token);
        }
        return (Array.Empty<(int, BushingFix)>(), true);
    }

    /// <summary>
    /// On the thread pool, takes up to three fixes for each of the first three errors, nine at
    /// most; each index is the error's position in that shortened list.
    /// </summary>
    private async Task FindBushingFixesAsync(
        TemplateSettingsViewModel vm, BushingEvaluation model, string key, CancellationToken token)
    {
        var owner = CadProjectOwner;
        try
        {
            var found = await Task.Run(() =>
            {
                var result = new List<(int, BushingFix)>();
                var ranked = model.Errors.Take(3).ToList();
                for (var i = 0; i < ranked.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var yielded = 0;
                    foreach (var fix in BushingFixes.For(model, ranked[i]))
                    {
                        if (yielded >= 3) break;
                        // A fix whose action equals one already taken is skipped and does not
                        // count toward three; e.g. error 0 yields A, B, C and error 1 yields B, D,
                        // so B is skipped and D gets index 1.
                        if (result.Any(x => BushingFixAction(x.Item2) == BushingFixAction(fix))) continue;
                        result.Add((i, fix));
                        yielded++;
                    }
                }
                return (IReadOnlyList<(int, BushingFix)>)result;
            }, token);
            // A cancelled or superseded search leaves state to the newer one.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _bshPanel) || _bshFixKey != key) return;
            // Project changed: nothing is cached, and clearing key and token lets the next call
            // search again.
            if (owner != CadProjectOwner)
            {
                _bshFixCancel = null;
                _bshFixKey = null;
                RefreshBushingPanel();
                return;
            }
            _bshFixes = (key, found);
            _bshFixCancel = null;
            RefreshBushingPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // A failed current search caches an empty list, so the same key is not searched again.
            if (!ReferenceEquals(vm, _bshPanel) || _bshFixKey != key) return;
            _bshFixes = (key, Array.Empty<(int, BushingFix)>());
            _bshFixCancel = null;
            RefreshBushingPanel();
        }
    }

    /// <summary>
    /// Uses the bushing-specific message key when it resolves to non-empty text, otherwise the
    /// generic invalid-state key.
    /// </summary>
    private static string BushingFailureKey =>
        Brinelor.Desktop.App.Services.TemplateUiText.Resolve(
            "Design.Bushing.Host.MeshFailed", "") is { Length: > 0 }
            ? "Design.Bushing.Host.MeshFailed"
            : "Error.Detail.InvalidState";

    private static void BshStatus(TemplateSettingsViewModel vm, string key,
        params object?[] arguments)
    {
        // The text is formatted later inside the delegate, so the arguments are copied to keep
        // later changes to the caller's array out of it.
        var frozen = arguments.ToArray();
        vm.SetLocalizedStatus(() => BshF(key, frozen));
    }
}
