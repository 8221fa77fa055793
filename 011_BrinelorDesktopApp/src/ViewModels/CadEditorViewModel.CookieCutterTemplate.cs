using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private async Task StartCookieCutterCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? role,
        CancellationToken token)
    {
        if (existing is not null)
        {
            var blocked = _session.GetPartSetBlockReason(existing.InstanceId);
            // Only a block reason containing this marker text stops the open; any other block
            // reason lets the edit go ahead.
            if (blocked?.Contains("只读", StringComparison.Ordinal) == true)
            {
                SetCadDisplayStatus(
                    DesktopDisplayMessage.Raw(PartSetBlockText(blocked, "B-LOCKED-MEMBER")),
                    false);
                return;
            }
        }

        // A legacy dialog for the SAME target (double-click racing the list
        // selection sync, or a stale open request) must not close-and-reopen —
        // that reset outline dimensions typed after opening.
        if (_ccsEdit is { } current && _ccsPanel is not null
            && existing?.InstanceId == current.InstanceId)
        {
            if (role is not null)
            {
                FocusCookieCutterRole(role);
            }
            return;
        }

        // Cross-kind transition: the duplicate pre-check, confirmation and existing
        // tab-cleanup live in the workspace target driver. Opening over an active CCS
        // edit is another transition to the same kind.
        var targetTitle = CadTexts[existing is null ? "Design.CookieCutter.Target.New" : "Design.CookieCutter.Target.Edit"];
        if (!await LeaveActiveTemplateAsync(targetTitle))
        {
            return;
        }

        // AutoCAD's CCS lives IN the assembly; “in the workspace assembly editor”
        // is this assembly. A legacy dialog opening out of part context is this
        // command's targeted transition, still gated by the active editor's task
        // busy state. Editors may become reentrant only after the legacy panel is
        // actually assigned; this also preserves names/outlines on same-mode failure.
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(
                    DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", CadTexts["Design.CookieCutter.Title"]),
                    false);
                return;
            }
            SelectedEditorMode = EditorModeOptions[1];
            // Setting the mode may not take effect; if the assembly editor is still active, the
            // switch was refused, so nothing here has been reset yet.
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        token.ThrowIfCancellationRequested();
        // Stored parameters win over caller-supplied ones, which win over the preset. The stored
        // set is copied with ordinal keys so that later edits leave the instance untouched.
        var values = existing?.Parameters.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal)
                     ?? initial ?? CookieCutterTemplateDefinition.CreatePreset("F29-A", CookieCutterAssetText);
        // Sources missing from any of the three origins are filled in, so the panel always gets a
        // complete set.
        CookieCutterTemplateDefinition.FillMissingSources(values);

        // State from a previous cookie-cutter edit is cleared before the new session is created,
        // so no leftover note or failure shows on the new one.
        _ccsBlocked = null;
        _ccsNote = null;
        _ccsSwitchDraftNote = null;
        _ccsFailure = null;
        _ccsMembersNote = null;
        _ccsFixes = null;
        _ccsLastModel = null;
        _ccsDiagnostic = null;
        _ccsName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Design.CookieCutter.DefaultName"]);
        _ccsOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _ccsResultVersion = existing?.ResultVersion ?? 1;
        _ccsItemIds = existing?.Outputs.ToDictionary(static o => o.Role, static o => o.ItemId, StringComparer.Ordinal)
                      ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // A role that is not among the restored outputs falls back to "cutter".
        _ccsFocusRole = role is not null && _ccsItemIds.ContainsKey(role) ? role : "cutter";
        _ccsLastFieldGroup = "outline";
        // The generation goes up on every open, so work started for an earlier edit can be told
        // apart from this one.
        _ccsEdit = new TemplateEditSession<CadPartSetTemplateInstance>(_session.Document.ProjectId,
            ++_ccsGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            // Only a new set gets an automatic name; an edited set keeps its stored name.
            _session.RegisterAutomaticTemplateName(_ccsEdit.InstanceId, _ccsName,
                CadTexts["Design.CookieCutter.DefaultName"]);
        }
        _ccsObservedDocument = _session.Document;
        _ccsResult = existing;
        LoadCookieCutterResources(existing);
        // Same contract as the box dialog: fit the base frame, and fit each
        // restored member once (refreshed below when a rebuild supersedes
        // them).
        ResetCookieCutterView();
        // This is a separate copy of the starting input. Panel edits to the values dictionary do
        // not change it.
        _ccsPriorInput = values.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal);
        var panel = new TemplateSettingsViewModel(CookieCutterTemplateDefinition.Definition,
            CookieCutterSettingsPresentation.Definition,
            values,
            CookieCutterResolveQuick)
        {
            Title = CadTexts["Design.CookieCutter.Title"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = CookieCutterArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildCookieCutterAsync()),
            ApplyCommand = new AsyncRelayCommand(ApplyCookieCutterAfterLifecycleAsync),
            // A dirty dialog can no longer be released by closing it: only Cancel,
            // restoring the applied/scratch snapshot, may leave an edit. See the
            // base "Template switch dirty discard is silent" rule.
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardCookieCutterDraft),
            CancelCommand = new RelayCommand(CloseCookieCutter),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishCookieCutterAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Raising this counter makes any finish request already waiting treat itself as
                // superseded, so choosing to continue editing never closes the dialog.
                _ccsFinishRequest++;
                if (_ccsPanel is not null)
                {
                    _ccsPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateCookieCutterAsync),
            CorrectCommand = new RelayCommand<string>(CorrectCookieCutter)
        };
        // The issue text source is attached before the first resolution, so issues found on open
        // are shown.
        foreach (var field in panel.Fields.Values)
        {
            field.IssueText = CookieCutterFieldIssueText;
        }
        panel.RefreshResolution();
        TemplateSettings = panel;
        _ccsPanel = panel;
        // When no template edit is active, output is allowed unless a cookie-cutter output is
        // still pending.
        _session.TemplateOutputEligibility = () =>
            (ActiveTemplateEdit?.CanOutput ?? true) && !CookieCutterOutputPending;
        // Handlers are attached only after the panel is assigned, so setting it up raises no
        // change events.
        panel.FieldChanged += CookieCutterFieldChanged;
        panel.DraftChanged += CookieCutterDraftChanged;
        panel.EditEnded += CookieCutterEditEnded;
        panel.PropertyChanged += CookieCutterPanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged(nameof(IsCookieCutterOpen));

        if (existing is not null)
        {
            // A restored result is accepted and marked committed under its stored input
            // fingerprint without rebuilding, so the saved geometry and version stay as they were.
            var ticket = _ccsEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _ = _ccsEdit.TryAccept(ticket, existing, true, new TemplateResultCapabilities(true, true));
            _ccsEdit.ConfirmCommitted(existing);
            panel.SetStatusResource("Template.Host.Restored",
                existing.SuiteName,
                existing.ResultVersion);
            RefreshCookieCutterPanel();
            UpdateCookieCutterEligibility();
        }
        else
        {
            // A new set has no stored result, so one is built right away.
            await RebuildCookieCutterAsync();
        }
        RefreshViewportDimensions();
    }
}
