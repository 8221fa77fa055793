/*
 * Opens the split-collar settings panel for a new, edited or restored part set. It first stops for
 * a read-only lock, for a repeat open of the instance already in the panel, or when the active
 * template is not left. It then resets every per-edit _scl field and seeds the parameters. It
 * starts a new TemplateEditSession under an incremented generation and wires the panel's commands
 * and events to the other split-collar methods. An existing instance is accepted and confirmed
 * without rebuilding, while a new one is built at once by RebuildSplitCollarAsync.
 */
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>分割カラーの TemplateSettingsViewModel を開く処理。</summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>分割カラーの設定パネルを開く（新規作成・既存の編集・復元）。</summary>
    private async Task StartSplitCollarCoreAsync(
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? initial,
        TorviNia.Core.Templates.CadPartSetTemplateInstance? existing,
        CancellationToken token)
    {
        // Only an existing instance can be blocked. It stays closed when its lock block marks the
        // project read-only and a block reason exists, and that reason is shown with the error
        // flag set.
        if (existing is not null)
        {
            var lockBlock = _session.GetSplitCollarLockBlock(existing.InstanceId);
            if (lockBlock is not null && lockBlock.ProjectReadOnly)
            {
                var reason = _session.GetPartSetBlockReason(existing.InstanceId);
                if (reason is not null)
                {
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(SplitCollarArgumentText(reason), "B-LOCKED-MEMBER")), true);
                    return;
                }
            }
        }
        // Reopening the instance already open in the panel is a no-op, so the current draft
        // survives. For a new part set, existing?.InstanceId is null, which never equals a Guid,
        // so a new request always goes on.
        if (_sclEdit is not null && _sclPanel is not null &&
            existing?.InstanceId == _sclEdit.InstanceId)
        {
            return;
        }
        // The label only tells the leave prompt whether the target is new or edited. A false
        // result means the active template was kept, so nothing opens.
        var discarded = await LeaveActiveTemplateAsync(SclT(existing is null
            ? "Design.SplitCollar.Target.New" : "Design.SplitCollar.Target.Edit"));
        if (!discarded)
        {
            return;
        }
        // Selecting EditorModeOptions[1] may not leave the assembly editor, so the second
        // IsAssemblyEditor check aborts in that case.
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", SclT("Design.SplitCollar.Title")), true);
                return;
            }
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        // Cancellation is checked after the awaited leave step but before any field is changed. A
        // cancelled start therefore leaves the previous state intact.
        token.ThrowIfCancellationRequested();
        // Parameters come from the existing instance (copied with ordinal keys), else from initial
        // as given, else from the "P01" preset.
        var seed = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial ?? SplitCollarTemplateDefinition.CreatePreset("P01");
        // Clears everything from an earlier split-collar edit so blocks, notes, diagnostics,
        // candidates and selections do not carry over.
        _sclBlocked = null;
        _sclLockBlock = null;
        _sclNote = null;
        _sclSwitchDraftNote = null;
        _sclFailure = null;
        _sclMembersNote = null;
        _sclFixes = null;
        _sclLastEvaluation = null;
        _sclDiagnostic = null;
        _sclAwait = null;
        _sclCandidate = null;
        _sclRegion = null;
        _sclSelectedRole = null;
        _sclRadialRaw = null;
        _sclRadialNumber = null;
        // A new part set gets a fresh generated name, the platform origin, version 1 and an empty
        // role-to-item map, while an existing one keeps its own values.
        _sclName = existing?.SuiteName ?? _session.NextPartSetName(SclT("Design.SplitCollar.DefaultName"));
        _sclOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _sclResultVersion = existing?.ResultVersion ?? 1;
        _sclItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        _sclMembers = null;
        _sclEditSession = Guid.NewGuid();
        _sclLastFieldGroup = "bore";
        // The generation is pre-incremented, so each opening gets a higher number than any earlier
        // one. A new part set takes a reserved instance id from the session.
        _sclEdit = new TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>(
            _session.Document.ProjectId, ++_sclGeneration,
            existing?.InstanceId ?? _session.ReserveSplitCollarInstanceId());
        if (existing is null)
        {
            _session.RegisterAutomaticTemplateName(
                _sclEdit.InstanceId, _sclName, SclT("Design.SplitCollar.DefaultName"));
        }
        _sclObservedDocument = _session.Document;
        _sclResult = existing;
        _sclVersionBase = existing;
        ResetSplitCollarView();
        // When the seed has no "fit.deltaView" entry, the "dia" enum value is stored.
        _sclStoredDeltaView = seed.GetValueOrDefault("fit.deltaView") ?? new TemplateEnumValue("dia");
        var panelValues = SplitCollarPanelValues(seed);
        // The prior input is built from the same panel values the panel starts with, so later
        // comparisons begin from the opening state.
        _sclPriorInput = SplitCollarFromPanel(panelValues);
        var panel = new TemplateSettingsViewModel(
            SplitCollarTemplateDefinition.Definition, SplitCollarSettingsPresentation.Definition,
            panelValues, SplitCollarResolveQuick)
        {
            Title = SclT("Design.SplitCollar.Title"),
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = SplitCollarArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildSplitCollarAsync()),
            ApplyCommand = new AsyncRelayCommand(ApplySplitCollarFromPanelAsync),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardSplitCollarDraft),
            CancelCommand = new RelayCommand(CloseSplitCollar),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishSplitCollarAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                _sclFinishRequest++;
                if (_sclPanel is not null)
                {
                    _sclPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateSplitCollarAsync),
            CorrectCommand = new RelayCommand<string>(CorrectSplitCollar)
        };
        // Every field gets the same issue-text provider before the first RefreshResolution runs.
        foreach (var f in panel.Fields.Values)
        {
            f.IssueText = SplitCollarFieldIssueText;
        }
        panel.RefreshResolution();
        TemplateSettings = panel;
        _sclPanel = panel;
        // Eligibility is read at call time from whichever template edit is then active, and it is
        // true when none is.
        _session.TemplateOutputEligibility = () =>
            ActiveTemplateEdit?.CanOutput ?? true;
        // Handlers are attached only after the panel is stored in TemplateSettings and _sclPanel,
        // which the handlers may read.
        panel.FieldChanged += SplitCollarFieldChanged;
        panel.DraftChanged += SplitCollarDraftChanged;
        panel.EditEnded += SplitCollarEditEnded;
        panel.PropertyChanged += SplitCollarPanelPropertyChanged;
        panel.RefreshLayout();
        // The tab is chosen after RefreshLayout. First() throws if no tab is visible.
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged(nameof(IsSplitCollarOpen));
        if (existing is not null)
        {
            // The saved fingerprint opens a build ticket, and the stored instance is accepted and
            // confirmed as committed. The saved result is thus shown as applied without
            // regenerating.
            var ticket = _sclEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _sclEdit.TryAccept(
                ticket,
                existing,
                true,
                new TorviNia.Core.Templates.TemplateResultCapabilities(true, true));
            _sclEdit.ConfirmCommitted(existing);
            SclStatus(panel, "Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshSplitCollarPanel();
            UpdateSplitCollarEligibility();
        }
        else
        {
            await RebuildSplitCollarAsync();
        }

        // Runs after both the restore and the rebuild path.
        RefreshViewportDimensions();
    }
}
