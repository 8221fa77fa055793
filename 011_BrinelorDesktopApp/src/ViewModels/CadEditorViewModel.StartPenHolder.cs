/*
 * Opens the pen holder template editor, either to create a new part set or to edit an existing
 * instance. It first checks the block reason, reuses an open session for the same instance, asks
 * the active template host to close and leaves assembly editing. It then resets every pen holder
 * field from the existing instance or from the initial or preset values, creates an edit session
 * with a new generation number, and builds and wires the settings panel. After loading the font
 * catalog and resolving fonts, it confirms after each await that its panel is still the current
 * TemplateSettings. Finally it either restores the existing result without a rebuild or builds a
 * new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task StartPenHolderCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? tab,
        CancellationToken token)
    {
        // Only an existing instance can be blocked here, and a block reason that lacks the marker
        // text does not stop opening.
        if (existing is not null
            && _session.GetPartSetBlockReason(existing.InstanceId)
                is { } reason
            && reason.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Raw(
                    PartSetBlockText(reason, "B-LOCKED-MEMBER")));
            return;
        }
        // When the same instance is already open, only the tab changes, so the open panel and its
        // draft values are kept.
        var sessionActive = _penEdit is not null
            && _penPanel is not null
            && existing?.InstanceId == _penEdit.InstanceId;
        if (sessionActive)
        {
            SelectPenHolderTab(tab);
            return;
        }
        // Opening another template host must first resolve the current one.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null
            ? "Template.Host.Target.NewPenHolder"
            : "Template.Host.Target.EditPenHolder"]))
        {
            // If leaving the current host is refused, that host stays open and nothing new is
            // opened.
            return;
        }
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(
                    DesktopDisplayMessage.Resource(
                        "Template.Host.AssemblyBusy",
                        CadTexts["Template.Title.PenHolder"]));
                return;
            }
            // If the editor is still in assembly mode after this assignment, the next check stops
            // opening.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }
        // Values come first from a copy of the existing parameters with ordinal keys, then from
        // the caller's initial values, and last from the preset.
        var starting = existing?.Parameters.ToDictionary(
            p => p.Key,
            p => p.Value,
            StringComparer.Ordinal)
            ?? initial
            ?? PenHolderTemplateDefinition.CreatePreset("F07-A");
        if (existing is not null
            && _penReferences.TryGetValue(
                existing.InstanceId,
                out var reference))
        {
            // A stored reference for this instance overrides the saved refKind parameter.
            starting["refKind"] =
                new TemplateEnumValue(reference);
        }
        // These fields are cleared so that state from a previous pen holder session does not carry
        // into this one.
        _penBlocked = null;
        _penNote = null;
        _penFailure = null;
        _penOutlineCache.Clear();
        _penSavedOutlines = existing?.TextOutlines
            ?? new Dictionary<string, TemplateTextOutline>();
        _penSavedPatterns = existing?.Patterns
            ?? new Dictionary<string, TemplateVectorRegion>();
        _penName = existing?.SuiteName
            ?? _session.NextPartSetName(
                CadTexts["Template.DefaultName.PenHolder"]);
        _penOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _penResultVersion = existing?.ResultVersion ?? 1;
        // An edited set reuses the item id of its first output, while a new set gets a fresh id.
        _penItemId = existing?.Outputs[0].ItemId
            ?? Guid.NewGuid();
        _penRegion = null;
        _penTarget = null;
        _penSoloCell = false;
        // Region and target are restored only when the saved context matches both the instance id
        // and its result version, and otherwise both stay null.
        if (existing is not null
            && _penContexts.TryGetValue(
                new(existing.InstanceId,
                    existing.ResultVersion),
                out var savedContext))
        {
            (_penRegion, _penTarget) = savedContext;
        }
        KeepPenHolderContext(starting);
        // This is a separate copy, so later changes to starting do not alter the before snapshot.
        _penBefore = starting.ToDictionary(
            p => p.Key,
            p => p.Value,
            StringComparer.Ordinal);
        _penLastFieldGroup = PenHolderTabGroup(tab ?? "style");
        // The pre-increment gives every session a new generation number, while an edit keeps the
        // instance id it already has.
        _penEdit = new TemplateEditSession<
            CadPartSetTemplateInstance>(
            _session.Document.ProjectId,
            ++_penGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            // Only new sets register an automatic name, so an existing suite name is left
            // unchanged.
            _session.RegisterAutomaticTemplateName(
                _penEdit.InstanceId,
                _penName,
                CadTexts["Template.DefaultName.PenHolder"]);
        }
        _penObservedDocument = _session.Document;
        _penResult = existing;
        // The resolver lambda reads _penRegion and _penTarget each time it runs, so later changes
        // to those fields affect resolution.
        var built = new TemplateSettingsViewModel(
            PenHolderTemplateDefinition.Definition,
            PenHolderSettingsPresentation.Definition,
            starting,
            values => PenHolderParameterResolver.Resolve(
                values,
                _penRegion,
                _penTarget))
        {
            Title = CadTexts["Template.Title.PenHolder"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = PenHolderArgument,
            RebuildCommand = new AsyncRelayCommand(
                () => RebuildPenHolderAsync()),
            ApplyCommand = new RelayCommand(ApplyPenHolder),
            CloseCommand = new RelayCommand(
                RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(
                DiscardPenHolderDraft),
            CancelCommand = new RelayCommand(ClosePenHolder),
            ApplyAndCloseCommand = new AsyncRelayCommand(
                FinishPenHolderAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                _penFinishRequest++;
                if (_penPanel is not null)
                {
                    _penPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(
                DuplicatePenHolderAsync),
            CorrectCommand = new RelayCommand<string>(
                CorrectPenHolder)
        };
        TemplateSettings = built;
        _penPanel = built;
        // When no template edit is active, output stays eligible.
        _session.TemplateOutputEligibility = () =>
            ActiveTemplateEdit?.CanOutput ?? true;
        FillPenHolderChoices(built);
        built.FieldChanged += PenHolderFieldChanged;
        built.DraftChanged += PenHolderDraftChanged;
        built.EditEnded += PenHolderEditEnded;
        built.PropertyChanged += PenHolderPanelPropertyChanged;
        // While this await runs, another editor can replace TemplateSettings, which is why the
        // check below follows it.
        var catalog = await _nameplateFonts.GetCatalogAsync(
            token);
        foreach (var role in PenHolderTemplateDefinition
            .LabelTargets)
        {
            var field = built.Fields[
                PenHolderTemplateDefinition.LabelId(
                    role,
                    "font")];
            field.FontSelected += PenHolderFontSelected;
            field.FontCatalog = catalog;
        }
        // If this panel was replaced, the method stops before resolving fonts and leaves the newer
        // editor untouched.
        if (TemplateSettings is not { } current
            || !ReferenceEquals(current, built))
        {
            return;
        }
        await ResolvePenHolderFontsAsync(
            existing,
            starting,
            token);
        if (TemplateSettings is not { } stillCurrent
            || !ReferenceEquals(stillCurrent, built))
        {
            // Another editor intervened while fonts were resolved.
            return;
        }
        RefreshPenHolderFontFields(built);
        SelectPenHolderTab(tab);
        OnPropertyChanged(nameof(IsPenHolderOpen));
        if (existing is not null)
        {
            // The existing result is accepted under its stored fingerprint and confirmed as
            // committed, so reopening it does not start a rebuild.
            var ticket = _penEdit.BeginBuild(
                existing.InputFingerprint).Item1;
            _penEdit.TryAccept(
                ticket,
                existing,
                true,
                new TemplateResultCapabilities(
                    PenHolderFontsAvailable(existing),
                    true));
            _penEdit.ConfirmCommitted(existing);
            // A missing-font status takes priority over the restored message.
            if (PenHolderMissingFontStatus(existing) is { } status)
            {
                built.SetLocalizedStatus(status);
            }
            else
            {
                built.SetStatusResource(
                    "Template.Host.Restored",
                    existing.SuiteName,
                    existing.ResultVersion);
            }
            RefreshPenHolderPanel();
            UpdatePenHolderEligibility();
        }
        else
        {
            // A new set is built at once from the starting values.
            await RebuildPenHolderAsync();
        }
        // The viewport dimensions are refreshed on both paths, after the restore or the rebuild.
        RefreshViewportDimensions();
    }
}
