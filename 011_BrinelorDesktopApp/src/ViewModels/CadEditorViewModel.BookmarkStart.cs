using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.BearingHousing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Localization;
using System.IO;
using System.Numerics;
using System.Text.Json;
using Avalonia;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private int _brhProgress;
    private bool _bmkLastStepStructural;
    // The draft generation carried in the owner token.
    private long _bmkDraftGeneration;

    private void RefreshBearingHousingViewBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, BearingHousingEvaluation? current, bool pending, BearingHousingEvaluation? source, TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
    {
        // The Path block: the layer summary and the first path issues.
        _brhBlockSource = source;
        // The notice is built from the current, pending and source evaluations for the "path"
        // block before the status and issue lists are rebuilt.
        _brhBlockNotice = BearingHousingSourceNotice(current, pending, source, shown, "path");

        List<DeskPlateLine> status = new();
        BearingHousingStatus? state = source?.Status;
        if (state is not null)
        {
            string? path = state.Of("P");
            // The path line is added only when the status has a non-empty "P" entry.
            if (path is { Length: > 0 }) status.Add(new DeskPlateLine(BearingHousingLayerName("P"), BearingHousingStatusText(state, "P"), "Design.BearingHousing.Path.Layer") { WrapLabel = true });
        }
        _brhBlockStatus = status;

        List<DeskPlateNotice> issues = new();
        if (source is not null)
            foreach (BearingHousingIssue issue in source.Issues.Where(i => i.Layer == "P").Take(4))
                issues.Add(new DeskPlateNotice(issue.IsError ? PpNoticeKind.Danger : issue.IsWarning ? PpNoticeKind.Warning : PpNoticeKind.Info, BearingHousingIssueText(issue), "Design.BearingHousing.Path.Issue." + issue.Code));
        _brhBlockIssues = issues;

        RefreshBearingHousingProcessBlock(vm, source);
    }

    private IReadOnlyList<DeskPlateChip> BearingHousingObservationChips(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
        => BearingHousingCardChips(instance);

    private IEnumerable<DeskPlateLine> BearingHousingItemObservationLines(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
        => BearingHousingCardLines(instance);

    private ModelWorkspaceSnapshot ApplyBearingHousingObservation(TorviNia.Core.Models.CadDocument document, ModelWorkspaceSnapshot snapshot)
        => ProjectBearingHousingObservation(document, snapshot);

    private string? BearingHousingRegionAt(string role, Guid objectId, WorkspacePoint3 hit)
        => BearingHousingRegionAtCore(role, objectId, hit);

    private static ViewportDimensionGroupOption[] BearingHousingDimensionGroups => BearingHousingGroupsOfLanguage;

    private Guid? BearingHousingDimensionTarget() => BearingHousingDimensionTargetOf();

    private string? BearingHousingDimensionBanner() => BearingHousingDimensionBannerOf();

    private ViewportDimensionSet? BuildBearingHousingDimensionSet(TorviNia.Core.Models.CadDocument document, Guid target, string? group, bool assembly)
        => BuildBearingHousingDimensions(document, target, group, assembly, _brhViewMode, _brhProgress, BearingHousingDraftModel, BearingHousingSavedModel, WarmBearingHousing, true);

    private ViewportDimensionSet? BuildBearingHousingReferenceSet(TorviNia.Core.Models.CadDocument document, Guid target, bool assembly)
        => BuildBearingHousingDimensions(document, target, "env", assembly, _brhViewMode, _brhProgress, BearingHousingDraftModel, BearingHousingSavedModel, WarmBearingHousing, false);


    // --- Single Bookmark dialog ---
    // One dialog creates and edits a bookmark: parameters change a live draft session
    // and the panel's fields hold the pending inputs.

    public bool IsBookmarkOpen => _bmkEdit is not null;

    public Guid? BookmarkInstanceId => _bmkEdit?.InstanceId;

    internal IReadOnlyDictionary<string, Guid> BookmarkItemIds => _bmkItemIds;

    /// <summary>
    /// The Bookmark dialog's current owner token: the edit session, the panel, the project owner and the draft generation.
    /// </summary>
    internal BookmarkOwnerToken BookmarkOwnerNow() => new(_bmkEdit, _bmkPanel, CadProjectOwner, _bmkDraftGeneration);

    /// <summary><see langword="true"/> while the token's draft and project still own the workspace.</summary>
    internal bool BookmarkOwned(BookmarkOwnerToken token)
        => ReferenceEquals(token.Edit, _bmkEdit) && ReferenceEquals(token.Panel, _bmkPanel)
           && token.Project == CadProjectOwner && token.DraftGeneration == _bmkDraftGeneration;

    public Task StartBookmarkAsync(string preset, CancellationToken token = default)
        => StartBookmarkCoreAsync(BookmarkTemplateDefinition.CreatePreset(BookmarkTemplateDefinition.PresetIds.Contains(preset) ? preset : "P01"), existing: null, token);

    public Task EditBookmarkAsync(CadPartSetTemplateInstance instance, CancellationToken token = default)
        => StartBookmarkCoreAsync(null, instance, token);

    internal Task StartBookmarkWithValuesAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
        => StartBookmarkCoreAsync(values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), existing: null, token);

    private void BookmarkFieldChanged(object? sender, string field)
    {
        // Changes raised while values are written programmatically, or after the dialog has
        // closed, are ignored.
        if (_bmkUpdating || _bmkEdit is null || _bmkPanel is null) return;
        if (BookmarkTemplateDefinition.ShowKeys.Contains(field))
        {
            // A show switch refreshes the view and reports its line in the status.
            BookmarkShowChanged();
            // The switch key is the part of the field before the first dot. For example, "hl.on"
            // gives "hl".
            string switchKey = field.Split('.')[0];
            // A missing show flag counts as on.
            string line = BookmarkParameterResolver.ShowSwitchLine(switchKey, BookmarkParameterResolver.Flag(BookmarkValues(), field, fallback: true));
            _bmkPanel.SetLocalizedStatus(() => BookmarkArgumentText(line));
        }
        else HandleBookmarkFieldChangedAsync(field);
    }

    private void BookmarkStepChanged(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_bmkUpdating || _bmkEdit is null || _bmkPanel is null) return;
        HandleBookmarkFieldChangedAsync(field, before);
    }

    private async Task HandleBookmarkFieldChangedAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await HandleBookmarkFieldCoreAsync(field, clickBefore);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            // The panel may already be gone by the time the step fails, so the status is set only
            // if it is still there.
            _bmkPanel?.SetFailureStatus(ex, false);
        }
    }

    private static bool BookmarkSwitchMayConfirm(string field) => BookmarkSwitchFields.Contains(field);

    /// <summary>
    /// Fields whose change is a structural step: the switch fields and the listed structural keys.
    /// </summary>
    internal static bool IsBookmarkStructuralField(string field)
        => BookmarkSwitchFields.Contains(field)
           || field is "t1.am" or "hl.on" or "bd.on" or "lay" or "pg.use" or "tr.use" or "pg.src" or "preset"
               or "pr.mat" or "import" or "out.pose" or "evidence" or "tr.keep" or "graphic" or "content" or "correction";

    private static bool IsBookmarkMultiField(string field)
        => field is "correction" or "evidence" or "preset" or "graphic" or "content" or "import";

    // The inputs before a step: the prior input (or the given values when there is none),
    // overlaid with the After values of every queued step.
    private Dictionary<string, TemplateParameterValue> BookmarkInputBeforeClick(Dictionary<string, TemplateParameterValue> values)
    {
        // Without a prior input the given values are the baseline, and the map is returned as is,
        // so it is shared with the caller rather than copied. Only when steps are queued does a
        // fresh ordinal map take the overlay.
        Dictionary<string, TemplateParameterValue> fallback = _bmkPriorInput ?? values;
        if (_bmkQueuedSteps.Count == 0) return fallback;
        Dictionary<string, TemplateParameterValue> map = new(fallback, StringComparer.Ordinal);
        // Queued steps are applied in queue order, so a key changed by two queued steps ends with
        // the later step's After value.
        foreach ((object _, string _, IReadOnlyDictionary<string, TemplateParameterValue> _, IReadOnlyDictionary<string, TemplateParameterValue> After) in _bmkQueuedSteps)
            foreach ((string key, TemplateParameterValue value) in After)
                map[key] = value;
        return map;
    }

    /// <summary>
    /// The queue counts as busy while steps wait or the last worker task has not yet completed.
    /// </summary>
    private bool BookmarkQueueBusy => _bmkQueuedSteps.Count > 0 || _bmkStepQueue is { IsCompleted: false };
    /// <summary>
    /// The dialog's own pending-commit state: a busy worker or a structural last step whose delta is
    /// still live.
    /// </summary>
    private bool BookmarkStepPending(TorviNia.Core.Templates.TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> before)
        => BookmarkQueueBusy || (_bmkLastStepStructural && NeedsBookmarkPriorCommit(edit, before));

    /// <summary>
    /// The before/after pair for a step: the field itself, or every key for a multi field;
    /// a key is kept when both sides carry it and it changed (the field itself always).
    /// </summary>
    private static (Dictionary<string, TemplateParameterValue> Before, Dictionary<string, TemplateParameterValue> After) BookmarkStepChanges(string field, IReadOnlyDictionary<string, TemplateParameterValue> before, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        Dictionary<string, TemplateParameterValue> edited = new(StringComparer.Ordinal), after = new(StringComparer.Ordinal);
        // A single field yields at most one pair. A multi field walks every key of the new values,
        // and a key present only in the before map is never reported.
        foreach (string key in IsBookmarkMultiField(field) ? values.Keys : [field])
            // Both sides must carry the key.
            if (before.TryGetValue(key, out TemplateParameterValue? started) && values.TryGetValue(key, out TemplateParameterValue? resulting) && (key == field || !Equals(started, resulting)))
            { edited[key] = started; after[key] = resulting; }
        return (edited, after);
    }

    private static IReadOnlyList<string> BookmarkDormantDraftsAfter(
        TorviNia.Core.Templates.TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> after)
    {
        // A draft whose key is no longer visible after the step is dormant.
        if (edit.DraftErrors.Count == 0) return Array.Empty<string>();
        // Keys are compared ordinally, matching the ordinal maps used throughout the dialog.
        HashSet<string> active = BookmarkVisibleKeys(after).ToHashSet(StringComparer.Ordinal);
        // The result is a snapshot array, so later changes to the session's drafts do not alter
        // it.
        return [.. edit.DraftErrors.Keys.Where(key => !active.Contains(key))];
    }

    /// <summary>
    /// Resolve and discard the dormant drafts (see BookmarkDormantDraftsAfter) and return their keys.
    /// </summary>
    private IReadOnlyList<string> DropBookmarkDormantDrafts(TorviNia.Core.Templates.TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        TemplateSettingsViewModel? panel = _bmkPanel;
        if (panel is null) return Array.Empty<string>();
        // Dormancy is judged against the panel's current values, not a step's After map, so it
        // reflects the inputs as they stand now.
        IReadOnlyList<string> dormant = BookmarkDormantDraftsAfter(edit, BookmarkValues());
        if (dormant.Count == 0) return dormant;
        // The previous flag is restored rather than cleared, so a call made while another batch is
        // already suppressing field handling leaves that suppression in place.
        bool wasUpdating = _bmkUpdating;
        _bmkUpdating = true;
        try
        {
            foreach (string key in dormant)
            {
                // Each dormant key is resolved in the session and discarded in the panel together,
                // with field handling suppressed. The discard therefore cannot start a new step.
                edit.ResolveDraft(key);
                panel.DiscardDraft(key);
            }
        }
        finally
        {
            _bmkUpdating = wasUpdating;
        }
        return dormant;
    }

    /// <summary>The dialog's current full inputs (committed baseline + pending edits).</summary>
    private Dictionary<string, TemplateParameterValue> BookmarkValues()
        => _bmkPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    /// <summary>
    /// The raw text of every pending draft that has one, by key.
    /// </summary>
    private Dictionary<string, string> BookmarkRawInputs()
    {
        Dictionary<string, string> raw = new(StringComparer.Ordinal);
        if (_bmkEdit is null || _bmkPanel is null) return raw;
        // Only keys with a pending draft error are considered, and a draft without raw text is
        // left out.
        foreach (string key in _bmkEdit.DraftErrors.Keys)
            if (_bmkPanel.Fields.TryGetValue(key, out TemplateSettingsFieldViewModel? field) && field.RawDraftText is { } text)
                raw[key] = text;
        return raw;
    }

    /// <summary>
    /// Write field values into the dialog's fields without field-change handling, then
    /// refresh the resolution and the 2D view.
    /// </summary>
    private void SetBookmarkValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The flag is set to true and later reset to false, not restored, so this method must not
        // run inside another suppressed batch that expects the flag to stay set afterwards.
        _bmkUpdating = true;
        try
        {
            foreach ((string key, TemplateParameterValue value) in values)
            {
                // Values for keys the panel has no field for are skipped silently.
                if (!_bmkPanel!.Fields.TryGetValue(key, out TemplateSettingsFieldViewModel? field)) continue;
                DesignTemplateParameterViewModel parameter = field.Parameter;
                switch (value)
                {
                    // Each setter runs only when the value differs, so unchanged fields raise no
                    // property change.
                    case TemplateNumberValue number when parameter.NumericValue != number.Value: parameter.NumericValue = number.Value; break;
                    case TemplateIntegerValue integer when parameter.NumericValue != integer.Value: parameter.NumericValue = integer.Value; break;
                    case TemplateTextValue text when parameter.TextValue != text.Value: parameter.TextValue = text.Value; break;
                    case TemplateEnumValue choice when parameter.SelectedOption != choice.Value: parameter.SelectedOption = choice.Value; break;
                    case TemplateBooleanValue flag when parameter.BooleanValue != flag.Value: parameter.BooleanValue = flag.Value; break;
                }
            }
        }
        finally
        {
            _bmkUpdating = false;
        }
        // One settle of the batch.
        _bmkPanel!.RefreshResolution();
        SyncBookmark2DWithDraft();
    }
}
