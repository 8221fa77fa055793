/*
 * Opens the bag clip or the bearing housing template editor, either for a new part set seeded from
 * supplied values or a named preset, or for an existing instance restored from its stored
 * parameters. Both start methods run the same sequence: refuse instances whose block reason
 * carries the fixed marker text, do nothing more if that instance is already open, leave the
 * active template, leave the assembly editor, then reset their own state and create a new
 * TemplateEditSession. They then build a settings panel wired to their commands and events, and
 * either mark the stored result as committed or run a first rebuild. Each editor keeps its own
 * fields, but both replace TemplateSettings and the session's output eligibility delegate, so the
 * one started last is the one shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The token is checked only once, after the active template has been left and before any bag
    /// clip state is reset. Cancelling later does not stop the open partway. When role names an
    /// output role of the instance, that member gets focus.
    /// </summary>
    private async Task StartBagClipCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? role,
        CancellationToken token)
    {
        if (existing is not null)
        {
            var blockReason = _session.GetPartSetBlockReason(existing.InstanceId);
            // Only a block reason that contains this fixed marker text stops the open. Any other
            // reason lets editing continue.
            if (blockReason != null && blockReason.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blockReason, "B-LOCKED-MEMBER")), false);
                return;
            }
        }

        var currentEdit = _bgcEdit;
        // Reopening the instance already being edited keeps its panel and draft and only moves
        // focus. A new part set never matches, because a null existing gives a null id and that
        // never equals a Guid.
        if (currentEdit is not null && _bgcPanel is not null && existing?.InstanceId == currentEdit.InstanceId)
        {
            if (role != null)
            {
                FocusBagClipRole(role);
            }
            return;
        }

        var target = CadTexts[existing is null ? "Template.Host.Target.NewBagClip" : "Template.Host.Target.EditBagClip"];
        // If the open template cannot be left, nothing here has changed yet, so returning keeps
        // the previous editor as it was.
        if (!await LeaveActiveTemplateAsync(target))
        {
            return;
        }

        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", new object[] { CadTexts["Template.Title.BagClip"] }), false);
                return;
            }

            // Selecting the second mode option is meant to leave the assembly editor. The mode is
            // checked again because the switch may not take effect, and in that case the open is
            // dropped without a status message.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        token.ThrowIfCancellationRequested();

        // Precedence is a new ordinal-keyed dictionary built from the stored parameters, then
        // initial as passed, then the preset named by the string.
        var values = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial
            ?? BagClipTemplateDefinition.CreatePreset("F16-A");

        // Clears results, notes, fixes and diagnostics from any earlier bag clip edit so they
        // cannot show in the new session.
        _bgcBlocked = null;
        _bgcNote = null;
        _bgcFailure = null;
        _bgcMembersNote = null;
        _bgcFixes = null;
        _bgcLastModel = null;
        _bgcDiagnostic = null;
        // A new set gets the next free name, the platform origin and version 1. An existing set
        // keeps its own name, origin and version.
        _bgcName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Template.DefaultName.BagClip"]);
        _bgcOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _bgcResultVersion = existing?.ResultVersion ?? 1;
        _bgcItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // For a new set the item map is empty, so focus always falls back to the first member of
        // the style read from values.
        _bgcFocusRole = role != null && _bgcItemIds.ContainsKey(role)
            ? role
            : BagClipTemplateDefinition.Members(BagClipParameterResolver.E(values, "style"))[0];
        // A separate copy, so edits the panel makes to values do not alter this starting snapshot.
        _bgcPriorInput = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _bgcLastFieldGroup = BagClipTabGroup("bag");
        var projectId = _session.Document.ProjectId;
        // The generation is pre-incremented, so each session gets a number higher than any earlier
        // one. An existing set keeps its instance id, while a new set gets a fresh id.
        _bgcEdit = new TemplateEditSession<CadPartSetTemplateInstance>(projectId, ++_bgcGeneration, existing?.InstanceId ?? Guid.NewGuid());

        if (existing is null)
        {
            // Only new sets register an automatic name, tied to the new instance id and the
            // default name text.
            _session.RegisterAutomaticTemplateName(_bgcEdit.InstanceId, _bgcName, CadTexts["Template.DefaultName.BagClip"]);
        }

        _bgcObservedDocument = _session.Document;
        _bgcResult = existing;
        ResetBagClipView();

        // The panel works on values directly. Each command routes back to a bag clip handler in
        // this class.
        var panel = new TemplateSettingsViewModel(
            BagClipTemplateDefinition.Definition,
            BagClipSettingsPresentation.Definition,
            values,
            BagClipParameterResolver.ResolveQuick)
        {
            Title = CadTexts["Template.Title.BagClip"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = BagClipArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildBagClipAsync(null)),
            ApplyCommand = new RelayCommand(ApplyBagClip),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardBagClipDraft),
            CancelCommand = new RelayCommand(CloseBagClip),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishBagClipAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                _bgcFinishRequest++;
                var openPanel = _bgcPanel;
                if (openPanel is not null)
                {
                    openPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateBagClipAsync),
            CorrectCommand = new RelayCommand<string>(CorrectBagClip),
        };

        // The eligibility delegate reads ActiveTemplateEdit each time it is called, and reports
        // eligible when no template edit is active.
        TemplateSettings = panel;
        _bgcPanel = panel;
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        // The handlers are attached only after _bgcPanel points at this panel.
        panel.FieldChanged += BagClipFieldChanged;
        panel.DraftChanged += BagClipDraftChanged;
        panel.EditEnded += BagClipEditEnded;
        panel.PropertyChanged += BagClipPanelPropertyChanged;
        panel.RefreshLayout();
        // RefreshLayout computes the visible tabs first. First() throws if none are visible.
        panel.SelectedTab = panel.VisibleTabs.First();
        FillBagClipStyleChoices(panel);
        OnPropertyChanged(nameof(IsBagClipOpen));
        OnPropertyChanged(nameof(BagClipFocusRole));

        if (existing is not null)
        {
            // Starting a build from the stored fingerprint and accepting and confirming the stored
            // instance leaves the session committed without a rebuild.
            var ticket = _bgcEdit.BeginBuild(existing.InputFingerprint).Item1;
            _bgcEdit.TryAccept(ticket, existing, true, new TemplateResultCapabilities(true, true));
            _bgcEdit.ConfirmCommitted(existing);
            panel.SetStatusResource("Template.Host.Restored", new object[] { existing.SuiteName, existing.ResultVersion });
            RefreshBagClipPanel();
            UpdateBagClipEligibility();
        }
        else
        {
            // A new set has no result yet, so a full rebuild produces the first one.
            await RebuildBagClipAsync(null);
        }

        RefreshViewportDimensions();
    }

    /// <summary>
    /// Unlike the bag clip path, this path takes no role. Reopening the instance already open
    /// therefore does nothing, and status messages pass true as the second argument.
    /// </summary>
    private async Task StartBearingHousingCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token)
    {
        if (existing is not null)
        {
            var blockReason = _session.GetPartSetBlockReason(existing.InstanceId);
            if (blockReason != null && blockReason.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blockReason, "B-LOCKED-MEMBER")), true);
                return;
            }
        }

        var currentEdit = _brhEdit;
        if (currentEdit is not null && _brhPanel is not null && existing?.InstanceId == currentEdit.InstanceId)
        {
            return;
        }

        var target = BrhT(existing is null ? "Design.BearingHousing.Target.New" : "Design.BearingHousing.Target.Edit");
        if (!await LeaveActiveTemplateAsync(target))
        {
            return;
        }

        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", new object[] { BrhT("Design.BearingHousing.Title") }), true);
                return;
            }

            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        token.ThrowIfCancellationRequested();

        var values = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial
            ?? BearingHousingTemplateDefinition.CreatePreset("A");

        // Besides the fields it shares with the bag clip path, this also clears lock,
        // draft-switch, await and candidate state.
        _brhBlocked = null;
        _brhLockBlock = null;
        _brhNote = null;
        _brhSwitchDraftNote = null;
        _brhFailure = null;
        _brhMembersNote = null;
        _brhFixes = null;
        _brhLastEvaluation = null;
        _brhDiagnostic = null;
        _brhAwait = null;
        _brhCandidate = null;
        _brhName = existing?.SuiteName ?? _session.NextPartSetName(BrhT("Design.BearingHousing.DefaultName"));
        _brhOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _brhResultVersion = existing?.ResultVersion ?? 1;
        _brhItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // Every session starts on the same field group, whatever the stored values are.
        _brhLastFieldGroup = "bore";
        var projectId = _session.Document.ProjectId;
        _brhEdit = new TemplateEditSession<CadPartSetTemplateInstance>(projectId, ++_brhGeneration, existing?.InstanceId ?? Guid.NewGuid());

        if (existing is null)
        {
            _session.RegisterAutomaticTemplateName(_brhEdit.InstanceId, _brhName, BrhT("Design.BearingHousing.DefaultName"));
        }

        _brhObservedDocument = _session.Document;
        _brhResult = existing;
        // The version base is the restored instance, or null for a new set.
        _brhVersionBase = existing;
        ResetBearingHousingView();

        // The panel edits converted values. The prior input is read back from those panel values,
        // so later comparisons use the same form.
        var panelValues = BearingHousingPanelValues(values);
        _brhPriorInput = BearingHousingFromPanel(panelValues);

        var panel = new TemplateSettingsViewModel(
            BearingHousingTemplateDefinition.Definition,
            BearingHousingSettingsPresentation.Definition,
            panelValues,
            BearingHousingResolveQuick)
        {
            Title = BrhT("Design.BearingHousing.Title"),
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = BearingHousingArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildBearingHousingAsync(null, null)),
            ApplyCommand = new AsyncRelayCommand(ApplyBearingHousingFromPanelAsync),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardBearingHousingDraft),
            CancelCommand = new RelayCommand(CloseBearingHousing),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishBearingHousingAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                _brhFinishRequest++;
                var openPanel = _brhPanel;
                if (openPanel is not null)
                {
                    openPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateBearingHousingAsync),
            CorrectCommand = new RelayCommand<string>(CorrectBearingHousing),
        };

        // Every field gets the same issue text callback before resolution is refreshed and the
        // panel is published.
        foreach (var field in panel.Fields.Values)
        {
            field.IssueText = BearingHousingFieldIssueText;
        }

        panel.RefreshResolution();
        TemplateSettings = panel;
        _brhPanel = panel;
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += BearingHousingFieldChanged;
        panel.DraftChanged += BearingHousingDraftChanged;
        panel.EditEnded += BearingHousingEditEnded;
        panel.PropertyChanged += BearingHousingPanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged(nameof(IsBearingHousingOpen));

        if (existing is not null)
        {
            // Same restore sequence as the bag clip path, with the status written through
            // BrhStatus.
            var ticket = _brhEdit.BeginBuild(existing.InputFingerprint).Item1;
            _brhEdit.TryAccept(ticket, existing, true, new TemplateResultCapabilities(true, true));
            _brhEdit.ConfirmCommitted(existing);
            BrhStatus(panel, "Template.Host.Restored", new object[] { existing.SuiteName, existing.ResultVersion });
            RefreshBearingHousingPanel();
            UpdateBearingHousingEligibility();
        }
        else
        {
            // A new set is built once before the viewport dimensions are refreshed.
            await RebuildBearingHousingAsync(null, null);
        }

        RefreshViewportDimensions();
    }
}
