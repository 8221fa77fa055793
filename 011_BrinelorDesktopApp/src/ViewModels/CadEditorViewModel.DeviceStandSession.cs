/*
 * Runs the CAD editor's device-stand template edit session. It tears the session down, recomputes
 * output eligibility and the panel buttons, keeps the session in step with document changes, and
 * decides what happens when the user selects other items. It also turns device-stand argument
 * strings back into localized UI text by matching them against role, structure, fragment and
 * phrase tables. All session state lives in the shared `_stand*` fields, which CloseDeviceStand
 * resets together. Most session methods return early when `_standEdit` or `_standPanel` is null.
 * The dimension helpers choose the viewport target item and the banner for the active stand.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Geo = TorviNia.Geometry;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Increments `_standFinishRequest` and `_standConfirmSerial` rather than resetting them, so
    /// any value captured before closing no longer matches the current one.
    /// </summary>
    void CloseDeviceStand()
    {
        // Runs before `_standEdit` is disposed and nulled below, because it needs the edit's
        // instance id.
        if (_standEdit is { } standEdit)
            _session.ForgetAutomaticTemplateName(standEdit.InstanceId);
        _standFinishRequest++;
        _standFailure = null;
        _standQueuedSteps.Clear();
        _standStepQueue = null;
        _standDeferredDrafts.Clear();
        _standLastStepStructural = false;
        _standDelay?.Cancel();
        _standDelay?.Dispose();
        _standDelay = null;
        _standConfirmSerial++;
        _standConfirming = false;
        // The confirmation dialog is cancelled only while its task is still running.
        if (_standConfirmTask is { IsCompleted: false })
            DeskPlateDialog.Cancel();
        _standConfirmTask = null;
        _standEdit?.Dispose();
        _standEdit = null;
        // Handlers are detached before the panel is disposed, so panel events cannot reach the
        // closed session.
        if (_standPanel is { } panel)
        {
            panel.FieldChanged -= DeviceStandFieldChanged;
            panel.DraftChanged -= DeviceStandDraftChanged;
            panel.EditEnded -= DeviceStandEditEnded;
            panel.PropertyChanged -= DeviceStandPanelPropertyChanged;
            panel.Dispose();
        }
        // TemplateSettings is cleared only if it still shows this panel, since another editor's
        // panel may have replaced it.
        if (ReferenceEquals(TemplateSettings, _standPanel)) TemplateSettings = null;
        _standPanel = null;
        _standCandidate = null;
        _standTicket = null;
        _standResult = null;
        _standPriorInput = null;
        _standMembersNote = null;
        ResetDeviceStandView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        // Notifications are raised after every field has been cleared, so bindings read the closed
        // state.
        OnPropertyChanged(nameof(IsDeviceStandOpen));
        OnPropertyChanged(nameof(DeviceStandFocusRole));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    void UpdateDeviceStandEligibility()
    {
        // When the draft cannot be output, the nameplate output token source is swapped for a new
        // one, which cancels work tied to the old token.
        if (_standEdit?.CanOutput == false)
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // Stays true when no ids are selected or when the check throws
                // InvalidOperationException. Only a selection that passes the check leaves the
                // open preview unchanged; otherwise the preview is marked stale and cannot be
                // confirmed.
                var sameSelection = true;
                if (_cadOutputItemIds is { Length: > 0 } selectedIds)
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(selectedIds.ToHashSet());
                        sameSelection = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (sameSelection)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_standPanel is { } panel && _standEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput;
            var canCompleteAfterBuild = panel.CanFinishAfterBuild(edit);
            // Finishing is allowed when the current result can be applied, or when the panel can
            // finish once a build completes.
            panel.CanFinish = panel.CanApply | canCompleteAfterBuild;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsDeviceStandOpen));
    }

TemplateOutputBlock? DeviceStandOutputBlock(Guid itemId)
{
    // Returns null, meaning no block, unless an open stand edit cannot output.
    if (_standEdit is not { } edit || edit.CanOutput || _standPanel is null) return null;
    var committed = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
    // `&&` binds tighter than `||`. The item counts as the stand's if it is listed in the
    // committed instance's outputs or mapped to a current role.
    if (!(committed is not null && committed.Outputs.Any(o => o.ItemId == itemId) || _standItemIds.ContainsValue(itemId))) return null;
    var objectName = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _standName;
    var draftErrors = edit.DraftErrors.ToArray();
    bool committedError = false;
    string detail;
    // The detail follows a fixed priority: no saved commit, then draft errors, then a build
    // failure while Invalid, then the building or not-generated text. committedError is set when
    // the cause is tied to a field key or resource.
    if (edit.Committed is null || committed is null) detail = CadTexts["DeviceStand.Host.OutputNoSaved"];
    else if (draftErrors.Length > 0)
        {
            detail = TemplateDraftCauses(_standPanel, draftErrors);
            committedError = draftErrors[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _standFailure is { } failure)
        {
            detail = CadTexts.Format("Template.Host.OutputBlock.FailureFull", CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_standPanel, failure.Resource), TemplateTrimSentence(failure.Detail())));
            committedError = failure.Resource is not null;
        }
        else { detail = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];  ; }
    return TemplateOutputBlockFor(itemId, objectName, "DeviceStand", edit.Committed?.ResultVersion, detail, detail, committedError);
}

internal static string DeviceStandChoiceName(string field, string value)
{
    var key = TemplateUiText.ChoiceKey("Design.DeviceStand", field, value);
    // For the `struct` field the fallback is the structure's display name; for other fields it is
    // the raw value.
    string? fallbackName = field == "struct" ? DeviceStandTemplateDefinition.StructureName(value) : value;
    return TemplateUiText.Resolve(key, fallbackName);
}

/// <summary>
/// Tries role names, structure names, a single fragment, a bracketed group, separated lists and a
/// single list phrase, in that order. Returns null when none matches.
/// </summary>
internal static string? DeviceStandArgument(string piece)
{
    foreach (var role in new[] { "body", "plate", "base" })
        if (DeviceStandTemplateDefinition.RoleName(role) == piece)
            return DeviceStandRoleName(role);
    foreach (var structure in DeviceStandTemplateDefinition.Structures)
        if (DeviceStandTemplateDefinition.StructureName(structure) == piece)
            return DeviceStandStructureName(structure);
    var fragmentKey = DeviceStandFragmentKey(piece);
    if (fragmentKey is not null)
        return UiTexts[fragmentKey];
    if (DeviceStandGroup(piece) is { } group)
        return group;
    // Only the first separator found is used, the full-width semicolon before the ideographic
    // comma. A list translates only if every element resolves.
    foreach (var separator in new[] { "；", "、" })
        if (piece.Contains(separator, StringComparison.Ordinal))
        {
            var items = piece.Split(separator).Select(i => DeviceStandFragmentKey(i) is { } key ? UiTexts[key] : DeviceStandGroup(i) ?? DeviceStandListItem(i)).ToArray();
            return items.All(i => i is not null) ? string.Join(UiTexts[separator == "；" ? "DeviceStand.Arg.ItemSeparator" : "Template.Host.ListSeparator"], items!) : null;
        }
    return DeviceStandListItem(piece) ?? null;
}

static string? DeviceStandGroup(string piece)
{
    // Requires full-width square brackets around at least one character, so an empty `［］` (length
    // 2) is rejected. Every comma-separated name inside must be a known fragment, or the whole
    // group yields null.
    if (!piece.StartsWith('［') || !piece.EndsWith('］') || piece.Length < 3) return null;
    var items = piece[1..^1].Split("、").Select(n => DeviceStandFragmentKey(n) is { } key ? UiTexts[key] : null).ToArray();
    return items.All(n => n is not null) ? UiTexts.Format("DeviceStand.Arg.Group", string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], items!)) : null;
}

static string? DeviceStandFragmentKey(string piece)
{
    // A reverse lookup by value. When nothing matches, FirstOrDefault returns a default pair whose
    // Key is null.
    var key = DeviceStandParameterResolver.Fragments.FirstOrDefault(p => p.Value == piece).Key;
    return key is null ? null : "DeviceStand.Arg." + key;
}

static string[]? DeviceStandPhrase(string format, string piece)
{
    // Turns a format such as "{0} x {1}" into the anchored regex "^(.+?) x (.+?)$", escaping the
    // literal text. Regexes are cached per format in DeviceStandPhrases and have a 200 ms match
    // timeout. Only single-digit placeholders are recognized.
    var pattern = DeviceStandPhrases.GetOrAdd(format, static f => new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d\}").Select(Regex.Escape)) + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
    var match = pattern.Match(piece);
    // Group 0 is the whole match, so it is skipped. For "10 x 20" the result is ["10", "20"].
    return match.Success ? match.Groups.Cast<Group>().Skip(1).Select(g => g.Value).ToArray() : null;
}

/// <summary>
/// Tries every phrase whose key starts with "item." in the enumeration order of Phrases. The first
/// match is formatted with localized arguments; null means none matched.
/// </summary>
static string? DeviceStandListItem(string item) =>
    (from pair in DeviceStandParameterResolver.Phrases where pair.Key.StartsWith("item.", StringComparison.Ordinal)
        select (Key: pair.Key, Parts: DeviceStandPhrase(pair.Value, item)) into match where match.Parts is not null
        select UiTexts.Format("DeviceStand.Arg." + match.Key, match.Parts!.Select(object (a) => DeviceStandPhraseArgument(a)).ToArray()))
    .FirstOrDefault();

bool LocateDeviceStandOutputProblem(Guid itemId)
{
    if (_standEdit is not { } edit || _standPanel is null) return false;
    // Maps the item back to its role. Returns false when the item is not one of the stand's
    // outputs.
    var role = _standItemIds.FirstOrDefault(pair => pair.Value == itemId).Key;
    if (role is null) return false;
    FocusDeviceStandRole(role, true);
    var failureField = edit.State == TemplateEditState.Invalid ? _standFailure?.Resource : null;
    // The first draft error field wins; a build failure's resource is used only while the edit is
    // Invalid. Returns true even when there is no field to locate.
    if ((edit.DraftErrors.Keys.FirstOrDefault() ?? failureField) is { } field) DeviceStandLocate(field);
    return true;
}

    void SynchronizeDeviceStandSession()
    {
        // Skipped while a commit is in progress. A document from another project closes the
        // session.
        if (_standCommitting || _standEdit is null || _standPanel is null) return;
        var document = _session.Document;
        if (document.ProjectId != _standEdit!.ProjectId)
        {
            CloseDeviceStand();
            return;
        }
        if (ReferenceEquals(document, _standObservedDocument)) return;
        var previous = _standObservedDocument; _standObservedDocument = document;
        // If the object, procedural and item collections are the same references, the geometry is
        // unchanged, so only the dimensions are refreshed.
        if (previous is not null && ReferenceEquals(previous.Objects, document.Objects) && ReferenceEquals(previous.Procedural, document.Procedural) && ReferenceEquals(previous.Items, document.Items))
        { RefreshViewportDimensions(); return; }
        var edit = _standEdit!;
        var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // A preview that has not been applied is re-anchored only when its instance has
        // disappeared.
        if (!edit.IsApplied) { if (instance is null) ReanchorDeviceStandPreviewAsync(edit); return; }
        if (instance is null)
        {
            // Read before CloseDeviceStand, which disposes the edit.
            var draftWasPending = !edit.CanOutput;
            CloseDeviceStand();
            SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(draftWasPending ? CadTexts["DeviceStand.Host.RemovedPending"] : CadTexts["DeviceStand.Host.Removed"]));
            return;
        }
        var committed = edit.Committed;
        // A matching fingerprint and result version mean the change came from this session's own
        // commit, so only the views are refreshed. Anything else is an outside change that drops
        // pending steps and reloads.
        if (committed is not null && instance.InputFingerprint == committed.InputFingerprint && instance.ResultVersion == committed.ResultVersion)
        {
            UpdateDeviceStandEligibility();
            RefreshDeviceStandPanel();
            RefreshViewportDimensions();
            return;
        }
        var draftWasDropped = !edit.CanOutput;
        DropDeviceStandPendingSteps();
        ReloadDeviceStandFrom(instance, draftWasDropped ? "DeviceStand.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    bool TryLeaveDeviceStandForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_standEdit is not { } edit) return true;
        var targetRole = _standItemIds.ToDictionary(pair => pair.Value, pair => pair.Key);
        // If every target item belongs to a stand role, the session stays open and focuses the
        // first item's role. An empty target falls through to the other rules.
        if (itemIds.Count > 0 && itemIds.All(targetRole.ContainsKey))
        {
            var role = targetRole[itemIds.First()];
            if (role != _standFocusRole) FocusDeviceStandRole(role, true);
            return true;
        }
        // An unapplied preview blocks the switch. A draft that can be output closes without
        // asking. Otherwise the question runs asynchronously and the switch is refused for now.
        if (!edit.IsApplied) { _standPanel!.SetStatusResource("DeviceStand.Host.PreviewSwitchBlocked"); return false; }
        if (edit.CanOutput) { CloseDeviceStand(); return true; }
        _ = AskLeaveDeviceStandAsync([.. itemIds]);
        return false;
    }

    async Task AskLeaveDeviceStandAsync(Guid[] targetItems)
    {
        // Only the "discard" answer proceeds; any other result, including a cancelled dialog,
        // keeps the session open.
        if (await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.DeviceStand"], CadTexts["DeviceStand.Host.SwitchBody"], "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]) is not "discard") return;
        CloseDeviceStand();
        // The targets are re-selected only if all of them still exist after closing; otherwise the
        // selection is cleared.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id))) SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Rounds to 2 decimals before formatting with the resolver's F.
    /// </summary>
    static string DsMm(double value) => DeviceStandParameterResolver.F(Math.Round(value, 2));

    /// <summary>
    /// Math.Round uses round-half-to-even by default, so 2.5 with 0 digits gives "2". "0.##" drops
    /// trailing zeros, so 4.10 becomes "4.1".
    /// </summary>
    static string DsNumber(double value, int digits = 2) =>
        Math.Round(value, digits).ToString("0.##", CultureInfo.CurrentCulture);

    static ViewportDimensionGroupOption[] DeviceStandDimensionGroups => DimensionGroups("devicestand", ("auto", "Template.Dim.Group.AutoShort"), ("overall", "DeviceStand.Dim.Group.Overall"), ("fit", "DeviceStand.Dim.Group.Fit"), ("structure", "DeviceStand.Dim.Group.Structure"), ("charging", "DeviceStand.Dim.Group.Charging"));

    Guid? DeviceStandDimensionTarget()
    {
        Guid itemId;
        if (_standEdit is not null)
        {
            // While editing, the target is the focused role's item, with no template id check.
            if (!_standItemIds.TryGetValue(_standFocusRole!, out itemId)) return null;
            return itemId;
        }
        else if (!(_pcoEdit is not null || _plqEdit is not null || _hpdEdit is not null || _pfrEdit is not null || _ffgEdit is not null || _pclEdit is not null || _plnEdit is not null || _pltEdit is not null || _shwEdit is not null || _tcapEdit is not null || _kplEdit is not null || _lhkEdit is not null || _bgcEdit is not null || _tbrEdit is not null || _srkEdit is not null || _sdhEdit is not null || _hphEdit is not null || _windEdit is not null || _clipEdit is not null || _lidEdit is not null || _penEdit is not null || _trayEdit is not null || _boxEdit is not null || _doorEdit is not null || _labelEdit is not null || _deskEdit is not null || _nameplateEdit is not null) && _selectedDesignItemIds is [var id])
            itemId = id;
        else return null;
        // Otherwise it needs no other template edit open and exactly one selected item, and that
        // item's part set must use the device-stand template.
        return _session.FindPartSetByItem(itemId)?.Instance.TemplateId == "stands-holders.device-stand" ? itemId : null;
    }

    /// <summary>
    /// The auto group follows the last edited field group during an edit, and is "overall"
    /// otherwise.
    /// </summary>
    string DeviceStandAutoGroup => _standEdit is null ? "overall" : _standLastFieldGroup!;
    string? DeviceStandDimensionBanner()
    {
        // No banner is shown while the current result is usable. The order is building, then the
        // committed version, then a preview message only if a preview result exists.
        if (_standEdit is not { } edit || edit.CanUseCurrentResult) return null;
        if (edit.State == TemplateEditState.Building) return CadTexts["DeviceStand.Dim.Banner.Building"];
        if (edit.Committed is { } committed) return CadTexts.Format("DeviceStand.Dim.Banner.Committed", committed.ResultVersion);
        return _standResult is null ? null : CadTexts["DeviceStand.Dim.Banner.Preview"];
    }

}
