/*
 * Supports the CAD editor's light-hook template: it finds suggested parameter fixes in the
 * background, picks the item the light-hook dimension overlay targets, and picks the banner text
 * for that overlay. LightHookFixesFor is the synchronous entry point. It returns the cached fixes
 * when the parameter key matches; otherwise it starts FindLightHookFixesAsync and reports
 * NeedsRefresh. That search stores its result in _lhkFixes and refreshes the panel, but only if
 * its key is still the one recorded in _lhkFixKey. WaitLightHookBackgroundAsync lets callers wait
 * until the evaluation, fix and style tasks stop changing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.AvaloniaUI;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.AiCad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Tray, stand, nameplate and box edit sessions; LightHookDimensionTarget treats any non-null
    /// one as an open editor that suppresses the light-hook dimension target.
    /// </summary>
    private TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? _trayEdit;
    private TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? _standEdit;
    /// <summary>
    /// Parameter key of the fix search currently running; a finished search whose key no longer
    /// matches discards its result.
    /// </summary>
    private string? _lhkFixKey;
    private TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadTemplateInstance>? _nameplateEdit;
    private TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? _boxEdit;

    /// <summary>
    /// Returns empty lists with NeedsRefresh true while a search is pending, so the caller shows
    /// nothing yet and asks again after RefreshLightHookPanel runs.
    /// </summary>
    private (IReadOnlyList<LightHookFix> Fixes, IReadOnlyList<LightHookFix> NoteFixes, bool NeedsRefresh) LightHookFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        LightHookModel model)
    {
        // When no context or note can generate fixes, no search is started and there is nothing to
        // wait for.
        if (!model.Contexts.Any(c => c.FixGen is not null)
            && !model.Notes.Any(n => n.FixGen is not null))
        {
            return ([], [], false);
        }

        string key = LightHookParameterResolver.InputKey(values);
        if (_lhkFixes is { } cached && cached.Key == key)
        {
            return (cached.Fixes, cached.Exceptional, false);
        }

        // Starts a new search only if no search is running or the running one is for a different
        // key, so repeated calls with the same values do not restart it.
        if (_lhkPanel is { } vm && (_lhkFixCancel is null || _lhkFixKey != key))
        {
            // Cancels the outdated search before replacing its token source; that search then
            // exits without touching the cache.
            _lhkFixCancel?.Cancel();
            CancellationTokenSource cts = _lhkFixCancel = new();
            _lhkFixKey = key;
            // Copies the values so the background thread does not read a dictionary the caller may
            // later change.
            Dictionary<string, TemplateParameterValue> snapshot = values.ToDictionary(
                p => p.Key,
                p => p.Value,
                StringComparer.Ordinal);
            _lhkFixTask = FindLightHookFixesAsync(vm, snapshot, model, key, cts.Token);
        }

        return ([], [], true);
    }

    private async Task FindLightHookFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        LightHookModel model,
        string key,
        CancellationToken token)
    {
        // Runs on the thread pool; the cancellation token is passed to both Task.Run and the
        // resolver.
        try
        {
            (IReadOnlyList<LightHookFix> Fixes, IReadOnlyList<LightHookFix> NoteFixes) result =
                await Task.Run(() =>
                    {
                        List<LightHookFix> fixes = [];
                        for (int index = 0; index < model.Issues.Count && fixes.Count < 3; index++)
                        {
                            foreach (LightHookFix fix in LightHookParameterResolver.Fixes(
                                         values,
                                         model,
                                         index,
                                         token))
                            {
                                // Removes fixes with a duplicate Action, keeping the first one
                                // found, which comes from the lower issue index.
                                if (!fixes.Any(x => x.Action == fix.Action))
                                {
                                    fixes.Add(fix);
                                }
                            }
                        }

                        List<LightHookFix> noteFixes = [];
                        for (int noteIndex = 0; noteIndex < model.Notes.Count; noteIndex++)
                        {
                            if (model.Notes[noteIndex].FixGen is null)
                            {
                                continue;
                            }

                            foreach (LightHookFix fix in LightHookParameterResolver.NoteFixes(
                                         values,
                                         model,
                                         noteIndex,
                                         token))
                            {
                                // A note fix is dropped if its Action duplicates an earlier note
                                // fix or any issue fix, even one beyond the three later kept.
                                if (!noteFixes.Any(x => x.Action == fix.Action)
                                    && !fixes.Any(x => x.Action == fix.Action))
                                {
                                    noteFixes.Add(fix);
                                }
                            }
                        }

                        List<LightHookFix> insufficient = [];
                        // Example: issue 0 yields A and B and issue 1 yields C and D, so the loop
                        // stops with four fixes and only A, B and C are kept.
                        insufficient.AddRange(fixes.Take(3));
                        return ((IReadOnlyList<LightHookFix>)[.. insufficient], (IReadOnlyList<LightHookFix>)noteFixes);
                    },
                    token);
            // Discards the result if it was cancelled, the panel was replaced, or a newer key was
            // requested while it ran.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _lhkPanel) || _lhkFixKey != key)
            {
                return;
            }

            _lhkFixes = (key, result.Fixes, result.NoteFixes);
            // Clearing the token source lets the next call with a different key start a search
            // without cancelling anything.
            _lhkFixCancel = null;
            RefreshLightHookPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Each pass waits for all three tasks, then checks whether any was replaced in the meantime;
    /// after eight passes it returns even if they keep changing.
    /// </summary>
    internal async Task WaitLightHookBackgroundAsync()
    {
        for (int pass = 0; pass < 8; pass++)
        {
            Task evaluation = _lhkEvaluation;
            Task fixes = _lhkFixTask;
            Task styles = _lhkStyleWarm;
            // The empty continuation absorbs faults and cancellations, so waiting never throws
            // because of a background task.
            await Task.WhenAll(evaluation, fixes, styles).ContinueWith(_ => { }, TaskScheduler.Default);
            await Task.Yield();
            if (ReferenceEquals(evaluation, _lhkEvaluation)
                && ReferenceEquals(fixes, _lhkFixTask)
                && ReferenceEquals(styles, _lhkStyleWarm))
            {
                return;
            }
        }
    }
    private static ViewportDimensionGroupOption[] LightHookDimensionGroups =>
        DimensionGroups(
            "lighthook",
            ("auto", "Template.Dim.Group.AutoShort"),
            ("overall", "LightHook.Dim.Group.Overall"),
            ("item", "LightHook.Dim.Group.Item"),
            ("struct", "LightHook.Dim.Group.Struct"),
            ("mount", "LightHook.Dim.Group.Mount"));

    /// <summary>
    /// While editing a light hook, the target is the edited item. Otherwise it is the single
    /// selected item, but only if no other template editor is open and that item's part set uses
    /// the light-hook template; in every other case it is null.
    /// </summary>
    private Guid? LightHookDimensionTarget() =>
        _lhkEdit is not null
            ? _lhkItemId
            : _pcoEdit is null
            && _plqEdit is null
            && _hpdEdit is null
            && _pfrEdit is null
            && _ffgEdit is null
            && _pclEdit is null
            && _plnEdit is null
            && _pltEdit is null
            && _shwEdit is null
            && _tcapEdit is null
            && _kplEdit is null
            && _bgcEdit is null
            && _tbrEdit is null
            && _srkEdit is null
            && _sdhEdit is null
            && _hphEdit is null
            && _windEdit is null
            && _clipEdit is null
            && _standEdit is null
            && _lidEdit is null
            && _penEdit is null
            && _trayEdit is null
            && _boxEdit is null
            && _doorEdit is null
            && _labelEdit is null
            && _deskEdit is null
            && _nameplateEdit is null
            && _selectedDesignItemIds is [{ } id]
            && _session.FindPartSetByItem(id, true)?.Instance.TemplateId
                == "home-hardware.light-hook"
                ? id
                : null;

    /// <summary>
    /// In path view the item group is used; otherwise the last field group. With no light-hook
    /// edit, the overall group is used.
    /// </summary>
    private string LightHookAutoGroup =>
        _lhkEdit is not null
            ? _lhkViewMode == "path" ? "item" : _lhkLastFieldGroup
            : "overall";

    private string? LightHookDimensionBanner()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? session = _lhkEdit;
        // No banner is shown when there is no edit session or its current result is usable; a
        // conflict takes priority over the building state.
        if (session is null || session.CanUseCurrentResult)
        {
            return null;
        }

        if (_lhkDiagnostic.HasValue)
        {
            return CadTexts["LightHook.Dim.Banner.Conflict"];
        }

        if (session.State == TemplateEditState.Building)
        {
            return CadTexts["LightHook.Dim.Banner.Building"];
        }

        CadPartSetTemplateInstance? committed = session.Committed;
        // Falls back to the committed instance, naming its ResultVersion; without one it shows the
        // preview banner only when a result exists.
        return committed is null
            ? _lhkResult is null
                ? null
                : CadTexts["LightHook.Dim.Banner.Preview"]
            : CadTexts.Format(
                "LightHook.Dim.Banner.Committed",
                committed.ResultVersion);
    }
}
