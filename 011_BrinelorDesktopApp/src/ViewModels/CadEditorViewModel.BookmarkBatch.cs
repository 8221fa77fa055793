/*
 * Drives the bookmark batch feature of the CAD editor: it seeds a batch from the open bookmark
 * editor, a selected bookmark instance or a preset, edits the batch rows, evaluates the selected
 * rows in the background and commits them as part-set instances. Every change to the batch goes
 * through SetBookmarkBatch, which stores the new value, stops a running generation once the status
 * leaves "gen", resets cached evaluations and refreshes the batch window, badge, panel and output
 * preview. Generation and commit both snapshot their inputs before the first await and recheck the
 * project generation, batch Bid and Token afterwards, so a result is dropped if the context
 * changed. While _bmkBatchCommitting is set, every edit entry point returns without doing
 * anything.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using SkiaSharp;
using System.Linq;
using IO = global::System.IO;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : global::CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Picks the values a new batch starts from, in this order: the open bookmark edit session
    /// (when its panel exists), then the selected design item if its part set is a "decor.bookmark"
    /// instance, then preset "P02". Only the instance case returns a part-set id, and the preset
    /// case has no SVG or trace sources.
    /// </summary>
    private (global::System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> Values, string InstanceName, global::System.Guid? PartSetId,
        global::System.Collections.Generic.IReadOnlyDictionary<string, string> SvgSources, global::System.Collections.Generic.IReadOnlyDictionary<string, byte[]> TraceImages)
        BookmarkBatchSource()
    {
        var session = _bmkEdit;
        if (session is not null && _bmkPanel is not null)
        {
            // A session counts as a draft when it has draft errors or deferred drafts; it then
            // uses the last valid input, or the current values if there is none, and a different
            // phrase key labels the source.
            var draft = session.DraftErrors.Count > 0 || _bmkDeferredDrafts.Count > 0;
            var values = draft ? BookmarkLastValidInput ?? BookmarkValues() : BookmarkValues();
            var name = BookmarkBatchShortName(_bmkName);
            // The SVG and trace maps are copied into new ordinal dictionaries, so later changes to
            // the session's maps do not reach the returned batch source.
            return (values, BookmarkParameterResolver.Phrase(draft ? "batch.from.draftValid" : "batch.from.draft", name), null,
                new global::System.Collections.Generic.Dictionary<string, string>(_bmkSvgSources, global::System.StringComparer.Ordinal),
                new global::System.Collections.Generic.Dictionary<string, byte[]>(_bmkTraceImages, global::System.StringComparer.Ordinal));
        }
        // Bookmark instances from other templates do not match this pattern and fall through to
        // the preset.
        if (_selectedDesignItemId is { } itemId
            && _session.FindPartSetByItem(itemId) is { Instance: { TemplateId: "decor.bookmark" } instance })
            return (instance.Parameters, BookmarkParameterResolver.Phrase("batch.from.instance", BookmarkBatchShortName(instance.SuiteName)),
                instance.InstanceId, instance.PatternSources, instance.ImageSources);
        return (BookmarkTemplateDefinition.CreatePreset("P02"), BookmarkParameterResolver.Phrase("batch.from.default"), null, null, null);
    }

    private static string BookmarkBatchShortName(string name)
    {
        // Cuts at the first " · " separator, so "Leaf · 2" becomes "Leaf"; a name without the
        // separator is returned whole.
        var dot = name.IndexOf(" · ", global::System.StringComparison.Ordinal);
        return dot >= 0 ? name[..dot] : name;
    }

    /// <summary>文本框逐键改写：不校验、不重建行。</summary>
    internal void SetBookmarkBatchRaw(string value)
    {
        var batch = _bmkBatch;
        // Typing is dropped while a commit runs; SetBookmarkBatch runs only when SetRaw returns a
        // different instance.
        if (batch is null || _bmkBatchCommitting)
            return;
        var next = batch.SetRaw(value);
        if (!ReferenceEquals(next, batch))
            SetBookmarkBatch(next);
    }

    /// <summary>文本框失焦：提交解析（不触发重置）。</summary>
    internal void ParseBookmarkBatch()
    {
        if (_bmkBatch is null || _bmkBatchCommitting)
            return;
        // Parse is applied even if nothing changed, so the window and badge are always refreshed
        // on blur.
        SetBookmarkBatch(_bmkBatch.Parse());
    }

    /// <summary>恢复文本框到权威输入。</summary>
    internal void RevertBookmarkBatchRaw()
    {
        var batch = _bmkBatch;
        // Runs only when the raw text is dirty; the notice shows the row count of the batch before
        // the revert.
        if (batch is not { RawDirty: true } || _bmkBatchCommitting)
            return;
        SetBookmarkBatch(batch.RevertRaw(), BmkF("Design.Bookmark.Batch.Notice.Reverted", batch.Rows.Count));
    }

    internal void SetBookmarkBatchRow(string rid, string? name = null, bool? selected = null)
    {
        var batch = _bmkBatch;
        if (batch is null || _bmkBatchCommitting)
            return;
        // The rid and the optional name and selection are passed to SetRow as given; an unchanged
        // instance means no refresh.
        var next = batch.SetRow(rid, name, selected);
        if (!ReferenceEquals(next, batch))
            SetBookmarkBatch(next);
    }

    internal void InsertBookmarkBatchRow(string afterRid)
    {
        var batch = _bmkBatch;
        if (batch is null || _bmkBatchCommitting)
            return;
        var next = batch.InsertRow(afterRid);
        // Unlike the other row edits, insertion always stores the result and refreshes first, so
        // the row exists in the window before focus is requested for it.
        SetBookmarkBatch(next);
        if (next.Focus is { } focus)
            BookmarkBatchWindow.RequestFocus(focus);
    }

    internal void DeleteBookmarkBatchRow(string rid)
    {
        var batch = _bmkBatch;
        if (batch is null || _bmkBatchCommitting)
            return;
        var next = batch.DeleteRow(rid);
        if (!ReferenceEquals(next, batch))
            SetBookmarkBatch(next);
    }

    internal void MoveBookmarkBatchRow(string rid, int delta)
    {
        var batch = _bmkBatch;
        if (batch is null || _bmkBatchCommitting)
            return;
        var next = batch.MoveRow(rid, delta);
        if (!ReferenceEquals(next, batch))
            SetBookmarkBatch(next);
    }

    /// <summary>统一样式改动：写入全部行，作废各行结果。</summary>
    internal void SetBookmarkBatchStyle(
        global::System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        var batch = _bmkBatch;
        if (batch is null || _bmkBatchCommitting)
            return;
        SetBookmarkBatch(batch.SetStyle(changes));
    }

    internal void SetBookmarkBatchMode(string mode)
    {
        var batch = _bmkBatch;
        if (batch is null || _bmkBatchCommitting)
            return;
        var next = batch.SetMode(mode);
        if (!ReferenceEquals(next, batch))
            SetBookmarkBatch(next);
    }

    internal void SetBookmarkBatchManualHeight(string raw)
    {
        var batch = _bmkBatch;
        if (batch is null || _bmkBatchCommitting)
            return;
        var next = batch.SetManualHeight(raw);
        if (!ReferenceEquals(next, batch))
            SetBookmarkBatch(next);
    }

    /// <summary>确认收纳（满标记）。</summary>
    internal void AckBookmarkBatch()
    {
        if (_bmkBatch is null || _bmkBatchCommitting)
            return;
        SetBookmarkBatch(_bmkBatch.WithAck(true));
    }

    /// <summary>
    /// Focusing a row goes straight to locating that row.
    /// </summary>
    internal void FocusBookmarkBatchRow(string rid) => LocateBookmarkBatchRow(rid);

    internal void CloseBookmarkBatchWindow()
        => BookmarkBatchWindow.Hide();

    /// <summary>协作取消（编排 §2.8 S-1）。</summary>
    internal void CancelBookmarkBatchGenerate()
    {
        // Does nothing unless a generation is running; the new status is not "gen", so
        // SetBookmarkBatch also cancels the token source of the running task.
        if (_bmkBatch is not { Status: "gen" })
            return;
        SetBookmarkBatch(_bmkBatch.CancelGenerate(), BmkT("Design.Bookmark.Batch.Notice.Cancelled"));
    }

    /// <summary>全部放弃：清状态，不打扰画布（编排 §2.10）。</summary>
    internal void DiscardBookmarkBatch()
    {
        // Discard is ignored during a commit; otherwise the batch state is cleared and a status
        // message is shown.
        if (_bmkBatchCommitting)
            return;
        ClearBookmarkBatch();
        SetCadDisplayStatus(DesktopDisplayMessage.Raw(BmkT("Design.Bookmark.Batch.Notice.Discarded")));
    }

    private void ClearBookmarkBatch()
    {
        // The captured acknowledgement, style source, SVG and trace maps are cleared together with
        // the batch, so a later batch does not reuse them.
        _bmkBatchAck = null;
        _bmkBatchKeepOnce = null;
        _bmkBatchStyleSource = null;
        _bmkBatchSvgSources = null;
        _bmkBatchTraceImages = null;
        SetBookmarkBatch(null);
        BookmarkBatchWindow.Hide();
    }

    /// <summary>写入会话并同步窗口 + 编辑器门闸（编排 §2.5）。</summary>
    private void SetBookmarkBatch(BookmarkBatch? next, string? notice = null)
    {
        // The previous batch is kept so its revisions can be compared with the new one when
        // deciding whether to replace the notice.
        var previous = _bmkBatch;
        _bmkBatch = next;
        // Any status other than "gen" (including a null batch) cancels the running generation and
        // drops its live progress map; the generation task then sees the cancellation through its
        // token.
        if (next?.Status != "gen")
        {
            _bmkBatchCancel?.Cancel();
            _bmkBatchCancel = null;
            _bmkBatchProgress = null;
        }
        // Evaluations are reset whenever the batch is back in edit or gone, so a commit never
        // reuses evaluations from before the rows were edited.
        if (next is null || next.Status == "edit")
            _bmkBatchEvaluations = new global::System.Collections.Generic.Dictionary<string, BookmarkBatchRowEvaluation>(global::System.StringComparer.Ordinal);
        // The notice is replaced when one is given or when RawRev, ListRev or Bid changed; for
        // example, a parse that changes RawRev with no notice clears the old message, and an edit
        // that keeps all three revisions keeps it.
        if (notice is not null || previous?.RawRev != next?.RawRev || previous?.ListRev != next?.ListRev || previous?.Bid != next?.Bid)
            _bmkBatchNotice = notice;
        BookmarkBatchWindow.Refresh();
        NotifyBookmarkBatchBadge();
        // 横幅①在隐藏工作窗时也要跟上状态（速览 §20 / 编排 §2.5）。
        if (_bmkPanel is { } panel)
            RefreshBookmarkBatchBlock(panel);
        // An open output preview whose batch acknowledgement is no longer valid is marked stale
        // and cannot be confirmed.
        if (IsCadOutputPreviewOpen && !BookmarkBatchAckValid())
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
        }
    }

    /// <summary>
    /// Changes only the message and redraws the window, leaving batch state, badge and panel as
    /// they are.
    /// </summary>
    private void SetBookmarkBatchNotice(string notice)
    {
        _bmkBatchNotice = notice;
        BookmarkBatchWindow.Refresh();
    }

    internal async global::System.Threading.Tasks.Task GenerateBookmarkBatchAsync()
    {
        var requested = _bmkBatch;
        if (requested is null || _bmkBatchCommitting)
            return;
        // A batch built for another project generation is rejected with a notice and never starts.
        if (requested.ProjectGeneration != BookmarkBatchGeneration)
        {
            SetBookmarkBatchNotice(BookmarkArgumentText(
                BookmarkParameterResolver.Phrase("batch.reject.gen")));
            return;
        }
        if (requested.GenerateBlockMessage() is { } blocked)
        {
            SetBookmarkBatchNotice(BookmarkArgumentText(blocked));
            return;
        }
        // The token is incremented before BeginGenerate, so each run carries its own token in its
        // context for later staleness checks.
        var begun = requested.BeginGenerate(++_bmkBatchToken);
        var source = new global::System.Threading.CancellationTokenSource();
        var results = new global::System.Collections.Generic.Dictionary<string, BookmarkBatchRowResult>(global::System.StringComparer.Ordinal);
        var evaluations = new global::System.Collections.Generic.Dictionary<string, BookmarkBatchRowEvaluation>(global::System.StringComparer.Ordinal);
        // A "gen" status does not make SetBookmarkBatch cancel anything, so the earlier run is
        // cancelled here, and the new source is stored only after the call so it cannot be
        // cancelled by it.
        _bmkBatchCancel?.Cancel();
        SetBookmarkBatch(begun);
        _bmkBatchCancel = source;
        // The progress map is the live results dictionary that the row evaluations fill in as each
        // one finishes.
        _bmkBatchProgress = results;
        var context = begun.Context;
        var token = source.Token;
        // Device, selected rows and the text-off flag are captured once, so changes during the run
        // do not affect it.
        var device = BookmarkCurrentDevice();
        var selected = begun.SelectedRows;
        var textOff = begun.TextOff;
        try
        {
            // Uniform stays null in auto mode, so Complete receives no shared height.
            double? uniform = null;
            // Manual mode evaluates each selected row once at the entered height.
            if (begun.Mode == "man")
            {
                uniform = begun.ManualHeightValue;
                foreach (var row in selected)
                    if (!await EvaluateBookmarkBatchRowAsync(row, uniform))
                    {
                        SettleBookmarkBatchGenerate(context);
                        return;
                    }
            }
            else
            {
                // 两段式联动（编排 §2.6）：合同高度 → 每行評估 → 共同高度。
                foreach (var row in selected)
                    if (!await EvaluateBookmarkBatchRowAsync(row))
                    {
                        SettleBookmarkBatchGenerate(context);
                        return;
                    }
                // Uniform mode with text on derives a shared height from the first-pass results
                // and re-evaluates only rows whose fit was OK, overwriting their results and
                // evaluations; rows that failed fitting keep their first-pass result.
                if (begun.Mode == "uni" && !textOff)
                {
                    uniform = BookmarkBatch.UniformHeightOf(selected.Select(row => results[row.Rid]));
                    if (uniform is { } shared)
                        foreach (var row in selected)
                            if (results[row.Rid].FitOk == true && !await EvaluateBookmarkBatchRowAsync(row, shared))
                            {
                                SettleBookmarkBatchGenerate(context);
                                return;
                            }
                }
            }
            // After the awaits the stored batch may have been replaced or cancelled; a result is
            // written only if the batch is still live for this context and project generation.
            if (_bmkBatch?.IsLive(context, BookmarkBatchGeneration) != true)
            {
                SettleBookmarkBatchGenerate(context);
                return;
            }
            // Evaluations are stored before Complete so a commit sees the ones matching these
            // results; if Complete returned an "edit" status, SetBookmarkBatch would replace them
            // with an empty map.
            _bmkBatchEvaluations = evaluations;
            SetBookmarkBatch(_bmkBatch!.Complete(context, BookmarkBatchGeneration, results, uniform));
        }
        catch (global::System.OperationCanceledException) when (token.IsCancellationRequested)
        {
            SettleBookmarkBatchGenerate(context);
        }

        // 按给定硬高度评估一行（证据缓存）；返回 false 表示项目已切换无法继续。
        async global::System.Threading.Tasks.Task<bool> EvaluateBookmarkBatchRowAsync(
            BookmarkBatchRow row, double? shared = null)
        {
            // Inheriting rows take the style captured when generation began, so style edits made
            // during the run do not reach rows already queued.
            // The batch writes the row text and the height mode (auto, or manual at the shared
            // height) into a copy of the style.
            var values = begun.RowParameters(row, shared);
            var text = await BookmarkTextAsync(values, token);
            var input = BookmarkBatchInputs(values, text);
            try
            {
                // Evaluation runs on the thread pool with the run's token, so a cancel can stop it
                // mid-row.
                var evaluation = await global::System.Threading.Tasks.Task.Run(
                    () => BookmarkEvaluator.Evaluate(input, device, token), token);
                // A row without a name is reported with an empty name.
                var result = BookmarkBatchRowResultOf(row.Name ?? string.Empty, textOff, evaluation);
                results[row.Rid] = result;
                evaluations[row.Rid] = new BookmarkBatchRowEvaluation(evaluation, text!);
                return true;
            }
            catch (global::System.Exception ex) when (ex is global::System.InvalidOperationException
                or global::System.IO.InvalidDataException or BookmarkGenerationException or global::System.ArgumentException)
            {
                // 异常转结果行。
                var code = ex is BookmarkGenerationException bg ? bg.Code : "meshInvalid";
                results[row.Rid] = BookmarkBatch.RowResult(row.Name ?? string.Empty, textOff, [(code, "error", ex.Message)]);
                return begun.ProjectGeneration == BookmarkBatchGeneration;
            }
        }
    }

    /// <summary>切换中途失败时，只在文书仍属于本次任务时回到编辑态。</summary>
    private void SettleBookmarkBatchGenerate(BookmarkBatchContext context)
    {
        // Returns the batch to edit only if it is still generating this same Bid and Token and the
        // project generation has moved on; in any other case nothing changes.
        if (_bmkBatch is { Status: "gen" } batch
            && batch.Bid == context.Bid
            && batch.Token == context.Token
            && batch.ProjectGeneration != BookmarkBatchGeneration)
            SetBookmarkBatch(batch.CancelGenerate());
    }

    private BookmarkInputs BookmarkBatchInputs(
        global::System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        BookmarkTextBundle? text)
    {
        // 批量评估与提交也必须认识源文件（Jam 02）与追迹象征（Jam 03/04）。
        var input = new BookmarkInputs(values, null, text?.Name);
        // The SVG source is looked up by resource in the sources captured for the batch, not in
        // the live editor.
        var svg = BookmarkParameterResolver.SvgReference(values) is { } svgRef
            && _bmkBatchSvgSources?.GetValueOrDefault(svgRef.Resource) is { } source
            ? source : null;
        // Trace availability is null when no trace is referenced, otherwise true or false
        // depending on whether the captured images contain that resource.
        var trace = BookmarkParameterResolver.Trace(values) is { } traceRef
            ? _bmkBatchTraceImages?.ContainsKey(traceRef.Resource) == true
            : (bool?)null;
        return svg is not null || trace is not null ? input with { SvgSource = svg, TraceAvailable = trace } : input;
    }

    private static BookmarkBatchRowResult BookmarkBatchRowResultOf(string name, bool textOff, BookmarkEvaluation evaluation)
    {
        var issues = evaluation.Issues.Select(issue => (issue.Code, issue.Level, issue.Message)).ToList();
        // An invalid evaluation that reports no error issue gets a synthetic "meshInvalid" error,
        // so the row cannot appear valid.
        if (!evaluation.IsValid && !evaluation.Issues.Any(issue => issue.IsError))
            issues.Add(("meshInvalid", "error", BookmarkGenerator.Fail()));
        // Fit height and fit status come from the name content of the evaluated model and stay
        // null when there is no model.
        var fit = evaluation.Model?.Content.Name.Fit;
        // The envelope size is included only when the evaluation is drawable.
        return BookmarkBatch.RowResult(name, textOff, issues, evaluation.Dims?.ActualHeight,
            evaluation.Drawable ? evaluation.EnvelopeSize.ToArray() : null,
            evaluation.Signature, fit?.Height, fit?.Ok,
            evaluation.Warnings.Select(issue => issue.Tag).ToList());
    }

    internal async global::System.Threading.Tasks.Task<BookmarkBatchCommitCheck> ConfirmBookmarkBatchAsync(long token)
    {
        // A second confirm during a running commit gets a "busy" result with no selected rows.
        if (_bmkBatchCommitting)
            return new BookmarkBatchCommitCheck(false, "busy", BmkT("Design.Bookmark.Batch.Notice.Busy"), null,
                global::System.Array.Empty<BookmarkBatchRow>());
        var check = BookmarkBatch.ValidateCommit(_bmkBatch, BookmarkBatchGeneration, token);
        if (!check.Ok)
        {
            var text = BookmarkArgumentText(check.Message);
            // A failed check is shown in the status bar when no batch exists, as a focused row
            // with a notice when it names a row, and otherwise as a batch notice.
            if (_bmkBatch is null)
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(text));
            else if (check.FocusRid is { } rid)
            {
                SetBookmarkBatch(_bmkBatch.WithFocus(rid), text);
                BookmarkBatchWindow.RequestFocus(rid);
            }
            else
                SetBookmarkBatchNotice(text);
            return check;
        }

        var batch = _bmkBatch!;
        // Another template proposal being previewed blocks the commit unless a bookmark edit
        // session exists and is not applied.
        if (_session.TemplateProposal is not null && (_bmkEdit is null || _bmkEdit.IsApplied))
        {
            var other = BmkT("Design.Bookmark.Batch.Notice.OtherPreview");
            SetBookmarkBatchNotice(other);
            return new BookmarkBatchCommitCheck(false, "preview", other, null, []);
        }
        // Everything the background steps need is snapshotted before the first await, and the
        // generation, project id, Bid and Token are compared with these values later.
        var evaluations = _bmkBatchEvaluations;
        var edit = _bmkEdit;
        var startGeneration = BookmarkBatchGeneration;
        var startProject = _session.Document.ProjectId;
        // The style source is kept only if an instance with that id still exists in the session.
        global::System.Guid? styleSource = _bmkBatchStyleSource is { } candidate
            && _session.PartSets.Any(location => location.Instance.InstanceId == candidate) ? candidate : null;
        var svg = _bmkBatchSvgSources;
        var images = _bmkBatchTraceImages;
        var device = BookmarkCurrentDevice();
        var origin = _session.PlatformOrigin;
        // Continuations run asynchronously, so code awaiting the commit does not run inline when
        // the finally block completes it.
        var done = new global::System.Threading.Tasks.TaskCompletionSource(global::System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _bmkBatchCommitDone = done.Task;
        // Setting the committing flag makes every batch edit, generation and second confirm return
        // early until the finally block clears it.
        _bmkBatchCommitting = true;
        IsBusy = true;
        BookmarkBatchWindow.Refresh();
        if (_bmkEdit is not null)
            UpdateBookmarkEligibility();
        try
        {
            // Instances are built on the thread pool from the validated selection and the stored
            // evaluations.
            var instances = await global::System.Threading.Tasks.Task.Run(() => BuildBookmarkBatchInstances(batch, check.Selected, evaluations,
                device, origin, svg, images));
            if (BookmarkBatchCommitHoldForTests is { } built)
                await built("built");
            // The context is rechecked after each background step; a changed edit session,
            // project, generation, Bid or Token ends the commit as stale.
            if (!BookmarkBatchCommitContextValid(edit, startGeneration, startProject, batch.Bid, batch.Token))
                return BookmarkBatchContextStale();
            // Instances are placed against the preview document, then validated with their
            // identity computed on the thread pool before the real commit.
            var warm = _session.PlaceBookmarkBatch(instances, _session.PreviewDocument);
            await global::System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var instance in warm)
                {
                    instance.Validate();
                    // 形核 Identity 在后台预先计算。
                    BookmarkGenerator.Identity(instance);
                }
            });
            if (BookmarkBatchCommitHoldForTests is { } warmed)
                await warmed("warmed");
            if (!BookmarkBatchCommitContextValid(edit, startGeneration, startProject, batch.Bid, batch.Token))
                return BookmarkBatchContextStale();

            // _bmkCommitting marks the editor commit; on failure it is reset and the bookmark
            // session resynchronized before the exception goes to the outer handler.
            _bmkCommitting = true;
            global::System.Collections.Generic.IReadOnlyList<CadPartSetTemplateInstance> placed;
            try
            {
                placed = await _session.CommitBookmarkBatchAsync(warm, styleSource: styleSource);
            }
            catch
            {
                _bmkCommitting = false;
                SynchronizeBookmarkSession();
                throw;
            }
            _bmkCommitting = false;
            // The observed document is updated only when the same edit session is still open.
            if (ReferenceEquals(edit, _bmkEdit) && edit is not null)
                _bmkObservedDocument = _session.Document;
            // The batch is cleared only if it is still the one that was committed.
            if (_bmkBatch is { Bid: var committed } && committed == batch.Bid)
                ClearBookmarkBatch();
            if (BookmarkBatchRebuildHoldForTests is { } rebuild)
                await rebuild();
            await RestoreBookmarkSessionAfterBatchAsync(edit);
            // The first output of the first placed instance is selected only when no template edit
            // is active.
            if (ActiveTemplateEdit is null)
                SelectDesignItems([placed[0].Outputs[0].ItemId]);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(BmkF("Design.Bookmark.Batch.Notice.Inserted", placed.Count)));
            return check;
        }
        catch (global::System.Exception ex) when (ex is global::System.InvalidOperationException
            or global::System.IO.InvalidDataException or global::System.ArgumentException or global::System.OperationCanceledException)
        {
            // Blocked part sets and generation errors get their own text; other handled exceptions
            // show their message.
            var message = ex is PartSetBlockedException blocked
                ? PartSetBlockText(ex.Message, blocked.Code)
                : ex is BookmarkGenerationException generation
                    ? BookmarkIssueTextOf(generation.Code, generation.Message)
                    : ex.Message;
            var failed = BmkF("Design.Bookmark.Batch.Notice.Failed", message);
            if (_bmkBatch is not null)
                SetBookmarkBatchNotice(failed);
            else
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(failed));
            return new BookmarkBatchCommitCheck(false, "failed", failed, null, global::System.Array.Empty<BookmarkBatchRow>());
        }
        finally
        {
            // Whether the commit succeeded, failed or went stale, the flags are reset, waiters are
            // released and the window, panel and badge are refreshed.
            _bmkBatchCommitting = false;
            IsBusy = false;
            done.TrySetResult();
            BookmarkBatchWindow.Refresh();
            if (_bmkEdit is not null)
            {
                UpdateBookmarkEligibility();
                RefreshBookmarkPanel();
                RefreshViewportDimensions();
            }
            RefreshDeskPlateItemCard();
            NotifyBookmarkBatchBadge();
        }
    }

}
