/*
 * Opens the planter and shim-wedge template editors, either for a new part set or for an existing
 * instance. Both methods run the same sequence. They reject an existing set whose block reason
 * carries the fixed marker text, and stop early when that instance is already open. Next they
 * leave the active template and move out of the assembly editor. Then they rebuild the parameter
 * dictionary and reset the per-template fields. Finally they create a new edit session and
 * settings panel, wire the panel's events, and either restore the stored result or run a first
 * rebuild.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using System.Threading;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Brinelor CAD editing workspace view model.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A null existing starts a new planter from initial, or from the "F22-A" preset when initial
    /// is null. Otherwise the instance's stored parameters are edited. A non-null role chooses
    /// which member gets focus.
    /// </summary>
    private async Task StartPlanterCoreAsync(Dictionary<string, TemplateParameterValue>? initial, CadPartSetTemplateInstance? existing, string? role, CancellationToken token)
    {
        // Only block reasons that contain the fixed marker text stop the open here. The status
        // then shows PartSetBlockText with the "B-LOCKED-MEMBER" code, and any other block reason
        // lets the open continue.
        if (existing is not null
            && _session.GetPartSetBlockReason(existing.InstanceId) is { } partSetBlock
            && partSetBlock.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(partSetBlock, "B-LOCKED-MEMBER")));
            return;
        }
        // Reopening the instance already in the panel only moves focus. Going on would clear the
        // notes, bump the generation and replace the panel.
        if (_plnEdit is not null && _plnPanel is not null && existing?.InstanceId == _plnEdit.InstanceId)
        {
            if (role is not null) FocusPlanterRole(role);
            return;
        }
        // LeaveActiveTemplateAsync gets a target text that differs for new and edit. A false
        // result stops the open and leaves the current template in place.
        if (await LeaveActiveTemplateAsync(CadTexts[existing is null ? "Template.Host.Target.NewPlanter" : "Template.Host.Target.EditPlanter"]) is false) return;
        if (IsAssemblyEditor && CanSwitchEditorMode is false)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", CadTexts["Template.Title.Planter"]));
            return;
        }
        if (IsAssemblyEditor)
        {
            // Setting the mode may be refused. When IsAssemblyEditor is still true afterwards, the
            // open is given up silently.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor) return;
        }
        // Cancellation is checked once here, after the awaits above and before any planter field
        // is replaced.
        token.ThrowIfCancellationRequested();
        // For an existing instance the parameters go into a new ordinal-keyed dictionary. The
        // initial argument, by contrast, is used as the same dictionary object.
        Dictionary<String, TemplateParameterValue> raw = existing is null
            ? (initial ?? PlanterTemplateDefinition.CreatePreset("F22-A"))
            : existing.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        PlanterTemplateDefinition.FillMissingSources(raw);
        // Notes, failures, fixes, the last model and the diagnostic from an earlier session are
        // cleared, so none of them shows in the new panel.
        _plnBlocked = null; _plnNote = null; _plnSwitchDraftNote = null; _plnFailure = null; _plnMembersNote = null; _plnFixes = null; _plnLastModel = null; _plnDiagnostic = null;
        _plnName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Template.DefaultName.Planter"]);
        _plnOrigin = existing?.Origin ?? _session.PlatformOrigin;
        // A new planter starts at result version 1. An existing one keeps its stored version.
        _plnResultVersion = existing?.ResultVersion ?? 1;
        // Maps each output role to its item id; a new planter gets an empty map. The focus choice
        // below relies on this map.
        _plnItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
        // Focus the clicked member when it exists; otherwise the tray or the pot, depending on the parameters.
        _plnFocusRole = role is not null && _plnItemIds.ContainsKey(role) ? role : PlanterParameterResolver.IsTray(raw) ? "tray" : "pot";
        _plnLastFieldGroup = "overall";
        // The generation is pre-incremented, so each opened session gets a higher number than the
        // one before. An existing instance keeps its InstanceId, while a new one gets a fresh
        // Guid.
        _plnEdit = new(_session.Document.ProjectId, ++_plnGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            // Only new planters get an automatic name registered with the session; existing ones
            // keep their suite name.
            _session.RegisterAutomaticTemplateName(_plnEdit.InstanceId, _plnName, CadTexts["Template.DefaultName.Planter"]);
        }
        _plnObservedDocument = _session.Document;
        _plnResult = existing;
        ResetPlanterView();
        // A separate copy of raw is kept as the prior input before the panel receives raw itself.
        _plnPriorInput = raw.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var panel = new TemplateSettingsViewModel(PlanterTemplateDefinition.Definition, PlanterSettingsPresentation.Definition, raw, PlanterResolveQuick)
        {
            Title = CadTexts["Template.Title.Planter"], IsApplied = existing is not null, ShowsIssueSummary = false, ArgumentFallback = PlanterArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildPlanterAsync()),
            ApplyCommand = new RelayCommand(ApplyPlanter), CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardPlanterDraft),
            CancelCommand = new RelayCommand(ClosePlanter),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishPlanterAsync),
            ContinueEditingCommand = new RelayCommand(() => { _plnFinishRequest++; if (_plnPanel != null) _plnPanel.ShowDiscardDraft = false; }),
            DuplicateCommand = new AsyncRelayCommand(DuplicatePlanterAsync), CorrectCommand = new RelayCommand<string?>(CorrectPlanter)
        };
        TemplateSettings = panel; _plnPanel = panel;
        // The delegate reads ActiveTemplateEdit each time it is called. When that edit is null, or
        // CanOutput is true, the result is eligible, because only an explicit false blocks output.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput != false;
        // The handlers are attached after the initializer has run, so changes made while building
        // the panel do not reach them.
        panel.FieldChanged += PlanterFieldChanged;
        panel.DraftChanged += PlanterDraftChanged;
        panel.EditEnded += PlanterEditEnded;
        panel.PropertyChanged += PlanterPanelPropertyChanged;
        // The layout is refreshed before the first visible tab is picked. First throws when no tab
        // is visible.
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        FillPlanterStyleChoices(panel);
        OnPropertyChanged(nameof(IsPlanterOpen));
        if (existing is not null)
        {
            // An existing result is restored without a rebuild. A build is begun with the stored
            // fingerprint, the stored instance is accepted as its result and then confirmed as
            // committed. The TryAccept return value is ignored.
            var restored = _plnEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _ = _plnEdit.TryAccept(restored, existing, true, new TemplateResultCapabilities(true, true));
            _plnEdit.ConfirmCommitted(existing);
            panel.SetStatusResource("Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshPlanterPanel();
            UpdatePlanterEligibility();
        }
        else await RebuildPlanterAsync();
        // Viewport dimensions are refreshed on both paths, after the restore or the first build.
        RefreshViewportDimensions();
    }
    /// <summary>
    /// Follows the planter flow for the single-body shim wedge. Here initial comes after the token,
    /// there is no role argument, and the default preset is "F20-A".
    /// </summary>
    private async Task DoOpenShimWedgeAsync(CadPartSetTemplateInstance? existing, CancellationToken token, Dictionary<String, TemplateParameterValue>? initial)
    {
        if (existing is not null
            && _session.GetPartSetBlockReason(existing.InstanceId) is { } partSetBlock
            && partSetBlock.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(partSetBlock, "B-LOCKED-MEMBER")));
            return;
        }
        // Unlike the planter, reopening the open instance returns without any focus change.
        if (_shwEdit is not null && _shwPanel is not null && existing?.InstanceId == _shwEdit.InstanceId) return;
        if (await LeaveActiveTemplateAsync(CadTexts[existing is null ? "Template.Host.Target.NewShimWedge" : "Template.Host.Target.EditShimWedge"]) is false) return;
        if (IsAssemblyEditor && CanSwitchEditorMode is false)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", CadTexts["Template.Title.ShimWedge"]));
            return;
        }
        if (IsAssemblyEditor)
        {
            SelectedEditorMode = EditorModeOptions[1];
            // A refused mode switch ends the open silently here as well.
            if (IsAssemblyEditor) return;
        }
        // This is the only cancellation check, placed before any shim-wedge field is replaced.
        token.ThrowIfCancellationRequested();
        Dictionary<String, TemplateParameterValue> raw = existing is null
            ? (initial ?? ShimWedgeTemplateDefinition.CreatePreset("F20-A"))
            : existing.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        ShimWedgeTemplateDefinition.FillMissingSources(raw);
        _shwBlocked = null; _shwNote = null; _shwSwitchDraftNote = null; _shwFailure = null; _shwBodyNote = null; _shwFixes = null; _shwLastModel = null; _shwDiagnostic = null;
        _shwName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Template.DefaultName.ShimWedge"]);
        _shwOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _shwResultVersion = existing?.ResultVersion ?? 1;
        // Only the "body" output is looked up. When it is missing, even on an existing instance, a
        // fresh item id is made.
        _shwItemId = existing?.Output("body")?.ItemId ?? Guid.NewGuid();
        // Here the prior-input copy is taken before the session is created and before
        // ResetShimWedgeView, not just before the panel as for the planter.
        _shwPriorInput = raw.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // The starting field group comes from ShimWedgeTabGroup for "shape" instead of a literal
        // group name.
        _shwLastFieldGroup = ShimWedgeTabGroup("shape");
        _shwEdit = new(_session.Document.ProjectId, ++_shwGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            _session.RegisterAutomaticTemplateName(_shwEdit.InstanceId, _shwName, CadTexts["Template.DefaultName.ShimWedge"]);
        }
        _shwObservedDocument = _session.Document;
        _shwResult = existing;
        ResetShimWedgeView();
        // The panel uses ShimWedgeParameterResolver.ResolveQuick directly as its quick resolver.
        var panel = new TemplateSettingsViewModel(ShimWedgeTemplateDefinition.Definition, ShimWedgeSettingsPresentation.Definition, raw, ShimWedgeParameterResolver.ResolveQuick)
        {
            Title = CadTexts["Template.Title.ShimWedge"], IsApplied = existing is not null, ShowsIssueSummary = false,
            ArgumentFallback = ShimWedgeArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildShimWedgeAsync()),
            ApplyCommand = new RelayCommand(ApplyShimWedge), CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardShimWedgeDraft),
            CancelCommand = new RelayCommand(CloseShimWedge),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishShimWedgeAsync),
            ContinueEditingCommand = new RelayCommand(() => { _shwFinishRequest++; if (_shwPanel != null) _shwPanel.ShowDiscardDraft = false; }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateShimWedgeAsync),
            CorrectCommand = new RelayCommand<string?>(CorrectShimWedge)
        };
        TemplateSettings = panel; _shwPanel = panel;
        // The eligibility delegate is replaced for this editor, but it has the same body as the
        // planter's.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput != false;
        panel.FieldChanged += ShimWedgeFieldChanged;
        panel.DraftChanged += ShimWedgeDraftChanged;
        panel.EditEnded += ShimWedgeEditEnded;
        panel.PropertyChanged += ShimWedgePanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        FillShimWedgeStyleChoices(panel);
        OnPropertyChanged(nameof(IsShimWedgeOpen));
        if (existing is not null)
        {
            // The stored result is restored through the same begin, accept and confirm order,
            // without a rebuild.
            var restoredTicket = _shwEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _ = _shwEdit.TryAccept(restoredTicket, existing, true, new TemplateResultCapabilities(true, true));
            _shwEdit.ConfirmCommitted(existing);
            panel.SetStatusResource("Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshShimWedgePanel();
            UpdateShimWedgeEligibility();
        }
        else await RebuildShimWedgeAsync();
        RefreshViewportDimensions();
    }
}
