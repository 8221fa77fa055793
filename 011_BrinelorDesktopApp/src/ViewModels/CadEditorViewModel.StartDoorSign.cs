/*
 * Opens the door-sign template editor for a new or an existing part set. It first handles a
 * read-only block, an already open unfinished edit of the same instance, leaving any other active
 * template, and leaving assembly mode. It then resets the door-sign editing fields and creates a
 * fresh edit session and settings panel wired to door-sign commands and events. Next it loads the
 * font catalog and faces. Finally it either restores the existing result as committed or runs a
 * first rebuild. After each font await, the panel identity is checked, so a panel that replaced
 * this one wins and this call stops.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task StartDoorSignCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? tab,
        CancellationToken token)
    {
        // Only a block reason that contains the marker text stops the editor here; any other block
        // reason falls through and opening continues.
        if (existing is not null
            && _session.GetPartSetBlockReason(existing.InstanceId) is { } blocked
            && blocked.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blocked, "B-LOCKED-MEMBER")), false);
            return;
        }
        var active = _doorEdit;
        // When this same instance is already open and cannot output yet, only the requested tab is
        // selected, so the current draft and session are kept.
        if (active is not null && !active.CanOutput
            && _doorPanel is not null && active.InstanceId == existing?.InstanceId)
        {
            SelectDoorSignTab(tab);
            return;
        }
        // Returns if leaving the current template is refused; the target text differs for creating
        // a new sign and editing an existing one.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null ? "Template.Host.Target.NewDoorSign" : "Template.Host.Target.EditDoorSign"]))
            return;
        if (IsAssemblyEditor)
        {
            // While switching is not allowed, a busy status is shown and nothing is opened.
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(
                    DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", CadTexts["Template.Title.DoorSign"]), false);
                return;
            }
            // The mode is rechecked after the assignment, and opening stops if the editor is still
            // in assembly mode.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor) return;
        }
        // Parameters come first from the existing instance (copied into an ordinal dictionary),
        // else from the caller's initial values, else from the "F03-A" preset.
        var bootstrap = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial
            ?? DoorSignTemplateDefinition.CreatePreset("F03-A");
        _doorFace = "front";
        _doorBlocked = null;
        _doorNote = null;
        ResetPatternEditorState(_doorImportEditor);
        _doorOutlineCache.Clear();
        // A new sign starts with empty saved outline and pattern maps.
        _doorSavedOutlines = existing?.TextOutlines ?? new Dictionary<string, TemplateTextOutline>();
        _doorSavedPatterns = existing?.Patterns ?? new Dictionary<string, TemplateVectorRegion>();
        _doorName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Template.DefaultName.DoorSign"]);
        _doorOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _doorResultVersion = existing?.ResultVersion ?? 1;
        // An existing sign keeps its first output's item id; a new one gets a fresh id.
        _doorItemId = existing?.Outputs[0].ItemId ?? Guid.NewGuid();
        // The generation counter is incremented before the session is built, so each open gets a
        // higher generation than the one before.
        _doorEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId, ++_doorGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
            _session.RegisterAutomaticTemplateName(_doorEdit.InstanceId, _doorName,
                CadTexts["Template.DefaultName.DoorSign"]);
        _doorObservedDocument = _session.Document;
        _doorResult = existing;
        // The resolver closure reads _doorFace at each call, so later changes to the face affect
        // resolution.
        var panel = new TemplateSettingsViewModel(
            DoorSignTemplateDefinition.Definition,
            DoorSignSettingsPresentation.Definition, bootstrap,
            new Func<IReadOnlyDictionary<string, TemplateParameterValue>, TemplateParameterResolution>(
                v => DoorSignParameterResolver.Resolve(v, _doorFace)))
        {
            Title = CadTexts["Template.Title.DoorSign"],
            IsApplied = existing is not null,
            RebuildCommand = new AsyncRelayCommand(() => RebuildDoorSignAsync()),
            ApplyCommand = new RelayCommand(ApplyDoorSign),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(CloseDoorSign),
            CancelCommand = new RelayCommand(CloseDoorSign),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishDoorSignAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Increments the finish-request counter and hides the discard-draft prompt.
                _doorFinishRequest++;
                if (TemplateSettings is not null) TemplateSettings.ShowDiscardDraft = false;
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateDoorSignAsync),
            CorrectCommand = new RelayCommand<string>(CorrectDoorSign)
        };
        TemplateSettings = panel;
        _doorPanel = panel;
        // With no active template edit, output is treated as allowed.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        FillDoorSignChoices(panel);
        panel.FieldChanged += DoorSignFieldChanged;
        panel.DraftChanged += DoorSignDraftChanged;
        panel.EditEnded += DoorSignEditEnded;
        var fontField = panel.Fields["fontMain"];
        var subFontField = panel.Fields["fontSub"];
        fontField.FontSelected += DoorSignMainFontSelected;
        subFontField.FaceSelected += DoorSignSubFaceSelected;
        fontField.FontCatalog = await _nameplateFonts.GetCatalogAsync(token);
        // Another open or close during the await replaced the panel, so this stale call stops.
        if (TemplateSettings != panel) return;
        (_doorMainFace, _doorSubFace) = await ResolveDoorSignFontsAsync(existing, bootstrap, token);
        if (TemplateSettings != panel) return;
        RefreshDoorSignFontFields(panel);
        SelectDoorSignTab(tab);
        OnPropertyChanged(nameof(IsDoorSignOpen));
        if (existing is not null)
        {
            // The stored result is passed through build, accept and commit with its saved
            // fingerprint, so the session starts as already committed.
            var first = _doorEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _doorEdit.TryAccept(first, existing, true, new TemplateResultCapabilities(true, true));
            _doorEdit.ConfirmCommitted(existing);
            // A missing main face after restoring shows a different status than a normal restore.
            if (_doorMainFace is null)
                panel.SetStatusResource("Template.Host.FontMissingRestored");
            else panel.SetStatusResource("Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshDoorSignPanel();
            UpdateDoorSignEligibility();
        }
        else await RebuildDoorSignAsync();
        // Runs after both the restore and the rebuild path.
        RefreshViewportDimensions();
    }
}
