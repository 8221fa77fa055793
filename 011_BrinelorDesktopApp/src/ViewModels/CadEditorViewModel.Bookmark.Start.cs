/*
 * Opens the bookmark template editor for a new or existing part set, and copies a committed
 * bookmark part set. StartBookmarkCoreAsync runs its gates in order before it resets any _bmk
 * field: the read-only check, the already-open check, leaving the active template, leaving
 * assembly mode, then cancellation. An early return therefore leaves the previous editor state in
 * place. After the gates it resets the per-session fields, builds the settings panel, wires the
 * panel's events and the session's output eligibility, and then either restores the stored result
 * or rebuilds. DuplicateBookmarkAsync copies the committed result and opens the copy through
 * EditBookmarkAsync.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.Bookmark;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>CAD 编辑器的书签（bookmark）模板编辑：离场判门 → 万能设置面板 → 恢复或重算。面板作为 <see cref="TemplateEditSession{TOutput}"/> 的拥有者，输出资格实时接到合成入口。</summary>
public sealed partial class CadEditorViewModel
{
    private async Task StartBookmarkCoreAsync(Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token)
    {
        // Only an existing instance can be blocked here. A block reason containing the read-only
        // marker stops the edit and shows that reason with the B-LOCKED-MEMBER code; any other
        // block reason lets the start continue.
        if (existing is not null)
        {
            var reason = _session.GetPartSetBlockReason(existing.InstanceId);
            if (reason is not null && reason.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(reason, "B-LOCKED-MEMBER")), false);
                return;
            }
        }
        // Opening the instance already being edited does nothing. For a new part set, existing is
        // null, so the nullable comparison with the session's Guid is false and the request always
        // goes on.
        if (_bmkEdit is { } session && _bmkPanel is not null && existing?.InstanceId == session.InstanceId)
            return;
        // The target text says whether this is a new or an edited bookmark. If leaving the active
        // template fails, nothing changes.
        if (!await LeaveActiveTemplateAsync(BmkT(existing is null ? "Design.Bookmark.Target.New" : "Design.Bookmark.Target.Edit")))
            return;
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy",
                    BmkT("Design.Bookmark.Title")), false);
                return;
            }
            // IsAssemblyEditor is checked again after the assignment, so the start stops when the
            // mode did not actually change.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
                return;
        }
        // Cancellation is checked only here, after the awaited gates and before any session state
        // is reset.
        token.ThrowIfCancellationRequested();

        // Seed precedence: an ordinal copy of the existing parameters, otherwise the caller's
        // initial dictionary as given, otherwise the P01 preset.
        var seed = existing?.Parameters.ToDictionary(static pair => pair.Key, static pair => pair.Value,
            StringComparer.Ordinal) ?? initial ?? BookmarkTemplateDefinition.CreatePreset("P01");
        BookmarkTemplateDefinition.FillMissingSources(seed);

        // 全新对话快照：上一对话遗留的阻塞、校验线、诊断全部清空
        _bmkBlocked = null;
        _bmkNote = null;
        _bmkSwitchDraftNote = null;
        _bmkFailure = null;
        _bmkMembersNote = null;
        _bmkFixes = null;
        _bmkLastEvaluation = null;
        _bmkDiagnostic = null;
        _bmkName = existing?.SuiteName ?? _session.NextPartSetName(BmkT("Design.Bookmark.DefaultName"));
        _bmkOrigin = existing?.Origin ?? _session.PlatformOrigin;
        // A new part set starts at result version 1.
        _bmkResultVersion = existing?.ResultVersion ?? 1;
        // Item ids are keyed by output role and copied from the existing outputs; the dictionary
        // is empty for a new part set. A repeated role would make ToDictionary throw.
        _bmkItemIds = existing?.Outputs.ToDictionary(static output => output.Role, static output => output.ItemId,
            StringComparer.Ordinal) ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        _bmkLastFieldGroup = "tool";
        _bmkRegion = null;
        // The pre-increment gives each started session a new generation number. The instance id is
        // the existing one when editing and a fresh Guid otherwise.
        _bmkEdit = new TemplateEditSession<CadPartSetTemplateInstance>(_session.Document.ProjectId,
            ++_bmkGeneration, existing?.InstanceId ?? Guid.NewGuid());
        // Only a new part set registers an automatic name.
        if (existing is null)
            _session.RegisterAutomaticTemplateName(_bmkEdit.InstanceId, _bmkName,
                BmkT("Design.Bookmark.DefaultName"));
        _bmkObservedDocument = _session.Document;
        _bmkResult = existing;
        LoadBookmarkResources(existing, false);
        ResetBookmarkView();
        // The prior input is a separate ordinal copy, so later changes to seed do not change it.
        _bmkPriorInput = seed.ToDictionary(static pair => pair.Key, static pair => pair.Value,
            StringComparer.Ordinal);

        var panel = new TemplateSettingsViewModel(BookmarkTemplateDefinition.Definition,
            BookmarkSettingsPresentation.Definition, seed, BookmarkResolveQuick)
        {
            Title = BmkT("Design.Bookmark.Title"), IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = static message => BookmarkArgument(message),
            RebuildCommand = new AsyncRelayCommand(() => RebuildBookmarkAsync(null, null)),
            ApplyCommand = new AsyncRelayCommand(ApplyBookmarkAfterLifecycleAsync),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardBookmarkDraft),
            CancelCommand = new RelayCommand(CloseBookmark),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishBookmarkAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Continuing to edit increments the finish-request counter and hides the
                // discard-draft prompt.
                _bmkFinishRequest++;
                if (_bmkPanel is not null) _bmkPanel.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateBookmarkAsync),
            CorrectCommand = new RelayCommand<string?>(CorrectBookmark),
        };
        // Every field uses the same issue-text callback.
        foreach (var entry in panel.Fields.Values)
            entry.IssueText = BookmarkFieldIssueText;
        panel.RefreshResolution();
        TemplateSettings = panel;
        _bmkPanel = panel;
        // The lambda runs on each query, so it reads the active edit at that moment. It yields
        // true when there is no active edit, and bookmark output also requires
        // BookmarkOutputPending to be false.
        _session.TemplateOutputEligibility = () => (ActiveTemplateEdit?.CanOutput ?? true) && !BookmarkOutputPending;
        panel.FieldChanged += BookmarkFieldChanged;
        panel.DraftChanged += BookmarkDraftChanged;
        panel.EditEnded += BookmarkEditEnded;
        panel.PropertyChanged += BookmarkPanelPropertyChanged;
        panel.RefreshLayout();
        // First() throws if RefreshLayout leaves no visible tab.
        panel.SelectedTab = panel.VisibleTabs.First();
        OnPropertyChanged(nameof(IsBookmarkOpen));

        // An existing part set is restored without a rebuild: its stored result is accepted
        // against its stored input fingerprint and then marked committed. A new part set is built
        // from the seed instead.
        if (existing is not null)
        {
            var restoreTicket = _bmkEdit.BeginBuild(existing.InputFingerprint).Item1;
            _bmkEdit.TryAccept(restoreTicket, existing, true, new TemplateResultCapabilities(true, true));
            _bmkEdit.ConfirmCommitted(existing);
            BmkStatus(panel, "Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshBookmarkPanel();
            UpdateBookmarkEligibility();
        }
        else
        {
            await RebuildBookmarkAsync(null, null);
        }
        RefreshViewportDimensions();
    }

    /// <summary>Copies the committed part set past the gates and edits the copy (NapkinRing form).</summary>
    private async Task DuplicateBookmarkAsync()
    {
        // Copying needs an edit that can output and that has a committed source.
        if (_bmkEdit is not { CanOutput: true, Committed: { } source }) return;
        if (!await PassBookmarkLifecycleGateAsync(BmkT("Design.Bookmark.Target.Copy"))) return;
        // The gate awaits, so the edit is checked again after it.
        if (_bmkEdit is not { CanOutput: true }) return;
        // The napkin ring batch gate and then the bookmark batch gate must both pass before the
        // copy is made.
        if (!await PassNapkinRingBatchGateAsync(NkrT("Design.NapkinRing.Target.Copy"), true)) return;
        if (!await PassBookmarkBatchGateAsync(BmkT("Design.Bookmark.Target.Copy"), true)) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(source.InstanceId, _session.NextPartSetName(BmkT("Design.Bookmark.DefaultName")));
            await EditBookmarkAsync(copy);
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(BmkF("Design.Bookmark.Host.Copied", copy.SuiteName)), false);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            _bmkPanel?.SetFailureStatus(error, false);
        }
    }
}
