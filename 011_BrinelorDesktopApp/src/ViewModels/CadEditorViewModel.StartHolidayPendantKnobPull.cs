/*
 * Opens an editing session for one of two part-set templates (a holiday pendant or a knob pull)
 * inside the CAD editor view model. Both entry methods follow the same order. They reject
 * read-only members, skip work when the same instance is already open, ask
 * LeaveActiveTemplateAsync to release whatever is active, and leave assembly mode. They then seed
 * the parameters, clear that template's state fields, and create a TemplateEditSession with a new
 * generation number. Next they build a TemplateSettingsViewModel wired to commands and events, and
 * finally either replay the stored result or run a first rebuild. The _hpd* and _kpl* fields are
 * per-template state; TemplateSettings and the session's TemplateOutputEligibility delegate are
 * shared by both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.Geometry.Templates.KnobPull;
using TorviNia.Geometry;
using TorviNia.Importing;
using Brinelor.Desktop.Slicing;
using TorviNia.AiClient;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 本地 CAD 编辑器画布与交互状态。
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{

#region 圣诞吊饰模板

    /// <summary>
    /// 打开圣诞吊饰模板：先经过共享的离开判定，再建编辑会话。
    /// 处于装配体编辑时先切换到单件模式；无法切换时给出提示。
    /// </summary>
    private async Task StartHolidayPendantCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? role,
        CancellationToken token)
    {
        // Only a block reason that contains the fixed read-only marker (ordinal match) stops the
        // open here; any other block reason lets editing continue.
        if (existing is not null && this._session.GetPartSetBlockReason(existing.InstanceId) is { } reason
            && reason.Contains("只读", StringComparison.Ordinal))
        {
            this.SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(
                reason,
                "B-LOCKED-MEMBER")));
            return;
        }

        // 已在编辑同一实例时只聚焦角色，不重建
        if (this._hpdEdit is { } focusEdit && this._hpdPanel is not null
            && existing?.InstanceId == focusEdit.InstanceId)
        {
            // A null role keeps whatever role already has focus. A new template (existing null)
            // never reaches this branch, because a null InstanceId never equals the open session's
            // Guid.
            if (role is not null)
            {
                this.FocusHolidayPendantRole(role);
            }
            return;
        }

        // The label passed in depends on whether this is a new or an existing instance. A false
        // result means the current template stays open, so nothing in this method has changed yet.
        if (!await this.LeaveActiveTemplateAsync(
                this.CadTexts[existing is null
                    ? "Template.Host.Target.NewHolidayPendant"
                    : "Template.Host.Target.EditHolidayPendant"]))
        {
            return;
        }

        if (this.IsAssemblyEditor)
        {
            if (!this.CanSwitchEditorMode)
            {
                // The mode cannot be switched, so the status names the blocked template and the
                // editor is left as it was.
                this.SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    this.CadTexts["Template.Title.HolidayPendant"]));
                return;
            }

            // Selecting option index 1 may not take effect, so the mode is checked again. If the
            // editor is still in assembly mode, the method returns without a message.
            this.SelectedEditorMode = this.EditorModeOptions[1];
            if (this.IsAssemblyEditor)
            {
                return;
            }
        }

        // Cancellation is honoured only after the previous template has been left and the mode
        // switched; those steps are not undone.
        token.ThrowIfCancellationRequested();
        // Parameters come first from a copy of the existing instance's parameters, then from the
        // caller's initial dictionary, then from the preset. The initial dictionary is used
        // without copying, so changes made to parameters reach the caller's object.
        var parameters = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial
            ?? HolidayPendantTemplateDefinition.CreatePreset("F26-A");
        HolidayPendantTemplateDefinition.FillMissingSources(parameters);

        // Leftover notes, failures, fixes and diagnostics from the previously edited pendant are
        // cleared, so the new panel cannot show them.
        this._hpdBlocked = null;
        this._hpdNote = null;
        this._hpdSwitchDraftNote = null;
        this._hpdFailure = null;
        this._hpdMembersNote = null;
        this._hpdFixes = null;
        this._hpdLastModel = null;
        this._hpdDiagnostic = null;
        // An existing instance keeps its suite name; a new one takes the next free part-set name
        // built from the localized default.
        this._hpdName = existing?.SuiteName
            ?? this._session.NextPartSetName(this.CadTexts["Template.DefaultName.HolidayPendant"]);
        this._hpdOrigin = existing?.Origin ?? this._session.PlatformOrigin;
        this._hpdResultVersion = existing?.ResultVersion ?? 1;
        // This maps output role to item id with ordinal keys. It is empty for a new instance.
        this._hpdItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
                          ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // A requested role is kept only when it is already an output. For example, a new instance
        // asked to focus "loop" has an empty map, so focus falls back to "body".
        this._hpdFocusRole = role is not null && this._hpdItemIds.ContainsKey(role) ? role : "body";
        this._hpdLastFieldGroup = "overall";
        // The pre-increment gives this session a generation one higher than the last one, even
        // when it reopens the same InstanceId.
        this._hpdEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            this._session.Document.ProjectId,
            ++this._hpdGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            // Only a brand-new instance registers its name as automatic, tied to the default-name
            // text.
            this._session.RegisterAutomaticTemplateName(
                this._hpdEdit.InstanceId,
                this._hpdName,
                this.CadTexts["Template.DefaultName.HolidayPendant"]);
        }

        // The document captured here is the one that was current when editing began.
        this._hpdObservedDocument = this._session.Document;
        this._hpdResult = existing;
        this.LoadHolidayPendantResources(existing);
        this.ResetHolidayPendantView();

        // This await finishes before the prior-input snapshot and the panel are created, so both
        // see parameters as they are after it.
        await this.EnsureHolidayPendantTextAsync(parameters, token);
        // This is a separate dictionary, so later writes to parameters do not alter the snapshot.
        this._hpdPriorInput = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var panel = new TemplateSettingsViewModel(
            HolidayPendantTemplateDefinition.Definition,
            HolidayPendantSettingsPresentation.Definition,
            parameters,
            HolidayPendantResolveQuick)
        {
            Title = this.CadTexts["Template.Title.HolidayPendant"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = HolidayPendantArgument,
            RebuildCommand = new AsyncRelayCommand(() => this.RebuildHolidayPendantAsync()),
            ApplyCommand = new RelayCommand(this.ApplyHolidayPendant),
            CloseCommand = new RelayCommand(this.RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(this.DiscardHolidayPendantDraft),
            CancelCommand = new RelayCommand(this.CloseHolidayPendant),
            ApplyAndCloseCommand = new AsyncRelayCommand(this.FinishHolidayPendantAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Continuing to edit bumps the finish-request counter and hides the discard-draft
                // prompt on whichever panel _hpdPanel holds when the command runs.
                this._hpdFinishRequest++;
                if (this._hpdPanel is { } panel)
                {
                    panel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(this.DuplicateHolidayPendantAsync),
            CorrectCommand = new RelayCommand<string>(this.CorrectHolidayPendant)
        };
        // Every field shares one issue-text callback.
        foreach (var field in panel.Fields.Values)
        {
            field.IssueText = this.HolidayPendantFieldIssueText;
        }

        foreach (var (id, field) in panel.Fields)
        {
            // For bridge sub-fields, the label is computed on each call from the current text of
            // that slot's ".id" field, so renaming the bridge updates the label. A null id text is
            // resolved as "".
            if (HolidayPendantTemplateDefinition.BridgeFieldOf(id) is var (bridgeSlot, subField)
                && panel.Fields.TryGetValue($"{HolidayPendantTemplateDefinition.BridgeSlot(bridgeSlot)}.id", out var idField))
            {
                field.HostLabel = () => this.CadTexts.Format(
                    "HolidayPendant.Bridge.FieldLabel",
                    HolidayPendantParameterResolver.BridgeName(idField.Parameter.TextValue ?? ""),
                    this.CadTexts[$"HolidayPendant.Bridge.Field.{subField}"]);
            }
        }

        // Resolution runs before the event handlers below are attached, so it does not trigger
        // them.
        panel.RefreshResolution();
        this.TemplateSettings = panel;
        this._hpdPanel = panel;
        // The delegate reads ActiveTemplateEdit each time it is called and reports true when no
        // template edit is active.
        this._session.TemplateOutputEligibility = () => this.ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += this.HolidayPendantFieldChanged;
        panel.DraftChanged += this.HolidayPendantDraftChanged;
        panel.EditEnded += this.HolidayPendantEditEnded;
        panel.PropertyChanged += this.HolidayPendantPanelPropertyChanged;
        panel.RefreshLayout();
        // 进入后落在首个可见页签
        panel.SelectedTab = panel.VisibleTabs.First();
        // The open-state notification is raised only after the panel, session and handlers are all
        // in place.
        this.OnPropertyChanged(nameof(this.IsHolidayPendantOpen));

        if (existing is not null)
        {
            // A stored result is replayed without rebuilding. A build ticket is started from the
            // saved input fingerprint, the existing instance is accepted as its result, and it is
            // confirmed as committed.
            var ticket = this._hpdEdit.BeginBuild(existing.InputFingerprint).Item1;
            this._hpdEdit.TryAccept(
                ticket,
                existing,
                true,
                new TemplateResultCapabilities(true, true));
            this._hpdEdit.ConfirmCommitted(existing);
            panel.SetStatusResource(
                "Template.Host.Restored",
                existing.SuiteName,
                existing.ResultVersion);
            this.RefreshHolidayPendantPanel();
            this.UpdateHolidayPendantEligibility();
        }
        else
        {
            // A new instance has no result yet, so a rebuild produces the first one.
            await this.RebuildHolidayPendantAsync();
        }

        // Viewport dimensions are refreshed on both the restore path and the rebuild path.
        this.RefreshViewportDimensions();
    }

#endregion

#region 按动旋钮模板

    /// <summary>
    /// 打开按动旋钮模板：先经过共享的离开判定，再建编辑会话。
    /// 已在编辑同一实例时不重建。
    /// </summary>
    private async Task StartKnobPullCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token = default)
    {
        // The same read-only marker check as for the pendant applies; other block reasons do not
        // stop the open.
        if (existing is not null && this._session.GetPartSetBlockReason(existing.InstanceId) is { } reason
            && reason.Contains("只读", StringComparison.Ordinal))
        {
            this.SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(
                reason,
                "B-LOCKED-MEMBER")));
            return;
        }

        // Reopening the same knob-pull instance does nothing; unlike the pendant, there is no role
        // to focus.
        if (this._kplEdit is { } currentEdit && this._kplPanel is not null
            && existing?.InstanceId == currentEdit.InstanceId)
        {
            return;
        }

        if (!await this.LeaveActiveTemplateAsync(
                this.CadTexts[existing is null
                    ? "Template.Host.Target.NewKnobPull"
                    : "Template.Host.Target.EditKnobPull"]))
        {
            return;
        }

        if (this.IsAssemblyEditor)
        {
            if (!this.CanSwitchEditorMode)
            {
                this.SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    this.CadTexts["Template.Title.KnobPull"]));
                return;
            }

            // The mode is checked again after switching; if the editor is still in assembly mode,
            // the method returns silently.
            this.SelectedEditorMode = this.EditorModeOptions[1];
            if (this.IsAssemblyEditor)
            {
                return;
            }
        }

        token.ThrowIfCancellationRequested();
        // The precedence matches the pendant path: existing copy, then the caller's initial
        // dictionary (not copied), then the preset.
        var parameters = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial
            ?? KnobPullTemplateDefinition.CreatePreset("F18-A");
        KnobPullTemplateDefinition.FillMissingSources(parameters);

        this._kplBlocked = null;
        this._kplNote = null;
        this._kplFailure = null;
        this._kplBodyNote = null;
        this._kplFixes = null;
        this._kplLastModel = null;
        this._kplDiagnostic = null;
        this._kplName = existing?.SuiteName
            ?? this._session.NextPartSetName(this.CadTexts["Template.DefaultName.KnobPull"]);
        this._kplOrigin = existing?.Origin ?? this._session.PlatformOrigin;
        this._kplResultVersion = existing?.ResultVersion ?? 1;
        // There is a single "body" output, so a new instance gets a fresh item id now instead of
        // an empty role map.
        this._kplItemId = existing?.Output("body")?.ItemId ?? Guid.NewGuid();
        // The snapshot is taken before the panel exists, and there is no text-preparation step on
        // this path.
        this._kplPriorInput = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // The remembered field group comes from KnobPullTabGroup for "shape", not from a literal
        // group name.
        this._kplLastFieldGroup = KnobPullTabGroup("shape");
        this._kplEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            this._session.Document.ProjectId,
            ++this._kplGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            this._session.RegisterAutomaticTemplateName(
                this._kplEdit.InstanceId,
                this._kplName,
                this.CadTexts["Template.DefaultName.KnobPull"]);
        }

        this._kplObservedDocument = this._session.Document;
        this._kplResult = existing;
        // Only the view is reset here; no resources are loaded from the existing instance.
        this.ResetKnobPullView();

        var panel = new TemplateSettingsViewModel(
            KnobPullTemplateDefinition.Definition,
            KnobPullSettingsPresentation.Definition,
            parameters,
            KnobPullParameterResolver.ResolveQuick)
        {
            Title = this.CadTexts["Template.Title.KnobPull"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = KnobPullArgument,
            RebuildCommand = new AsyncRelayCommand(() => this.RebuildKnobPullAsync()),
            ApplyCommand = new RelayCommand(this.ApplyKnobPull),
            CloseCommand = new RelayCommand(this.RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(this.DiscardKnobPullDraft),
            CancelCommand = new RelayCommand(this.CloseKnobPull),
            ApplyAndCloseCommand = new AsyncRelayCommand(this.FinishKnobPullAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // This bumps the knob-pull finish counter and hides the discard prompt on the
                // panel held in _kplPanel when clicked.
                this._kplFinishRequest++;
                if (this._kplPanel is { } current)
                {
                    current.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(this.DuplicateKnobPullAsync),
            CorrectCommand = new RelayCommand<string>(this.CorrectKnobPull)
        };

        this.TemplateSettings = panel;
        this._kplPanel = panel;
        // The eligibility delegate is replaced the same way as for the pendant, reading the active
        // edit lazily.
        this._session.TemplateOutputEligibility = () => this.ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += this.KnobPullFieldChanged;
        panel.DraftChanged += this.KnobPullDraftChanged;
        panel.EditEnded += this.KnobPullEditEnded;
        panel.PropertyChanged += this.KnobPullPanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        // Style choices are filled after the handlers are attached and the first tab is selected.
        this.FillKnobPullStyleChoices(panel);
        this.OnPropertyChanged(nameof(this.IsKnobPullOpen));

        if (existing is not null)
        {
            // Restore replays the saved fingerprint, result and commit into the new session, so it
            // begins in a committed state.
            var ticket = this._kplEdit.BeginBuild(existing.InputFingerprint).Item1;
            this._kplEdit.TryAccept(
                ticket,
                existing,
                true,
                new TemplateResultCapabilities(true, true));
            this._kplEdit.ConfirmCommitted(existing);
            panel.SetStatusResource(
                "Template.Host.Restored",
                existing.SuiteName,
                existing.ResultVersion);
            this.RefreshKnobPullPanel();
            this.UpdateKnobPullEligibility();
        }
        else
        {
            // New knob pulls are built immediately so the panel has a first result.
            await this.RebuildKnobPullAsync();
        }

        // Viewport dimensions are refreshed after either path completes.
        this.RefreshViewportDimensions();
    }

#endregion

}
