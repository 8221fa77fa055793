/*
 * Opens the light-hook template editor inside the CAD editor view model, either for a new part set
 * or for an existing instance. It stops early when the instance is blocked, when that same
 * instance is already open, or when the active template cannot be left. It then moves out of the
 * assembly editor, resets and seeds the light-hook state fields, and creates an edit session and a
 * settings panel wired to the light-hook handlers. An existing instance is loaded into the session
 * as already committed, while a new one is built straight away.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task StartLightHookCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token)
    {
        // Only a block reason containing this fixed marker text stops the edit here; any other
        // block reason lets the edit go ahead.
        if (existing is not null && _session.GetPartSetBlockReason(existing.InstanceId) is { } editBlocked &&
            editBlocked.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(
                editBlocked, "B-LOCKED-MEMBER")), false);
            return;
        }
        // Because && binds tighter than ||, reopening the instance already being edited returns at
        // once. Only otherwise is LeaveActiveTemplateAsync awaited, and a false result from it
        // aborts.
        if (_lhkEdit != null && _lhkPanel != null && existing?.InstanceId == _lhkEdit.InstanceId ||
            !await LeaveActiveTemplateAsync(CadTexts[
                existing is null ? "Template.Host.Target.NewLightHook"
                                 : "Template.Host.Target.EditLightHook"]))
            return;

        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.LightHook"]), false);
                return;
            }
            SelectedEditorMode = EditorModeOptions[1];
            // Checked again because setting the mode may not take effect, and the editor must not
            // open while assembly editing continues.
            if (IsAssemblyEditor)
                return;
        }
        // Cancellation is checked only here, after the awaited leave step and before any
        // light-hook state is changed.
        token.ThrowIfCancellationRequested();

        // Starting values come from a copy of the existing parameters first, then the caller's
        // initial values, then a named preset.
        var values = existing?.Parameters.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal) ??
            initial ?? LightHookTemplateDefinition.CreatePreset("F17-A");

        // Clears blocking, failure, fix and diagnostic state left over from any earlier light-hook
        // session.
        _lhkBlocked = null; _lhkNote = null;
        _lhkFailure = null;
        _lhkBodyNote = null;
        _lhkFixes = null; _lhkLastModel = null; _lhkDiagnostic = null;
        _lhkName = existing?.SuiteName
            ?? _session.NextPartSetName(CadTexts["Template.DefaultName.LightHook"]);
        // Locations live with the instance.  Edit/redeploy never rewrites
        // its platform coordinates and also keeps the visible version.
        _lhkOrigin = existing?.Origin ?? _session.PlatformOrigin;
        // A new instance starts at result version 1.
        _lhkResultVersion = existing?.ResultVersion ?? 1;
        // Reusing the existing body output's item id keeps a redeployed result on the same item; a
        // new instance gets a fresh id.
        _lhkItemId = existing?.Output("body")?.ItemId
            ?? Guid.NewGuid();
        // Keeps a separate ordinal-keyed copy of the starting values, so later changes to the
        // working dictionary do not alter it.
        _lhkPriorInput = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _lhkLastFieldGroup = LightHookTabGroup("item");
        // Each open increments the generation. An edit keeps the instance id, while a new instance
        // gets a fresh Guid.
        _lhkEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId, ++_lhkGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        // Only new instances register an automatic name, so an existing suite name is left as it
        // is.
        if (existing is null)
            _session.RegisterAutomaticTemplateName(
                _lhkEdit.InstanceId, _lhkName, CadTexts["Template.DefaultName.LightHook"]);
        _lhkObservedDocument = _session.Document;
        _lhkResult = existing;
        ResetLightHookView();
        var panel = new TemplateSettingsViewModel(
            LightHookTemplateDefinition.Definition, LightHookSettingsPresentation.Definition,
            values, LightHookParameterResolver.ResolveQuick)
        {
            Title = CadTexts["Template.Title.LightHook"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = LightHookArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildLightHookAsync()),
            ApplyCommand = new RelayCommand(ApplyLightHook),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardLightHookDraft),
            CancelCommand = new RelayCommand(CloseLightHook),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishLightHookAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Choosing to keep editing bumps the finish-request counter and hides the
                // discard-draft prompt.
                _lhkFinishRequest++;
                if (_lhkPanel is { } p) p.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateLightHookAsync),
            CorrectCommand = new RelayCommand<string?>(CorrectLightHook)
        };
        TemplateSettings = panel;
        _lhkPanel = panel;
        // Output eligibility follows whichever template edit is active; with none, output is
        // allowed.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += LightHookFieldChanged;
        panel.DraftChanged += LightHookDraftChanged;
        panel.EditEnded += LightHookEditEnded;
        panel.PropertyChanged += LightHookPanelPropertyChanged;
        panel.RefreshLayout();
        // RefreshLayout must run first so that VisibleTabs is filled; First throws if no tab is
        // visible.
        panel.SelectedTab = panel.VisibleTabs.First();
        FillLightHookStyleChoices(panel);
        OnPropertyChanged(nameof(IsLightHookOpen));

        if (existing is not null)
        {
            // The stored result is accepted and confirmed under its saved input fingerprint, so
            // the session starts committed without a rebuild.
            var (restoreTicket, _) = _lhkEdit.BeginBuild(existing.InputFingerprint);
            _lhkEdit.TryAccept(restoreTicket, existing, true, new TemplateResultCapabilities(true, true));
            _lhkEdit.ConfirmCommitted(existing);
            panel.SetStatusResource("Template.Host.Restored",
                existing.SuiteName, existing.ResultVersion);
            RefreshLightHookPanel();
            UpdateLightHookEligibility();
        }
        else
            await RebuildLightHookAsync();
        // Viewport dimensions are refreshed on both the restore and the rebuild paths.
        RefreshViewportDimensions();
    }
}
