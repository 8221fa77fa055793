/*
 * Resolves bookmark template parameters and runs bookmark evaluation and fix searches in the
 * background, each request identified by a key built from the inputs and the current device.
 * BookmarkResultFor and BookmarkFixesFor answer at once, from a cache or from the last stored
 * result marked stale, and start a background task only when the key differs from the one already
 * in flight. The background methods store their result only if they are still the latest request
 * for the same panel and project owner, then refresh the panel. The remaining members expose this
 * state and the 2D bookmark session, and let callers wait for background work to settle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using Brinelor.Desktop.App.Services;
using AvContentColor = Avalonia.Media.Color;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Cancelled and replaced whenever BookmarkResultFor starts an evaluation for a new key.
    /// </summary>
    private System.Threading.CancellationTokenSource? _bmkEvalCancel;
    /// <summary>
    /// Key of the evaluation in flight, or null when none is pending; a finishing task whose key no
    /// longer matches has been superseded and drops its result.
    /// </summary>
    private string? _bmkEvalKey;
    /// <summary>
    /// Last completed evaluation, returned as stale while a newer one is still running.
    /// </summary>
    private TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluation? _bmkLastEvaluation;
    /// <summary>
    /// Fixes together with the key they were computed for; they are reused only while the current
    /// key matches.
    /// </summary>
    private (string Key, IReadOnlyList<TorviNia.Geometry.Templates.Bookmark.BookmarkFix> Fixes)? _bmkFixes;
    private System.Threading.CancellationTokenSource? _bmkFixCancel;
    private string? _bmkFixKey;
    private Bookmark2DSession? _bmk2d;
    private CookieCutter2DViewModel? _bmk2dView;
    /// <summary>
    /// Every field starts inactive, with the definition's bounds. Structurally bad input returns
    /// the validator's issues unchanged. Otherwise the visible keys are activated, and the
    /// validator's issues are replaced by those of the current model, or by none if no model exists
    /// yet.
    /// </summary>
    private TorviNia.Core.Templates.TemplateParameterResolution BookmarkResolveQuick(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // The copy keeps FillMissingSources from changing the caller's dictionary.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal);
        TorviNia.Core.Templates.BookmarkTemplateDefinition.FillMissingSources(copy);
        var definition = TorviNia.Core.Templates.BookmarkTemplateDefinition.Definition;
        var fields = definition.Parameters.ToDictionary(p => p.Id, p =>
            new TorviNia.Core.Templates.TemplateResolvedField(false, p.Minimum, p.Maximum),
            System.StringComparer.Ordinal);
        var issues = TorviNia.Core.Templates.TemplateParameterValidator.Validate(definition, copy).Issues;
        var hiddenBounds = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>());
        // Resolution stops here if a parameter is still missing or any issue has one of these
        // codes. A "finite" issue on a key listed in NumberKeys does not stop it.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id))
            || issues.Any(i => i.Code is "allowlist" or "unknown" or "type"
                || (i.Code == "finite"
                    && !TorviNia.Core.Templates.BookmarkTemplateDefinition.NumberKeys.Contains(i.ParameterId))))
        {
            return new TorviNia.Core.Templates.TemplateParameterResolution(
                copy, fields, issues.ToArray(), hiddenBounds);
        }
        foreach (var key in BookmarkVisibleKeys(copy))
        {
            // Keys without a definition field are skipped, and a key yielded twice is just
            // activated again.
            if (fields.TryGetValue(key, out var field))
                fields[key] = field with { IsActive = true };
        }
        var model = BookmarkCurrentModel(copy);
        if (model is null)
        {
            return new TorviNia.Core.Templates.TemplateParameterResolution(
                copy, fields, Array.Empty<TorviNia.Core.Templates.TemplateValidationIssue>(), hiddenBounds);
        }
        var merged = BookmarkValidation(model).ToArray();
        return new TorviNia.Core.Templates.TemplateParameterResolution(copy, fields, merged, hiddenBounds);
    }
    /// <summary>
    /// The resolver's active keys come first, then a fixed list that depends on style and flags.
    /// For example, with S01 set, names off, i.on false, no pg reference and no trace, the list
    /// continues style, b.end, hl.on, k.pol, lay, t1.on, t1.dir, i.on, pg.use, tr.use, out.pose,
    /// and then the evidence keys.
    /// </summary>
    private static IEnumerable<string> BookmarkVisibleKeys(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        foreach (var key in TorviNia.Core.Templates.BookmarkParameterResolver.ActiveKeys(values))
            yield return key;
        yield return "style";
        var s01 = TorviNia.Core.Templates.BookmarkParameterResolver.IsS01(values);
        if (s01)
        {
            yield return "b.end";
            yield return "hl.on";
        }
        else
        {
            yield return "q.sh";
            yield return "bd.on";
        }
        yield return "k.pol";
        yield return "lay";
        yield return "t1.on";
        if (TorviNia.Core.Templates.BookmarkParameterResolver.NameEnabled(values))
        {
            yield return "t1.s";
            yield return "t1.f";
            yield return "t1.am";
        }
        if (s01)
            yield return "t1.dir";
        yield return "i.on";
        if (TorviNia.Core.Templates.BookmarkParameterResolver.Flag(values, "i.on", false))
            yield return "i.src";
        var pgRef = TorviNia.Core.Templates.BookmarkParameterResolver.RefOn(values, "pg");
        yield return "pg.use";
        if (pgRef)
        {
            yield return "pg.show";
            yield return "pg.src";
        }
        yield return "tr.use";
        if (TorviNia.Core.Templates.BookmarkParameterResolver.Trace(values) is not null)
            yield return "tr.keep";
        yield return "out.pose";
        // Each evidence kind yields the record text keys prefixed with that kind and a dot; for
        // "pr", pr.mat comes before them.
        foreach (var kind in TorviNia.Core.Templates.BookmarkTemplateDefinition.EvidenceKinds)
        {
            if (kind == "pr")
                yield return "pr.mat";
            foreach (var key in TorviNia.Core.Templates.BookmarkTemplateDefinition.RecordTextKeys
                .Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
                yield return key;
        }
    }
    /// <summary>
    /// Returns the model and whether it is stale, meaning a background evaluation may still replace
    /// it.
    /// </summary>
    private (TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluation? Model, bool Stale)
        BookmarkResultFor(
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var device = BookmarkCurrentDevice();
        var synchronousInputs = BookmarkInputsCached(values);
        // Fast path: when the inputs and the evaluated result are both already cached, nothing is
        // started and the result is current.
        if (synchronousInputs is not null
            && TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluator.TryCached(
                synchronousInputs, device) is { } cached)
        {
            _bmkLastEvaluation = cached;
            return (cached, false);
        }
        // Without synchronous inputs, the key comes from the raw parameter values plus a "|text|"
        // marker and the device key; otherwise the evaluator's own cache key is used.
        var key = synchronousInputs is null
            ? TorviNia.Core.Templates.BookmarkParameterResolver.InputKey(values) + "|text|" + device.Key
            : TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluator.CacheKey(
                synchronousInputs, device);
        // A repeat call with the key already in flight starts nothing. Without a panel, no task
        // starts and the key stays unchanged, so a later call tries again.
        if (key != _bmkEvalKey)
        {
            var panel = _bmkPanel;
            if (panel is not null)
            {
                _bmkEvalCancel?.Cancel();
                var cancel = _bmkEvalCancel = new System.Threading.CancellationTokenSource();
                _bmkEvalKey = key;
                // Snapshot, so that later edits to the caller's values cannot change this run.
                var copy = values.ToDictionary(p => p.Key, p => p.Value,
                    System.StringComparer.Ordinal);
                _bmkEvaluation = EvaluateBookmarkInBackgroundAsync(
                    panel, copy, key, device, cancel.Token);
            }
        }
        return (_bmkLastEvaluation, true);
    }
    /// <summary>
    /// Gets the text, builds the inputs and evaluates, then publishes the result only if this is
    /// still the latest request.
    /// </summary>
    private async Task EvaluateBookmarkInBackgroundAsync(
        TemplateSettingsViewModel vm, Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        string key, TorviNia.Geometry.Templates.Bookmark.BookmarkDevice device,
        System.Threading.CancellationToken token)
    {
        // The owner is captured before any await, so a project switch during the work can be
        // detected afterwards.
        var owner = CadProjectOwner;
        try
        {
            var texts = await BookmarkTextAsync(values, token);
            var inputs = BookmarkInputsFor(values, texts);
            var model = await TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluator
                .EvaluateAsync(inputs, device, token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _bmkPanel) || _bmkEvalKey != key)
                return;
            var currentOwner = CadProjectOwner;
            // Result computed for a different project: the key is cleared so the next call starts
            // again, and the model is dropped.
            if (owner != currentOwner)
            {
                _bmkEvalKey = null;
                RefreshBookmarkPanel();
                return;
            }
            // The model is stored and the key cleared before the refresh calls, so anything they
            // read sees the new result and no pending request.
            _bmkLastEvaluation = model;
            _bmkEvalKey = null;
            vm.RefreshResolution();
            RefreshBookmarkPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A newer edit superseded this calculation.
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only the latest request reports a failure; clearing the key lets the same inputs be
            // retried later.
            if (!ReferenceEquals(vm, _bmkPanel) || _bmkEvalKey != key)
                return;
            _bmkEvalKey = null;
            vm.SetFailureStatus(exception, false);
        }
    }

    /// <summary>
    /// With no errors or warnings, the answer is an empty, non-stale list. Otherwise it returns
    /// cached fixes for a matching key, or an empty stale list while a search runs.
    /// </summary>
    private (IReadOnlyList<TorviNia.Geometry.Templates.Bookmark.BookmarkFix> Fixes, bool Stale)
        BookmarkFixesFor(
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
            TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluation model)
    {
        if (!model.Errors.Any() && !model.Warnings.Any())
            return (Array.Empty<TorviNia.Geometry.Templates.Bookmark.BookmarkFix>(), false);
        var device = BookmarkCurrentDevice();
        var synchronousInputs = BookmarkInputsCached(values);
        var key = synchronousInputs is null
            ? TorviNia.Core.Templates.BookmarkParameterResolver.InputKey(values) + "|"
              + device.Key
            : TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluator.CacheKey(
                synchronousInputs, device);
        if (_bmkFixes is { } cached && cached.Key == key)
            return (cached.Fixes, false);
        var panel = _bmkPanel;
        // A search starts if none has run yet or the key changed; after completion _bmkFixCancel
        // is null, so a cache miss for the same key starts again.
        if (panel is not null && (_bmkFixCancel is null || _bmkFixKey != key))
        {
            _bmkFixCancel?.Cancel();
            var cancel = _bmkFixCancel = new System.Threading.CancellationTokenSource();
            _bmkFixKey = key;
            var copy = values.ToDictionary(p => p.Key, p => p.Value,
                System.StringComparer.Ordinal);
            _bmkFixTask = FindBookmarkFixesAsync(panel, copy, model, key, device, cancel.Token);
        }
        return (Array.Empty<TorviNia.Geometry.Templates.Bookmark.BookmarkFix>(), true);
    }

    /// <summary>
    /// Searches for fixes on the thread pool, going through errors before warnings, and keeps at
    /// most four fixes whose actions differ.
    /// </summary>
    private async Task FindBookmarkFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluation model,
        string key,
        TorviNia.Geometry.Templates.Bookmark.BookmarkDevice device,
        System.Threading.CancellationToken token)
    {
        var owner = CadProjectOwner;
        try
        {
            var texts = await BookmarkTextAsync(values, token);
            var inputs = BookmarkInputsFor(values, texts);
            var fixes = await Task.Run(() =>
            {
                var collected = new List<TorviNia.Geometry.Templates.Bookmark.BookmarkFix>();
                foreach (var issue in model.Errors.Concat(model.Warnings))
                {
                    // The cap is checked only between issues, so one issue can push the list past
                    // four, and Take(4) trims it. For example, 3 fixes and then 3 new ones give 6;
                    // the loop stops, and the first 4 are kept.
                    if (collected.Count >= 4)
                        break;
                    foreach (var fix in TorviNia.Geometry.Templates.Bookmark.BookmarkFixes
                        .For(inputs, issue, device, token))
                    {
                        if (!collected.Any(x => BookmarkFixAction(x) == BookmarkFixAction(fix)))
                            collected.Add(fix);
                    }
                }

                var sanitized = new List<TorviNia.Geometry.Templates.Bookmark.BookmarkFix>();
                sanitized.AddRange(collected.Take(4));
                return (IReadOnlyList<TorviNia.Geometry.Templates.Bookmark.BookmarkFix>)sanitized;
            }, token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _bmkPanel) || _bmkFixKey != key)
                return;
            var currentOwner = CadProjectOwner;
            // Project switched: both fields are cleared so the next BookmarkFixesFor call starts a
            // fresh search.
            if (owner != currentOwner)
            {
                _bmkFixCancel = null;
                _bmkFixKey = null;
                RefreshBookmarkPanel();
                return;
            }
            // _bmkFixKey keeps this key, so later calls hit the cache at the key check instead of
            // starting again.
            _bmkFixes = (key, fixes);
            _bmkFixCancel = null;
            RefreshBookmarkPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Leave the shared fix-panel state belonging to the latest request.
        }
    }
    /// <summary>
    /// Uses the bookmark-specific text key when it resolves to non-empty text, and otherwise the
    /// generic invalid-state key.
    /// </summary>
    private static string BookmarkFailureKey =>
        TemplateUiText.Resolve("Design.Bookmark.Host.MeshFailed", "").Length > 0
            ? "Design.Bookmark.Host.MeshFailed"
            : "Error.Detail.InvalidState";
    /// <summary>
    /// The status text is built through a callback from a copy of the arguments. Keys with the
    /// "Design.Bookmark." prefix are formatted by BmkF, and all others by CadTexts.Format.
    /// </summary>
    private void BmkStatus(TemplateSettingsViewModel vm, string key, params object[] arguments)
    {
        var frozen = arguments.ToArray();
        vm.SetLocalizedStatus(() => key.StartsWith("Design.Bookmark.", StringComparison.Ordinal)
            ? BmkF(key, frozen)
            : CadTexts.Format(key, frozen));
    }

    /// <summary>
    /// -1 means there is no edit session.
    /// </summary>
    internal long BookmarkEditRevision => _bmkEdit?.Revision ?? -1L;
    internal bool BookmarkCanOutput => _bmkEdit?.CanOutput ?? false;
    internal TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluation? BookmarkLastEvaluation
        => _bmkLastEvaluation;
    internal void ApplyBookmarkTestSet(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
        => ApplyBookmarkSet(values);
    /// <summary>
    /// Each round waits for the current evaluation and fix tasks, ignoring how they ended, then
    /// yields so their continuations can start new tasks. It returns once neither field has
    /// changed, or after 8 rounds.
    /// </summary>
    internal async Task WaitBookmarkBackgroundAsync()
    {
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var evaluation = _bmkEvaluation;
            var fixes = _bmkFixTask;
            await Task.WhenAll(evaluation, fixes).ContinueWith(
                _ => { }, TaskScheduler.Default);
            await Task.Yield();
            if (ReferenceEquals(evaluation, _bmkEvaluation)
                && ReferenceEquals(fixes, _bmkFixTask))
                return;
        }
    }

    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public CookieCutter2DViewModel Bookmark2D => _bmk2dView ??= CreateBookmark2DView();
    internal bool HasBookmark2DSession => _bmk2d is not null;
    internal long? Bookmark2DSessionId => _bmk2d?.Ck;
    internal IReadOnlyList<TorviNia.Core.Templates.CookieCutterItem>? Bookmark2DItems => _bmk2d?.Items;
    internal CookieCutterCanvasTool? Bookmark2DTool => _bmk2d?.Tool;
    /// <summary>
    /// Selection, node, and the sizes of the session's Hist and Fut lists; nulls and zeros when
    /// there is no session.
    /// </summary>
    internal (string?, CookieCutterNodeRef?, int, int) Bookmark2DSelection
    {
        get
        {
            var session = _bmk2d;
            if (session is null)
                return (null, null, 0, 0);
            return (session.Sel, session.Node, session.Hist.Count, session.Fut.Count);
        }
    }
    /// <summary>
    /// None without a session, or when the session does not belong here; Stroke while points are
    /// pending; Unadopted when Key differs from Base; Clean otherwise.
    /// </summary>
    internal Bookmark2DState Bookmark2DCurrentState
    {
        get
        {
            var session = _bmk2d;
            if (session is null || !Bookmark2DBelongs(session))
                return Bookmark2DState.None;
            if (session.Pts.Count > 0)
                return Bookmark2DState.Stroke;
            return session.Key != session.Base ? Bookmark2DState.Unadopted : Bookmark2DState.Clean;
        }
    }
}
