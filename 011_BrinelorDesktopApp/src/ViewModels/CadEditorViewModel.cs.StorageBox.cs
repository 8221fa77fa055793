/*
 * Opens the storage box template editor for a new or an existing part set. It first stops on
 * certain block reasons, reuses an editor that is already open on the same instance, asks the
 * active template to leave, and switches out of assembly mode when it can. It then resets the
 * shared _box* editing state from the existing instance or from the initial or preset values. Next
 * it builds a settings panel wired to the storage box commands and event handlers, and loads the
 * font catalog and face. An existing instance is restored as an accepted, committed build, while a
 * new one triggers a rebuild.
 */
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private async Task LaunchStorageBoxAsync(CadPartSetTemplateInstance? existing, string tab,
        Dictionary<string, TemplateParameterValue>? initial, CancellationToken token)
    {
        if (existing is not null)
        {
            string? reason = _session.GetPartSetBlockReason(existing.InstanceId);
            // Only a block reason containing this marker text stops the launch here; any other
            // reason, or none, lets it continue.
            if (reason is not null && reason.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(reason, "B-LOCKED-MEMBER")),
                    false);
                return;
            }
        }
        // When the panel already edits this same instance, only the tab changes, so the draft and
        // the build state stay intact.
        if (_boxEdit is not null && _boxPanel is not null && existing?.InstanceId == _boxEdit.InstanceId)
        {
            SelectStorageBoxTab(tab);
            return;
        }
        // The active template may refuse to leave; in that case the launch is abandoned before any
        // state is touched.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null
            ? "Template.Host.Target.NewStorageBox" : "Template.Host.Target.EditStorageBox"]).ConfigureAwait(true))
            return;
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.StorageBox"]), false);
                return;
            }
            // Selecting the second mode option requests the switch; if the editor is still in
            // assembly mode afterwards, the switch did not happen and the launch stops.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor) return;
        }

        // Starting values come from a copy of the existing parameters, else from the caller's
        // initial values, else from a preset.
        Dictionary<string, TemplateParameterValue> values =
            existing?.Parameters.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal)
            ?? initial ?? StorageBoxTemplateDefinition.CreatePreset("F05-A");
        _boxBlocked = null; _boxNote = null; _boxRefusal = null; _boxFailure = null; _boxOutlineCache.Clear();
        _boxSavedOutlines = existing?.TextOutlines ?? new Dictionary<string, TemplateTextOutline>();
        _boxSavedPatterns = existing?.Patterns ?? new Dictionary<string, TemplateVectorRegion>();
        _boxName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Template.DefaultName.StorageBox"]);
        _boxOrigin = existing?.Origin ?? _session.PlatformOrigin; _boxResultVersion = existing?.ResultVersion ?? 1;
        _boxItemId = existing?.Outputs[0].ItemId ?? Guid.NewGuid();
        _boxRegion = StorageBoxParameterResolver.RegionIds(values).FirstOrDefault();
        // This separate dictionary snapshots the starting values.
        _boxBefore = values.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal);
        // The pre-increment gives each editing session a fresh generation number, and the instance
        // id is reused for existing boxes.
        _boxEdit = new(_session.Document.ProjectId, ++_boxGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
            _session.RegisterAutomaticTemplateName(_boxEdit.InstanceId, _boxName, CadTexts["Template.DefaultName.StorageBox"]);
        _boxObservedDocument = _session.Document; _boxResult = existing;
        TemplateSettingsViewModel panel = new(StorageBoxTemplateDefinition.Definition,
            StorageBoxSettingsPresentation.Definition, values,
            current => StorageBoxParameterResolver.Resolve(current, _boxRegion))
        { Title = CadTexts["Template.Title.StorageBox"], IsApplied = existing is not null,
            ShowsIssueSummary = false,
            RebuildCommand = new AsyncRelayCommand(() => RebuildStorageBoxAsync()),
            ApplyCommand = new RelayCommand(ApplyStorageBox), CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardStorageBoxDraft),
            CancelCommand = new RelayCommand(CloseStorageBox),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishStorageBoxAsync),
            ContinueEditingCommand = new RelayCommand(() => { _boxFinishRequest++; if (_boxPanel is not null) _boxPanel.ShowDiscardDraft = false; }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateStorageBoxAsync),
            CorrectCommand = new RelayCommand<string?>(CorrectStorageBox!) };
        TemplateSettings = panel; _boxPanel = panel;
        // Output eligibility defers to the active template edit; when there is none, output is
        // allowed.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        FillStorageBoxChoices(panel);
        panel.FieldChanged += StorageBoxFieldChanged;
        panel.DraftChanged += StorageBoxDraftChanged;
        panel.EditEnded += StorageBoxEditEnded;
        panel.PropertyChanged += StorageBoxPanelPropertyChanged;
        TemplateSettingsFieldViewModel font = panel.Fields["font"];
        font.FontSelected += StorageBoxFontSelected;
        font.FontCatalog = await _nameplateFonts.GetCatalogAsync(token).ConfigureAwait(true);
        // Each await can let another template replace this panel, so the launch stops whenever it
        // is no longer the active one.
        if (TemplateSettings != panel) return;
        _boxFace = await ResolveStorageBoxFontAsync(existing, values, token).ConfigureAwait(true);
        if (TemplateSettings != panel) return;
        RefreshStorageBoxFontField(panel); SelectStorageBoxTab(tab); OnPropertyChanged(nameof(IsStorageBoxOpen));
        if (existing is not null)
        {
            // The stored fingerprint and result are accepted and confirmed directly, so no rebuild
            // runs for an existing box; the first flag is true when a font face was resolved or
            // the instance has no text outlines.
            TemplateBuildTicket ticket = _boxEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _boxEdit.TryAccept(ticket, existing, true, new(_boxFace is not null || existing.TextOutlines.Count == 0, true));
            _boxEdit.ConfirmCommitted(existing);
            Func<string>? missing = StorageBoxMissingFontStatus(existing);
            // A missing-font status takes precedence over the restored message.
            if (missing is not null) panel.SetLocalizedStatus(missing);
            else panel.SetStatusResource("Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshStorageBoxPanel();
            UpdateStorageBoxEligibility();
        }
        else
        {
            // A new box has no result yet, so a build runs immediately from the starting values.
            await RebuildStorageBoxAsync().ConfigureAwait(true);
        }
        RefreshViewportDimensions();
    }
}
