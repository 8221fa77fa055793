/*
 * Applies bookmark field edits, and the confirmation flow for switch fields and presets, to the
 * current template edit session. A field change may be queued behind earlier steps: it becomes the
 * new tail of `_bmkStepQueue`, records its draft in `_bmkQueuedSteps`, and holds the edit until
 * its `finally` block runs. Before committing, a step waits for the earlier tail and any
 * prior-commit rebuild, and drops out if the session, panel or queue generation has changed.
 * Switch and preset changes ask through `AskBookmarkAsync`. That method tracks a serial so that
 * only the newest dialog's end refreshes the panel or schedules a build. Host notes are stored as
 * deferred producers in `_bmkNote` and `_bmkSwitchDraftNote`.
 */
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Incremented for each handled field so every hold key is distinct, for example "pg.use#3"
    /// then "pg.use#4".
    /// </summary>
    private long _bmkHoldSerial;
    /// <summary>
    /// Set when a confirm dialog opens, and cleared only when the newest dialog ends.
    /// </summary>
    private bool _bmkConfirming;
    private Task<string>? _bmkConfirmTask;
    /// <summary>
    /// Produces the host note for the latest step; set by switch, use-flag and preset changes, and
    /// extended with the dropped-draft note.
    /// </summary>
    private Func<string?>? _bmkNote;
    /// <summary>
    /// Pairs the hash of the input at commit time with the refusal note, so the refusal can be
    /// matched to that exact input later.
    /// </summary>
    private (string Hash, Func<string?> Note)? _bmkSwitchDraftNote;

    private async Task HandleBookmarkFieldCoreAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Leaves early when there is no session or panel, or while `_bmkUpdating` is set.
        // Otherwise it captures `edit` and `vm` so the staleness check can compare against them
        // after each await.
        if (_bmkUpdating || _bmkEdit is not { } edit || _bmkPanel is not { } vm)
        {
            return;
        }
        var values = BookmarkValues();
        // A caller-supplied snapshot is copied into an ordinal dictionary; without one, the
        // pre-click input is derived from the current values.
        var before = clickBefore is null ? BookmarkInputBeforeClick(values) : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        var draftField = field;
        _bmkLastFieldGroup = BookmarkFieldGroup(draftField, _bmkLastFieldGroup);
        var structural = IsBookmarkStructuralField(field);
        // Queues only for an applied edit whose field is structural or whose earlier step is still
        // pending, and only if the field is a multi field or its value really changed. For
        // example, applied, pending, "x" going from 1 to 2 gives true; with "x" unchanged it gives
        // false.
        var queued = edit.IsApplied && (structural || BookmarkStepPending(edit, before))
            && (IsBookmarkMultiField(field)
                || before.TryGetValue(field, out var was) && !Equals(was, values[field]));
        // Captures the old queue tail before this step replaces it, so this step can await it.
        var earlier = queued ? _bmkStepQueue : null;
        // Asynchronous continuations keep the next queued step from running inline inside this
        // step's `finally`.
        TaskCompletionSource? done = queued ? new(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        var token = new object();
        var hold = $"{field}#{++_bmkHoldSerial}";
        // Snapshot compared by `BookmarkStepStale`; a later generation makes this step give up.
        var generation = _bmkQueueGeneration;
        if (done is not null)
        {
            _bmkStepQueue = done.Task;
            var (draft, rest) = BookmarkStepChanges(field, before, values);
            if (draft.Count > 0)
            {
                // Only a non-empty draft is recorded; the `finally` block removes it by its unique
                // `token`.
                _bmkQueuedSteps.Add((token, field, draft, rest));
            }
            edit.HoldStep(hold);
        }
        // The rebuild of the prior commit starts immediately, but only when there is no earlier
        // tail or it has completed (`?.IsCompleted != false` is true for both). It is awaited
        // later, on the first call to `CleanBookmarkExchangeAsync`.
        var priorCommit = queued && (earlier?.IsCompleted != false) && NeedsBookmarkPriorCommit(edit, before)
            ? RebuildBookmarkAsync(before)
            : null;
        var registered = false;
        try
        {
            // Non-switch fields wait for the queue up front. Switch fields wait only after the
            // empty-source check and the dialog, so the user is not held up by earlier steps.
            if (!BookmarkSwitchMayConfirm(field) && !await CleanBookmarkExchangeAsync())
            {
                return;
            }
            Func<string?>? draftNote = null;
            switch (field)
            {
                case var _ when BookmarkSwitchMayConfirm(field) && BookmarkFieldChanged():
                {
                    var prior = PriorFileBookmark();
                    var to = BookmarkSwitchValue(values, field);
                    // Switching to a source that has nothing to show is refused. The field is put
                    // back and a status names the source and the reason.
                    if (BookmarkEmptySource(prior, field, to) is { } emptyKey)
                    {
                        if (!await CleanBookmarkExchangeAsync())
                        {
                            return;
                        }
                        if (!BookmarkStepStale())
                        {
                            await RestoreBookmarkFieldAsync(field, before);
                            vm.SetLocalizedStatus(() => BmkF("Design.Bookmark.Host.SourceEmpty", SourceLabel(to), Key(emptyKey)));
                        }
                        return;
                    }
                    var plan = await BookmarkSwitchPlanAsync(prior, field, to);
                    var lines = plan.Lines.Select((line, i) => new DeskPlateLine(BmkT("Design.Bookmark.Switch.Line"), BookmarkArgumentText(line), $"Design.Bookmark.Switch.Line.{i}")).ToList();
                    // Adds one line per dormant draft that the planned draft would discard,
                    // showing its raw text.
                    foreach (var key in BookmarkDormantDraftsAfter(edit, plan.Draft))
                    {
                        // Joint commit drops the other source's stale text; show it rather than erase it silently.
                        lines.Add(new DeskPlateLine(
                            BmkT("Design.Bookmark.Switch.Line"),
                            BmkF("Design.Bookmark.Switch.DropDraft", BookmarkFieldLabel(key), vm.Fields[key].RawDraftText ?? ""),
                            $"Design.Bookmark.Switch.DropDraft.{key}"));
                    }
                    // A step that is already stale skips the dialog and counts as confirmed; the
                    // stale check that follows then returns without applying anything.
                    var confirmed = BookmarkStepStale() || await AskBookmarkAsync(BookmarkArgumentText(plan.Title), BmkF("Design.Bookmark.Switch.Body", _bmkName), "confirm", BookmarkArgumentText(plan.Confirm), [], [.. lines]) == "confirm";
                    // Waits for earlier steps only after the user answers, and re-checks
                    // staleness.
                    if (!await CleanBookmarkExchangeAsync())
                    {
                        return;
                    }
                    if (!confirmed)
                    {
                        if (!BookmarkStepStale())
                        {
                            await RestoreBookmarkFieldAsync(field, before);
                        }
                        return;
                    }
                    if (BookmarkStepStale())
                    {
                        return;
                    }
                    if (field == "i.src")
                    {
                        InvalidateBookmarkImport();
                    }
                    // Only keys marked true in `Occupancy` are written back from the plan's draft.
                    var occupy = plan.Draft.Where(p => Occupancy[p.Key]).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                    if (occupy.Count > 0)
                    {
                        SetBookmarkValues(occupy);
                    }
                    var from = BookmarkSwitchValue(prior, field);
                    // A plan that resolves becomes the host note. A refused one is parked as
                    // `draftNote` and handled after commit.
                    if (plan.Ok)
                    {
                        _bmkNote = () => BookmarkSwitchNote(field, from, to);
                    }
                    else
                    {
                        draftNote = () => BookmarkSwitchRefusal(field, from, to);
                    }
                    break;
                }
                case "pg.use":
                case "tr.use":
                    if (BookmarkFieldChanged())
                    {
                        // The flag is read with false as its default; only the dormant lines are
                        // used, joined with the clause separator.
                        var (_, dormantLines) = BookmarkParameterResolver.UseSwitch(field, BookmarkParameterResolver.Flag(values, field, false));
                        _bmkNote = () => string.Join(BmkT("Design.Bookmark.Arg.ClauseSeparator"), dormantLines.Select(BookmarkArgumentText));
                    }
                    break;
            }
            // The shared wait for every path. If the queue was already awaited, only the staleness
            // check remains.
            if (!await CleanBookmarkExchangeAsync() || BookmarkStepStale())
            {
                return;
            }
            // Dormant drafts are dropped before `_bmkPriorInput` is snapshotted, so the snapshot
            // and the rebuilt panel both reflect the pruned input.
            var dropped = DropBookmarkDormantDrafts(edit);
            _bmkPriorInput = BookmarkValues();
            vm.RefreshResolution();
            SyncBookmark2DWithDraft();
            RefreshBookmarkPanel();
            ScheduleBookmarkBuild();
            if (dropped.Count > 0)
            {
                Func<string?> droppedNote = () => BmkF("Design.Bookmark.Host.DropDorm", string.Join(BmkT("Design.Bookmark.Arg.ClauseSeparator"), dropped.Select(BookmarkFieldLabel)));
                var stepNote = _bmkNote;
                // Chains the notes: a step note "A" and dropped note "B" become "A", the
                // separator, then "B".
                _bmkNote = stepNote is null
                    ? droppedNote
                    : () => stepNote() + BmkT("Design.Bookmark.Arg.ClauseSeparator") + droppedNote();
                vm.AppendLocalizedStatus(droppedNote);
            }
            if (draftNote is not null)
            {
                // Once the exchange commits, park the refusal instead of repeating it each keystroke.
                _bmkSwitchDraftNote = (CadTemplateInstance.Hash(BookmarkValues()), draftNote);
                // Shown immediately only while the resolution is invalid.
                if (!vm.Resolution.IsValid)
                {
                    vm.AppendLocalizedStatus(draftNote);
                }
            }
        }
        finally
        {
            // Runs on every return, including early ones. It removes this step's queued draft,
            // completes its queue tail so the next step can proceed, and releases the hold.
            _bmkQueuedSteps.RemoveAll(q => ReferenceEquals(q.Item1, token));
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        async Task<bool> CleanBookmarkExchangeAsync()
        {
            if (!registered)
            {
                registered = true;
                // Awaited once per step; `ConfigureAwait(true)` resumes on the captured context.
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            }
            return !BookmarkStepStale();
        }

        // The step is stale once the session or panel is replaced or the queue generation moves on.
        bool BookmarkStepStale()
            => !ReferenceEquals(_bmkEdit, edit) || !ReferenceEquals(_bmkPanel, vm) || _bmkQueueGeneration != generation;

        // The clicked field really moved from its value before the click.
        bool BookmarkFieldChanged()
            => !before.TryGetValue(field, out var old) || !Equals(old, values[field]);

        // The input a switch changes away from: the values before the click.
        Dictionary<string, TemplateParameterValue> PriorFileBookmark()
            => new(before, StringComparer.Ordinal);

        // A source choice by its display name, and a resource key by its text.
        string SourceLabel(string value) => BookmarkChoiceName(field, value);
        // Looks up a resource key's text.
        string Key(string key) => BmkT(key);

        // The host note of a switch, and of a switch whose new combination still has issues.
        string BookmarkSwitchNote(string switchField, string from, string to)
            => BmkF("Design.Bookmark.Host.Switched", BookmarkChoiceName(switchField, from), BookmarkChoiceName(switchField, to));
        // Names the target choice together with the formatted issues of the current resolution.
        string? BookmarkSwitchRefusal(string switchField, string from, string to)
            => BmkF("Design.Bookmark.Host.SwitchedDraft", BookmarkChoiceName(switchField, to), vm.FormatIssues(vm.Resolution.Issues));
    }

    /// <summary>
    /// Returns a resource key explaining an empty source. This happens when "i.src" moves to "svg"
    /// with no SVG reference, or to "draw" with no item in the "draw" namespace. Any other field or
    /// value gives null.
    /// </summary>
    private static string? BookmarkEmptySource(IReadOnlyDictionary<string, TemplateParameterValue> values, string field, string to)
        => field switch
        {
            "i.src" when to == "svg" && BookmarkParameterResolver.SvgReference(values) is null => "Design.Bookmark.Source.NoArtSvg",
            "i.src" when to == "draw" && BookmarkParameterResolver.Items(values)?.Any(i => i.Namespace == "draw") != true => "Design.Bookmark.Source.NoArtDraw",
            _ => null
        };

    // The committed value a switch would exchange away from: a boolean's current canonical ("true"/"false") or an
    // enumeration's current member, empty when the key is absent.
    private static string BookmarkSwitchValue(IReadOnlyDictionary<string, TemplateParameterValue> values, string field)
        => values.TryGetValue(field, out var value)
            ? value switch { TemplateBooleanValue b => b.Value ? "true" : "false", TemplateEnumValue e => e.Value, TemplateTextValue t => t.Value, _ => "" }
            : "";

    /// <summary>
    /// Yields first, so the restore runs after the caller's current synchronous work rather than
    /// inside it.
    /// </summary>
    private async Task RestoreBookmarkFieldAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        await Task.Yield();
        RestoreBookmarkField(field, before);
    }

    /// <summary>
    /// Does nothing without a session, a panel, or a value for the field in `before`. If the
    /// restored input matches the committed parameters of an applied edit, the commit is reused;
    /// otherwise a build is scheduled.
    /// </summary>
    private void RestoreBookmarkField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_bmkEdit is not { } edit || _bmkPanel is null || !before.TryGetValue(field, out var was))
        {
            return;
        }
        SetBookmarkValues(new Dictionary<string, TemplateParameterValue> { [field] = was });
        edit.ResolveDraft(field);
        _bmkPriorInput = BookmarkValues();
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, BookmarkValues(), edit.Committed?.Parameters))
        {
            UpdateBookmarkEligibility();
            RefreshBookmarkPanel();
            return;
        }
        ScheduleBookmarkBuild();
    }

    /// <summary>
    /// Shows a confirm dialog and returns the chosen key. A serial ensures that only the newest
    /// dialog's end resets confirm state.
    /// </summary>
    internal async Task<string> AskBookmarkAsync(
        string title, string body, string confirmKey, string confirmText, IEnumerable<(string Choice, string Label, string Key)> options,
        IEnumerable<DeskPlateLine>? details = null, bool confirmEnabled = true, string? cancel = null)
    {
        var serial = ++_bmkConfirmSerial;
        _bmkConfirming = true;
        // Cancels any pending delay while the dialog is open.
        _bmkDelay?.Cancel();
        Task<string> task = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
        _bmkConfirmTask = task;
        try
        {
            return await task;
        }
        finally
        {
            EndBookmarkConfirm(serial);
        }
    }

    /// <summary>
    /// Ignores the end of a dialog that a newer one has superseded.
    /// </summary>
    private void EndBookmarkConfirm(long serial)
    {
        if (serial != _bmkConfirmSerial)
        {
            return;
        }
        _bmkConfirming = false;
        _bmkConfirmTask = null;
        if (_bmkEdit is not { } edit || _bmkPanel is not { } vm)
        {
            return;
        }
        // Runs only when no draft errors, deferred drafts or queue work remain and the edit is in
        // `Draft` or `Stale`. Then an unchanged input restores the commit; any other input
        // schedules a build and skips the refresh.
        if (edit.DraftErrors.Count == 0 && _bmkDeferredDrafts.Count == 0 && !BookmarkQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, BookmarkValues(), edit.Committed?.Parameters))
            {
                vm.IsBuilding = false;
                BmkStatus(vm, "Design.Bookmark.Host.SameInput", edit.Committed!.ResultVersion);
                UpdateBookmarkEligibility();
            }
            else
            {
                ScheduleBookmarkBuild();
                return;
            }
        }
        RefreshBookmarkPanel();
    }

    /// <summary>
    /// Switches the whole input to a preset after a confirmation. An unknown preset id, a pending
    /// field edit or a failed 2D gate stops it first.
    /// </summary>
    public async Task ChangeBookmarkPresetAsync(string presetId)
    {
        if (_bmkEdit is not { } edit || _bmkPanel is not { } vm || !BookmarkTemplateDefinition.PresetIds.Contains(presetId))
        {
            return;
        }
        // A field with pending input is focused instead of switching.
        if (BookmarkPendingInput(edit) is { } pendingField)
        {
            BookmarkLocate(pendingField);
            return;
        }
        if (!await PassBookmark2DGateAsync(BmkT("Design.Bookmark.Target.Preset")) || edit != _bmkEdit)
        {
            return;
        }

        var before = BookmarkValues();
        // Both the current and the preset values go through `BookmarkTextAsync` before planning.
        await BookmarkTextAsync(before, CancellationToken.None);
        await BookmarkTextAsync(BookmarkTemplateDefinition.CreatePreset(presetId), CancellationToken.None);
        // Planning runs on the thread pool; the session and panel are checked again once it
        // returns.
        var plan = await Task.Run(() => BookmarkParameterResolver.PresetSwitch(before, presetId, IsBookmarkImportPending, Bookmark2DIsOpen, BookmarkSwitchEvaluate));
        if (edit != _bmkEdit || !ReferenceEquals(vm, _bmkPanel))
        {
            return;
        }
        // Compares canonical forms, so a preset identical to the current input only reports that
        // and asks nothing.
        if (BookmarkParameterResolver.Canonical(plan.Draft) == BookmarkParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Preset.Same"));
            return;
        }
        if (await AskBookmarkAsync(BookmarkArgumentText(plan.Title), BmkF("Design.Bookmark.Preset.Body", _bmkName), "confirm", BookmarkArgumentText(plan.Confirm), [],
                plan.Lines.Select((line, i) => new DeskPlateLine(BmkT("Design.Bookmark.Preset.Line"), BookmarkArgumentText(line), $"Design.Bookmark.Preset.Line.{i}")).ToArray()) != "confirm"
            || edit != _bmkEdit || !ReferenceEquals(vm, _bmkPanel))
        {
            return;
        }
        // A user edit during the confirm supersedes the preset rather than being overwritten.
        if (BookmarkPendingInput(edit) is not null || BookmarkParameterResolver.Canonical(BookmarkValues()) != BookmarkParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Preset.Stale"));
            return;
        }
        // Commits the preset's draft and records the step as "preset" against the values before
        // the switch.
        InvalidateBookmarkImport();
        SetBookmarkValues(plan.Draft);
        vm.RefreshResolution();
        _bmkNote = () => BmkF("Design.Bookmark.Host.PresetChanged", BookmarkPresetName(presetId));
        BookmarkStepChanged("preset", before);
    }
}
