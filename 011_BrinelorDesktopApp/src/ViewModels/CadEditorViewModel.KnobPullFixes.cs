/*
 * Supplies the knob pull panel's KnobPullFix lists without blocking the UI thread.
 * KnobPullFixesFor answers from _kplFixes when its key equals the current input key. Otherwise it
 * starts FindKnobPullFixesAsync once per key and reports Searching. The background search stores
 * its result together with its key and refreshes the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Input key of the search that is in flight. A search that finishes after this key has changed
    /// is discarded.
    /// </summary>
    private string? _kplFixKey;

    /// <summary>
    /// Fix candidates for the issues block (All: 019 Fixes of every issue) and for the tips block
    /// (Shown: NoteFixes of the notes that carry a generator), searched off the UI thread as
    /// HeadphoneStandFixesFor does; while a search runs both lists are empty and Searching is set.
    /// </summary>
    private (IReadOnlyList<KnobPullFix> All, IReadOnlyList<KnobPullFix> Shown, bool Searching) KnobPullFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel model)
    {
        // With no issues and no note carrying FixGen there is nothing to search, so no task is
        // started.
        if (model.Issues.Count == 0 && !model.Notes.Any(n => n.FixGen is not null))
            return ([], [], false);
        var key = KnobPullParameterResolver.InputKey(values);
        if (_kplFixes is { } stored && stored.Key == key)
        {
            var noteCodes = model.Notes.Select(n => n.Code).ToHashSet(StringComparer.Ordinal);
            // Split of the stored list: for notes {N1}, an entry with IssueCode N1 goes to Shown,
            // while entries with code I3 or a null code go to All.
            return (stored.Fixes.Where(f => f.IssueCode is null || !noteCodes.Contains(f.IssueCode)).ToArray(),
                stored.Fixes.Where(f => f.IssueCode is not null && noteCodes.Contains(f.IssueCode)).ToArray(), false);
        }
        // A search starts only while a panel is open, and only when none is running or the running
        // one is for another key. Repeated calls for the same key while it runs just report
        // Searching.
        if (_kplPanel is { } panel && (_kplFixCancel is null || _kplFixKey != key))
        {
            _kplFixCancel?.Cancel();
            var cts = _kplFixCancel = new CancellationTokenSource();
            _kplFixKey = key;
            // The values are copied into a new dictionary so that later edits to the caller's
            // dictionary do not reach the background search.
            var snap = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _kplFixTask = FindKnobPullFixesAsync(panel, snap, model, key, cts.Token);
        }
        return ([], [], true);
    }

    private async Task FindKnobPullFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        KnobPullModel model,
        string key,
        CancellationToken token)
    {
        try
        {
            // Issue entries come first and note entries after them, each in index order. The token
            // reaches Task.Run and every resolver call.
            var found = await Task.Run(() =>
            {
                var list = new List<KnobPullFix>();
                for (var i = 0; i < model.Issues.Count; i++)
                    list.AddRange(KnobPullParameterResolver.Fixes(values, model, i, token));
                for (var i = 0; i < model.Notes.Count; i++)
                    list.AddRange(KnobPullParameterResolver.NoteFixes(values, model, i, token));
                return (IReadOnlyList<KnobPullFix>)list;
            }, token);
            // The result is dropped if this search was cancelled, if the panel was replaced, or if
            // a newer key was requested in the meantime.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _kplPanel) || _kplFixKey != key)
                return;
            _kplFixes = (key, found);
            // With the source cleared, a later call for this key starts a new search if _kplFixes
            // no longer holds it, instead of waiting on a finished one.
            _kplFixCancel = null;
            RefreshKnobPullPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }
}
