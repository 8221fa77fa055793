/*
 * Supports the split-collar editing mode of the CAD editor. It re-anchors the preview, decides
 * whether a selection change or navigation may leave the edit, asks the user how to leave a
 * pending edit, resolves panel parameters quickly, and evaluates designs in the background behind
 * a small cache. Cache entries and in-flight work are keyed by a canonical string built from the
 * values. A background result that arrives late is dropped when the panel, key or project owner
 * has changed since it started. The leave flows stop any running build before prompting, then
 * finish, discard and close, or keep editing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Passed as EditSession to every re-prepare of the preview.
    /// </summary>
    private Guid _sclEditSession;
    private CadVector3 _sclOrigin;
    /// <summary>
    /// Latest prepared candidate; re-anchoring does nothing while it is null.
    /// </summary>
    private SplitCollarCandidate? _sclCandidate;
    private TemplateBuildTicket? _sclTicket;
    /// <summary>
    /// Cancels the previous background evaluation when a different key needs one.
    /// </summary>
    private CancellationTokenSource? _sclEvalCancel;
    /// <summary>
    /// Key of the evaluation in flight; null when none is pending, so a later cache miss may start
    /// a new one.
    /// </summary>
    private string? _sclEvalKey;

    /// <summary>
    /// Re-prepares the current values against the edit's revision. If nothing moved on during the
    /// await, it swaps in the refreshed candidate, accepts it as a new build and shows it.
    /// </summary>
    private async Task ReanchorSplitCollarPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _sclResult;
        if (result is null || _sclCandidate is null || !edit.CanUseCurrentResult) return;
        try
        {
            var values = SplitCollarValues();
            var refreshed = await _session.PrepareSplitCollarAsync(new(
                edit.InstanceId, values, edit.Revision)
            {
                SuiteName = _sclName,
                MemberNames = SplitCollarMemberNames(values),
                Origin = _sclOrigin,
                PreviewMembers = _sclMembers,
                EditSession = _sclEditSession,
            }, CancellationToken.None);
            // Awaiting lets the edit be replaced or applied, or the result be swapped, meanwhile;
            // the captured result is compared by reference so a stale refresh is discarded.
            if (edit != _sclEdit || edit.IsApplied || !ReferenceEquals(result, _sclResult) || refreshed.Document is null)
                return;
            _sclCandidate = refreshed;
            _sclResult = refreshed.Instance;
            _sclMembers = refreshed.Members;
            // The build ticket is keyed by the hash of the same values that were prepared, and is
            // kept so later code can refer to this accepted build.
            var ticket = edit.BeginBuild(CadTemplateInstance.Hash(values)).Ticket;
            edit.TryAccept(ticket, refreshed.Instance, true, new TemplateResultCapabilities(true, true));
            _sclTicket = ticket;
            _session.ShowPartSetPreview(refreshed.Instance, refreshed.Document);
        }
        catch (Exception exception) when (exception is InvalidOperationException or
            InvalidDataException)
        {
            // Failures of an edit that is no longer current are ignored.
            if (edit != _sclEdit) return;
            _sclPanel?.SetFailureStatus(exception, true);
        }
    }

    /// <summary>
    /// Returns true when the selection change may go ahead. With no edit it passes; if every item
    /// belongs to the collar it stays in the edit; an unapplied edit blocks; an outputtable one
    /// closes; otherwise it prompts asynchronously and refuses for now.
    /// </summary>
    internal bool TryLeaveSplitCollarForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_sclEdit is not { } edit) return true;
        // An empty collection skips this branch and falls through to the edit-state checks;
        // _sclItemIds maps role to item id, so the role is found by reverse lookup.
        if (itemIds.Count > 0 && itemIds.All(_sclItemIds.ContainsValue))
        {
            if (itemIds.Count == 1)
                _sclSelectedRole = _sclItemIds.First(p => p.Value == itemIds.First()).Key;
            // Posted to the UI dispatcher so the refresh runs after the current call, not inside
            // it.
            if (_sclPanel is not null) Dispatcher.UIThread.Post(RefreshSplitCollarPanel);
            return true;
        }
        if (!edit.IsApplied)
        {
            SclStatus(_sclPanel, "Design.SplitCollar.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            CloseSplitCollar();
            return true;
        }
        // Not awaited: returning false cancels this selection, and the dialog reselects the
        // targets itself if the user leaves.
        AskLeaveSplitCollarAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveSplitCollarAsync(Guid[] targetItems)
    {
        if (_sclEdit is not { } edit) return;
        // Discard is always offered; finish is added only when it can succeed.
        List<(string, string, string)> options = [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")];
        if (SplitCollarCanFinishThenLeave(edit))
            options.Add(("finish", SclF("Design.SplitCollar.Host.FinishAnd", SclT("Design.SplitCollar.Target.Switch")), "soft"));
        // Invalidates a running build so it cannot land while the dialog is open.
        StopSplitCollarBuildForAsk(edit);
        var choice = await AskSplitCollarAsync(SclT("Design.SplitCollar.PendingTitle"),
            SclT("Design.SplitCollar.Host.SwitchBody"),
            "continue", CadTexts["Template.Host.ContinueFix"], options);
        // If another edit replaced this one during the dialog, the answer is dropped; "continue"
        // or no answer also does nothing.
        if (edit != _sclEdit) return;
        if (choice == "finish")
        {
            await FinishSplitCollarAsync();
            // Finishing can leave the edit open, so the targets are selected only once it has
            // actually closed.
            if (_sclEdit is null)
                SelectAfterSplitCollarLeave(targetItems);
        }
        else if (choice == "discard")
        {
            CloseSplitCollar();
            SelectAfterSplitCollarLeave(targetItems);
        }
    }

    /// <summary>
    /// Finishing is allowed only for an applied edit with a valid panel resolution, no draft
    /// errors, no deferred drafts, a state other than Invalid and no lock block.
    /// </summary>
    private bool SplitCollarCanFinishThenLeave(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
        edit.IsApplied
        && _sclPanel?.Resolution is { IsValid: true }
        && edit.DraftErrors.Count == 0
        && _sclDeferredDrafts.Count == 0
        && edit.State != TemplateEditState.Invalid
        && _sclLockBlock is null;

    private void StopSplitCollarBuildForAsk(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (edit.State != TemplateEditState.Building) return;
        edit.Invalidate();
        if (_sclPanel is { } panel) panel.IsBuilding = false;
    }

    private void SelectAfterSplitCollarLeave(Guid[] targetItems)
    {
        // Selects the targets only if every one still exists in the session; otherwise the
        // selection is cleared.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else
            ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Returns true when navigation to target may proceed. Edits that can output, or that have no
    /// panel, are closed without asking.
    /// </summary>
    private async Task<bool> LeaveSplitCollarAsync(string target)
    {
        if (_sclEdit is { CanOutput: false } edit && _sclPanel is not null)
        {
            var vanishBody = CadTexts.Format("Template.Host.LeaveBody", _sclName, TemplatePendingText(edit),
                edit.Committed is { } kept ? SclF("Design.SplitCollar.Kept", kept.ResultVersion) : CadTexts["Template.Host.Kept.FirstPreview"],
                target);
            List<(string, string, string)> options = [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")];
            if (SplitCollarCanFinishThenLeave(edit))
                options.Add(("finish", SclF("Design.SplitCollar.Host.FinishAnd", target), "soft"));
            StopSplitCollarBuildForAsk(edit);
            string? choice = await AskSplitCollarAsync(SclT("Design.SplitCollar.PendingTitle"), vanishBody,
                "continue", CadTexts["Template.Host.ContinueFix"], options);
            // If the edit changed during the dialog, leaving counts as done only when no edit
            // remains.
            if (edit != _sclEdit) return _sclEdit is null;
            if (choice == "finish") { await FinishSplitCollarAsync(); return _sclEdit is null; }
            // Any other answer, including "continue" or null, keeps editing.
            if (choice != "discard") return false;
        }
        CloseSplitCollar();
        return true;
    }

    /// <summary>
    /// Maps a tab id to a field group, for example "fit" to "fast"; unknown tabs fall back to
    /// "bore".
    /// </summary>
    private static string SplitCollarTabGroup(string tab) => tab switch
    {
        "fit" => "fast",
        "out" => "out",
        _ => "bore",
    };

    /// <summary>
    /// Explicit fields map first, then the definition's place unless it is "proc"; anything else
    /// keeps the current group.
    /// </summary>
    private static string SplitCollarFieldGroup(string field, string current) => field switch
    {
        "output.pose" => "out",
        "shaft.enabled" or "shaft.inProduct" or "shaft.source" => "shaft",
        "install.dir" or "evaluation.target" => "fast",
        _ when SplitCollarTemplateDefinition.FieldPlace(field) is { } place && place.Item2 != "proc" => place.Item2,
        _ => current,
    };

    private void SplitCollarPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Reacts only to SelectedTab changes raised by the current panel.
        if (args.PropertyName != "SelectedTab" || sender != _sclPanel || _sclPanel?.SelectedTab is not { } tab)
            return;
        _sclLastFieldGroup = SplitCollarTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    internal string? SplitCollarAutoGroup => _sclLastFieldGroup;

    /// <summary>
    /// Resolves without waiting for a new evaluation. All fields start inactive with their
    /// definition ranges. Missing parameters or structural issues return the validator's issues;
    /// otherwise visible keys are activated and only an already cached evaluation supplies issues.
    /// </summary>
    private TemplateParameterResolution SplitCollarResolveQuick(IReadOnlyDictionary<string, TemplateParameterValue> panel)
    {
        var raw = new Dictionary<string, TemplateParameterValue>(panel, StringComparer.Ordinal);
        var definition = SplitCollarTemplateDefinition.Definition;
        var fields = definition.Parameters.ToDictionary(p => p.Id, p =>
            new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var validation = TemplateParameterValidator.Validate(definition, raw).Issues;
        var noReasons = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
        // "finite" issues on number keys are tolerated here and left to evaluation.
        if (definition.Parameters.Any(p => !raw.ContainsKey(p.Id)) ||
            validation.Any(i => i.Code is "allowlist" or "unknown" or "type"
                || i.Code == "finite" && !SplitCollarTemplateDefinition.NumberKeys.Contains(i.ParameterId)))
            return new(raw, fields, validation.ToArray(), noReasons);
        var values = SplitCollarFromPanel(raw);
        foreach (var key in SplitCollarVisibleKeys(values))
            if (fields.TryGetValue(key, out var field)) fields[key] = field with { IsActive = true };
        var model = SplitCollarCachedEvaluation(values);
        // A cache miss yields no issues, and nothing is started from here.
        if (model is null)
            return new(raw, fields, [], noReasons);
        return new(raw, fields, [.. SplitCollarValidation(model)], noReasons);
    }

    /// <summary>
    /// Numeric active keys come first, then fixed keys. Shaft source and note appear only when
    /// either shaft flag is set (each defaults to false), and install.dir is hidden when IsS02
    /// holds.
    /// </summary>
    internal static IEnumerable<string> SplitCollarVisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        foreach (var key in SplitCollarParameterResolver.ActiveKeys(values))
            if (SplitCollarTemplateDefinition.IsNumber(key))
                yield return key;
        yield return "structure";
        yield return "fit.deltaView";
        yield return "shaft.enabled";
        yield return "shaft.inProduct";
        if (SplitCollarParameterResolver.Flag(values, "shaft.enabled", false)
            || SplitCollarParameterResolver.Flag(values, "shaft.inProduct", false))
        {
            yield return "shaft.source";
            yield return "shaft.note";
        }
        yield return "evaluation.target";
        if (!SplitCollarParameterResolver.IsS02(values))
            yield return "install.dir";
        yield return "process.material";
        yield return "output.pose";
        foreach (var key in SplitCollarSettingsPresentation.SpecEditableKeys)
            yield return key;
        foreach (var key in SplitCollarTemplateDefinition.RecordTextKeys)
            yield return key;
    }

    /// <summary>
    /// An empty raw map is treated as null, so empty and absent raw inputs give the same inputs.
    /// </summary>
    private static SplitCollarInputs SplitCollarInputsFor(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw) =>
        SplitCollarInputs.Of(values, raw is { Count: > 0 } ? raw : null);

    /// <summary>
    /// Same empty-to-null rule, so both forms share a cache key.
    /// </summary>
    private static string SplitCollarEvalKey(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw) =>
        SplitCollarParameterResolver.Canonical(values, raw is { Count: > 0 } ? raw : null);

    /// <summary>
    /// FIFO cache capped at 24 keys. Updating an existing key keeps its queue position. Adding a
    /// 25th distinct key makes the count 25, which is over 24, so the oldest key is removed.
    /// </summary>
    private void RememberSplitCollarEvaluation(string key, SplitCollarEvaluation model)
    {
        if (!_sclEvalCache.ContainsKey(key))
            _sclEvalOrder.Enqueue(key);
        _sclEvalCache[key] = model;
        while (_sclEvalOrder.Count > 24 && _sclEvalOrder.TryDequeue(out var oldest))
            _sclEvalCache.Remove(oldest);
    }

    internal SplitCollarEvaluation? SplitCollarCachedEvaluation(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null) =>
        _sclEvalCache.GetValueOrDefault(SplitCollarEvalKey(values, raw));

    /// <summary>
    /// A cache hit returns the model as not pending. A miss returns the last evaluation, which may
    /// belong to other values or be null, as pending, and starts a background run.
    /// </summary>
    private (SplitCollarEvaluation? Model, bool Pending) SplitCollarResultFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var raw = SplitCollarRawInputs();
        if (SplitCollarCachedEvaluation(values, raw) is { } cached)
        {
            _sclLastEvaluation = cached;
            return (cached, false);
        }
        var key = SplitCollarEvalKey(values, raw);
        // Reuses the run already in flight for the same key; without a panel nothing is started.
        if (key != _sclEvalKey && _sclPanel is { } panel)
        {
            _sclEvalCancel?.Cancel();
            var cancel = _sclEvalCancel = new CancellationTokenSource();
            _sclEvalKey = key;
            // Copied so later changes to the caller's dictionary cannot reach the background
            // evaluation.
            var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _sclEvaluation = EvaluateSplitCollarInBackgroundAsync(panel, copy, raw, key, cancel.Token);
        }
        return (_sclLastEvaluation, true);
    }

    internal bool SplitCollarEvaluating => _sclEvalKey is not null && _sclEvaluation is { IsCompleted: false };

    private async Task EvaluateSplitCollarInBackgroundAsync(TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values, Dictionary<string, string>? raw, string key, CancellationToken token)
    {
        // Captured to detect a project switch while evaluating.
        var owner = CadProjectOwner;
        try
        {
            var model = await TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluator.EvaluateAsync(
                SplitCollarInputsFor(values, raw), token);
            // Drops the result if it was cancelled or superseded, or if the panel or project owner
            // changed.
            if (token.IsCancellationRequested || vm != _sclPanel || _sclEvalKey != key
                || owner != CadProjectOwner) return;
            RememberSplitCollarEvaluation(SplitCollarEvalKey(values, raw), model);
            _sclLastEvaluation = model;
            // Clears the in-flight marker before refreshing the panel, resolution and viewport.
            _sclEvalKey = null;
            vm.RefreshResolution();
            RefreshSplitCollarPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is InvalidOperationException or
            InvalidDataException or ArgumentException)
        {
            // Only the current run reports failure; clearing the key lets the same values be
            // retried.
            if (vm != _sclPanel || _sclEvalKey != key) return;
            _sclEvalKey = null;
            vm.SetFailureStatus(exception, false);
        }
    }

    /// <summary>
    /// Fixes are sought only when the model has errors, keyed without raw inputs. A matching cached
    /// result is returned; otherwise a search starts if none is running or its key differs, and an
    /// empty list is returned as still searching.
    /// </summary>
    private (IReadOnlyList<(int Index, SplitCollarFix Fix)>? Fixes, bool Searching) SplitCollarFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values, SplitCollarEvaluation model)
    {
        if (!model.Errors.Any()) return ([], false);
        var key = SplitCollarEvalKey(values, null);
        if (_sclFixes is { Key: var cached } && cached == key) return (_sclFixes.Value.Items, false);
        if (_sclPanel is not null && (_sclFixCancel is null || _sclFixKey != key))
        {
            _sclFixCancel?.Cancel();
            _sclFixCancel = new CancellationTokenSource();
            _sclFixKey = key;
            _sclFixTask = FindSplitCollarFixesAsync(_sclPanel, model, key, _sclFixCancel.Token);
        }
        return ([], true);
    }
}
