/*
 * Hosts the bookmark editor's actions: switching the graphic behind a preview-and-confirm dialog,
 * linking, relinking and unlinking evidence records against the current geometry, and turning
 * field edits into deferred, debounced or immediate rebuilds. The methods share the session in
 * _bmkEdit, the panel in _bmkPanel, the build timer in _bmkDelay and the map of deferred drafts.
 * After each await the code checks that the session and panel are still the same objects, because
 * either can be replaced while it waits. Every successful change runs SetBookmarkValues, then
 * RefreshResolution, then sets the note, then calls BookmarkStepChanged with the values from
 * before the change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>骨签编辑宿主：唯一正例，读取、预览与结果同一流程。</summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// While true, BookmarkDraftChanged drops every draft event.
    /// </summary>
    private bool _bmkUpdating;

    /// <summary>图形切换（给选项）：预设先看见整组图形及中性尺寸，用户选定后才提交。</summary>
    public async Task ChangeBookmarkGraphicAsync(string graphicKey)
    {
        if (_bmkEdit is not { } edit || _bmkPanel is not { } vm
            || BookmarkTemplateDefinition.Graphic(graphicKey) is null) return;
        var pending = BookmarkPendingInput(edit);
        // Input that has not been understood yet takes priority: the user is taken to that field
        // and no switch is planned.
        if (pending is not null) { BookmarkLocate(pending); return; }
        if (!await PassBookmark2DGateAsync(BmkT("Design.Bookmark.Target.Graphic"))
            || edit != _bmkEdit) return;
        var before = BookmarkValues();
        // The plan starts from a copy that forces library art on (i.src = lib, i.on = true), so
        // each candidate graphic is judged as it would look once shown.
        var basis = new Dictionary<string, TemplateParameterValue>(before, StringComparer.Ordinal)
        {
            ["i.src"] = new TemplateEnumValue("lib"),
            ["i.on"] = new TemplateBooleanValue(true),
        };
        await BookmarkTextAsync(before, CancellationToken.None);
        // Items may be null and are then treated as empty; only items in the "draw" namespace
        // count as drawn by the user and are carried over to the new graphic.
        var drawn = (BookmarkParameterResolver.Items(before) ?? [])
            .Where(i => i.Namespace == "draw").ToList();
        var adopter = BookmarkKeepDrawn(BookmarkGraphics.Adopter(), drawn);
        // The plan is computed off the UI thread, with BookmarkSwitchEvaluate checking each
        // candidate and the wrapped adopter producing its values.
        var plan = await Task.Run(() => BookmarkParameterResolver.DimensionSwitch(
            basis, "i.lib", graphicKey, BookmarkSwitchEvaluate, adopter));
        // The session or panel may have been replaced during the background work; the result is
        // then dropped.
        if (edit != _bmkEdit || !ReferenceEquals(vm, _bmkPanel)) return;
        // Equal canonical forms mean the switch would change nothing, so no dialog is shown.
        if (BookmarkParameterResolver.Canonical(plan.Draft) == BookmarkParameterResolver.Canonical(before))
        { vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Graphic.Same")); return; }
        var lines = plan.Lines.ToList();
        // Both inserts go to index 0, so when art was off and from another source, the i.on line
        // ends up above the i.src line, and both come before the plan's own lines.
        if (BookmarkParameterResolver.ArtSource(before) != "lib")
            lines.Insert(0, BookmarkParameterResolver.DimensionSwitch(before, "i.src", "lib").Title);
        if (!BookmarkParameterResolver.ArtOn(before))
            lines.Insert(0, BookmarkParameterResolver.DimensionSwitch(before, "i.on", "true").Title);
        if (drawn.Count > 0)
            lines.Add(BmkF("Design.Bookmark.Graphic.KeepDrawn", drawn.Count));
        // Each dialog line gets its own key ending in its index (…Line.0, …Line.1 and so on).
        var decision = await AskBookmarkAsync(BookmarkArgumentText(plan.Title),
            BmkF("Design.Bookmark.Graphic.Body", _bmkName!), "confirm",
            BookmarkArgumentText(plan.Confirm), [],
            [.. lines.Select((line, i) => new DeskPlateLine(BmkT("Design.Bookmark.Switch.Line"),
                BookmarkArgumentText(line), "Design.Bookmark.Graphic.Line." + i))]);
        if (decision != "confirm" || edit != _bmkEdit || !ReferenceEquals(vm, _bmkPanel)) return;
        // The values may have changed while the dialog was open; the plan was built from the old
        // values, so it is refused as stale rather than applied.
        if (BookmarkPendingInput(edit) is not null
            || BookmarkParameterResolver.Canonical(BookmarkValues())
                != BookmarkParameterResolver.Canonical(before))
        { vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Preset.Stale")); return; }
        InvalidateBookmarkImport();
        SetBookmarkValues(plan.Draft);
        vm.RefreshResolution();
        _bmkNote = () => BmkF("Design.Bookmark.Host.GraphicChanged", BookmarkGraphicName(graphicKey));
        BookmarkStepChanged("graphic", before);
    }

    /// <summary>
    /// Wraps an adopter so that items drawn by the user are placed first in i.items, followed by
    /// the new graphic's own items. For example, drawn [A, B] and graphic items [C] give A, B, C. A
    /// null result, or an empty drawn list, is returned unchanged.
    /// </summary>
    private static BookmarkGraphicAdopter BookmarkKeepDrawn(
        BookmarkGraphicAdopter adopter, IReadOnlyList<CookieCutterItem> drawn) =>
        (values, key) =>
        {
            var next = adopter(values, key);
            if (next is null || drawn.Count == 0) return next;
            // 按切换时看见的原序保留，放在图形自带条目之前。
            next["i.items"] = new TemplateTextValue(BookmarkParameterResolver.FormatItems(
                drawn.Concat(BookmarkParameterResolver.Items(next) ?? [])));
            return next;
        };

    /// <summary>只读核对：维度的全部候选值，可裁决的由人拨，其余只陈述。</summary>
    private BookmarkSwitchEvaluation BookmarkSwitchEvaluate(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Only InvalidOperationException and ArgumentException become an empty evaluation (no
        // model, no entries); other exceptions still propagate.
        try
        { return BookmarkEvaluator.SwitchEvaluation(BookmarkInputsSync(values),
            BookmarkCurrentDevice()); }
        catch (Exception ex) when (ex is InvalidOperationException
            or ArgumentException)
        { return new BookmarkSwitchEvaluation(null, []); }
    }

    /// <summary>图与重构不犯冲：先把当前图纸无损物化成 i.* 结构，再改离散值。</summary>
    private async Task<BookmarkSwitchPlan> BookmarkSwitchPlanAsync(
        Dictionary<string, TemplateParameterValue> prior, string key, string to)
    {
        // The indexer below needs key to exist in prior; a missing key throws.
        await BookmarkTextAsync(prior, CancellationToken.None);
        // The new value keeps the old value's type. For a boolean, only the exact ordinal string
        // "true" gives true, so "True" gives false.
        var basis = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = prior[key] switch
        {
            TemplateBooleanValue => new TemplateBooleanValue(to == "true"),
            TemplateTextValue => new TemplateTextValue(to),
            _ => new TemplateEnumValue(to),
        } };
        // The applied values are used only for the awaited text step; the plan itself is built
        // from prior and uses no adopter.
        var applied = BookmarkParameterResolver.Apply(prior, basis);
        await BookmarkTextAsync(applied, CancellationToken.None);
        return await Task.Run(() => BookmarkParameterResolver.DimensionSwitch(
            prior, key, to, BookmarkSwitchEvaluate));
    }

    private string BookmarkLinkInfo()
    {
        // The fingerprint is cut to 16 characters, but only when it has at least that many;
        // otherwise it is empty. The body id becomes its first 8 hex digits ("N" format has no
        // hyphens).
        string bodyFp = _bmkEdit?.Committed?.Output("body")?.GeometryFingerprint is { Length: >= 16 } fp
            ? fp[..16] : "",
            bodyCommit = _bmkItemIds.TryGetValue("body", out var id) ? id.ToString("N")[..8] : "";
        // With no session, inst is empty. The timestamp is UTC in invariant culture, so it does
        // not depend on the user's locale.
        return $"inst={_bmkEdit?.InstanceId.ToString("N")[..8]};body={bodyCommit};bodyfp={bodyFp};at={DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Returns the first field with a draft error, or else the first deferred field, or else null.
    /// </summary>
    private string? BookmarkPendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
        edit.DraftErrors.Keys.FirstOrDefault() ?? _bmkDeferredDrafts.Keys.FirstOrDefault();

    /// <summary>
    /// Returns the committed body fingerprint only when the committed identity still needs
    /// migration; otherwise null.
    /// </summary>
    private string? BookmarkOfficialGeometry()
    {
        var committed = _bmkEdit?.Committed;
        return committed is null
            || !BookmarkNeedsMigration(BookmarkIdentityOf(committed))
            ? null
            : committed.Output("body")?.GeometryFingerprint;
    }

    /// <summary>
    /// Null when no cached inputs can be built from the values; otherwise whatever the cached
    /// evaluation holds, which may also be null.
    /// </summary>
    private BookmarkEvaluation? BookmarkCurrentModel(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var inputs = BookmarkInputsCached(values);
        if (inputs is not { } input) return null;
        return BookmarkEvaluator.TryCached(input, BookmarkCurrentDevice());
    }

    // 按固定层（见 BookmarkParameterResolver.CheckSummaryLayers）生成的检查摘要。
    private static string BookmarkCheckSummary(BookmarkEvaluation model) =>
        model.Status.Line(BookmarkParameterResolver.CheckSummaryLayers);

    /// <summary>把当前图纸作为“真实样品”作证。</summary>
    public void LinkBookmarkRecord(string kind)
    {
        if (_bmkEdit is not { } edit || _bmkPanel is not { } vm
            || !BookmarkTemplateDefinition.EvidenceKinds.Contains(kind))
            return;
        // Evidence is refused while any field holds input that has not been understood, so the
        // record always describes a valid design.
        if (edit.DraftErrors.Count > 0)
        { vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Host.EvidenceDraft")); return; }
        var values = BookmarkValues();
        var officialFp = BookmarkOfficialGeometry();
        var model = BookmarkCurrentModel(values);
        // Having no model and getting no link result lead to the same status.
        var next = model is null ? null
            : BookmarkParameterResolver.RecordLink(values, model.Facts, kind, BookmarkLinkInfo(),
                official: officialFp,
                summary: BookmarkCheckSummary(model));
        if (next is null)
        { vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Host.EvidenceNoGeometry")); return; }
        SetBookmarkValues(next);
        vm.RefreshResolution();
        _bmkNote = () => BmkT("Design.Bookmark.Host.Linked");
        BookmarkStepChanged("evidence", values);
    }

    public void RelinkBookmarkRecord(string kind)
    {
        if (_bmkEdit is not { } edit || _bmkPanel is not { } vm
            || !BookmarkTemplateDefinition.EvidenceKinds.Contains(kind))
            return;
        if (edit.DraftErrors.Count > 0)
        { vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Host.EvidenceDraft")); return; }
        var values = BookmarkValues();
        var officialFp = BookmarkOfficialGeometry();
        var model = BookmarkCurrentModel(values);
        var next = model is null ? null
            : BookmarkParameterResolver.RecordRelink(values, model.Facts, kind, BookmarkLinkInfo(),
                official: officialFp,
                summary: BookmarkCheckSummary(model));
        // A null relink result shows a status message of its own, separate from the no-geometry
        // message used when linking.
        if (next is null)
        { vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Host.EvidenceRelinkNone")); return; }
        SetBookmarkValues(next);
        vm.RefreshResolution();
        _bmkNote = () => BmkT("Design.Bookmark.Host.Relinked");
        BookmarkStepChanged("evidence", values);
    }

    public void UnlinkBookmarkRecord(string kind)
    {
        if (_bmkEdit is not { } || _bmkPanel is not { } vm
            || !BookmarkTemplateDefinition.EvidenceKinds.Contains(kind))
            return;
        var values = BookmarkValues();
        // There is nothing to unlink when the kind's state is "none" or empty. Unlike linking,
        // pending draft errors do not block unlinking.
        if (ChoiceText(values, kind + ".st") is "none" or "")
            return;
        // The values are replaced by what RecordUnlink builds from the kind alone.
        SetBookmarkValues(BookmarkParameterResolver.RecordUnlink(kind));
        vm.RefreshResolution();
        _bmkNote = () => BmkT("Design.Bookmark.Host.Unlinked");
        BookmarkStepChanged("evidence", values);
    }

    private void BookmarkDraftChanged(object? sender, (string Field, bool Raw, string? RawText) draft)
    {
        // Raw events carry text while it is being typed; other events mark a finished entry.
        if (_bmkUpdating || _bmkEdit is not { } edit) return;
        if (draft.Raw)
        {
            // 连续键入只留输入框；真实结构等结束键入或沙漏超时再理解。
            if (_bmkDeferredDrafts.ContainsKey(draft.Field)) _bmkDeferredDrafts[draft.Field] = draft.RawText;
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field) && BookmarkStepPending(edit, BookmarkValues()))
            {
                _bmkDeferredDrafts[draft.Field] = draft.RawText;
                _ = DeferBookmarkDraftAsync(edit, draft.Field);
            }
            else
            {
                // Otherwise the text goes straight into the session and any timed build is
                // cancelled, so the last valid body stays on screen.
                edit.ChangeDraft(draft.Field, draft.RawText);
                _bmkDelay?.Cancel();
                if (_bmkPanel is { } progress) progress.IsBuilding = false;
                ShowBookmarkLastValidForRawInput(edit);
            }
        }
        else if (!_bmkDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            // If the values match the committed ones again, the committed state is restored and no
            // build is scheduled.
            if (!RestoreCommittedIfUnchanged(edit, BookmarkValues(), edit.Committed?.Parameters)) ScheduleBookmarkBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdateBookmarkEligibility();
        RefreshBookmarkPanel();
        RefreshObjectTree();
    }

    /// <summary>未理解输入也保持上一有效体；挂起的方案柄不会借此重置标记。</summary>
    private void ShowBookmarkLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // An event from a replaced session is ignored.
        if (!ReferenceEquals(edit, _bmkEdit)) return;
        // The view is normalized only when a diagnostic overlay was showing.
        if (_bmkDiagnostic is not null)
        {
            _bmkDiagnostic = null;
            NormalizeBookmarkView();
        }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    // 离开页面时显式理解最后一次输入并重建，确保 Header/Preview 与交付体来自同一有效版本。
    private void BookmarkEditEnded(object? sender, EventArgs args)
    {
        if (_bmkEdit is not { } edit) return;
        // The rebuild is started without being awaited, so EndEdit runs right after it begins.
        if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            _ = RebuildBookmarkAsync();
        edit.EndEdit();
    }

    /// <summary>
    /// Debounces builds: each call cancels and replaces the timer. Keystrokes 100 ms apart
    /// therefore lead to one rebuild, 400 ms after the last one.
    /// </summary>
    private void ScheduleBookmarkBuild()
    {
        _bmkDelay?.Cancel();
        _bmkDelay?.Dispose();
        _bmkDelay = new();
        _bmkPanel?.RefreshResolution();
        // The status says "waiting" when the resolution is valid and "conflict kept" when it is
        // not.
        if (_bmkPanel is { } progress)
            BmkStatus(progress, progress.Resolution.IsValid ? "Design.Bookmark.Host.Waiting" : "Template.Host.ConflictKept");
        UpdateBookmarkEligibility();
        RefreshBookmarkPanel();
        _ = DelayedBookmarkBuildAsync(_bmkDelay.Token);
    }

    private async Task DelayedBookmarkBuildAsync(CancellationToken token)
    {
        try
        {
            // The token cancels only this delay; it is not passed to RebuildBookmarkAsync.
            await Task.Delay(400, token);
            await RebuildBookmarkAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// True only for an applied session with no draft errors and a committed instance that differs
    /// from prior, where the model for prior is not known to be invalid; a missing model still
    /// counts.
    /// </summary>
    private bool NeedsBookmarkPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> prior) =>
        edit.IsApplied && edit.DraftErrors.Count == 0 && edit.Committed is { } committed
        && !BookmarkSameInput(prior, committed) && BookmarkCurrentModel(prior) is not { IsValid: false };

    private static bool BookmarkSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed) =>
        BookmarkParameterResolver.Canonical(values) == BookmarkParameterResolver.Canonical(committed.Parameters);

    private void RetryBookmarkAfterReload(TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateBuildTicket ticket)
    {
        // A ticket is honoured only while its session is current and no newer revision has been
        // made.
        if (!ReferenceEquals(edit, _bmkEdit) || edit.Revision != ticket.Revision) return;
        edit.Invalidate();
        if (_bmkPanel is { } progress) progress.IsBuilding = false;
        ScheduleBookmarkBuild();
    }

    /// <summary>调试叠层跟演示一样从同一份模型实时取交付几何。</summary>
    internal static IReadOnlyDictionary<string, CadMeshData>? BookmarkDiagnosticMeshes(
        BookmarkModel model, CancellationToken token)
    {
        // Builds a single "body" mesh in the template frame; a generation failure gives null
        // instead of throwing.
        try
        {
            return new Dictionary<string, CadMeshData>(StringComparer.Ordinal)
            {
                ["body"] = DeskPlateGeometryKit.Transform(BookmarkGenerator.BuildMember(model, token),
                    BookmarkGenerator.TemplateFrame(model)),
            };
        }
        catch (BookmarkGenerationException) { return null; }
    }
}
