/*
 * Opens the plant-label settings panel, either for an existing part set or for a new one. A
 * read-only block stops the call first. A call for the label already being edited only refocuses
 * it. Otherwise the active template is left and, if needed, the assembly editor mode is switched
 * away. All per-label `_plt*` state is then reset under a new edit session, and the font face is
 * resolved. A settings panel is built with its commands and event handlers wired in. Once the font
 * catalogue has loaded, an existing label's stored result is accepted as committed, while a new
 * label gets a first build.
 */
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>Open the plant-label settings panel for an existing part set, or for a new one seeded from the given values or the default preset.</summary>
    private async Task StartPlantLabelCoreAsync(Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing, string? role, CancellationToken token)
    {
        // Only a block reason containing this marker text ends the call with a status message; any
        // other block reason falls through and the panel still opens.
        if (existing is not null && _session.GetPartSetBlockReason(existing.InstanceId) is { } blocked
            && blocked.Contains("只读", StringComparison.Ordinal))
        { SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blocked, "B-LOCKED-MEMBER")), false); return; }
        var edit = _pltEdit;
        // For a new label `existing?.InstanceId` is null and cannot match the session's id, so a
        // new label never reuses a live panel.
        if (edit is not null && _pltPanel is not null
            && existing?.InstanceId == edit.InstanceId)
        {
            if (role is not null) FocusPlantLabelRole(role);
            return;   // already editing this very label: never rebuild a live panel, preserve the user's draft field
        }
        // A false return means leaving the current template was refused, and nothing here has
        // changed yet; the label text differs for new versus edit.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null ? "Template.Host.Target.NewPlantLabel" : "Template.Host.Target.EditPlantLabel"]))
            return;

        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", CadTexts["Template.Title.PlantLabel"]), false);
                return;
            }
            // The setter may refuse the switch, so `IsAssemblyEditor` is checked again right
            // after.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor) return;                 // the mode switch was refused
        }
        token.ThrowIfCancellationRequested();

        var definition = PlantLabelTemplateDefinition.Definition;
        // An existing label supplies a copy of its parameters; otherwise the caller's `initial`
        // dictionary is used as is, so `FillMissingSources` and the `tx.f` write below change that
        // same dictionary; failing both, the preset is used.
        var values = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial ?? PlantLabelTemplateDefinition.CreatePreset("F21-A");
        PlantLabelTemplateDefinition.FillMissingSources(values);

        // Clears everything left from the previous label so no note, failure, fix or cached model
        // carries over.
        _pltBlocked = null; _pltNote = null; _pltSwitchDraftNote = null;
        _pltFailure = null; _pltMembersNote = null; _pltFixes = null; _pltLastModel = null;
        _pltDiagnostic = null;
        _pltName = existing?.SuiteName ?? _session.NextPartSetName(CadTexts["Template.DefaultName.PlantLabel"]);
        _pltOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _pltResultVersion = existing?.ResultVersion ?? 1;
        _pltItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
        // A requested role is kept only if it names an existing output; otherwise focus falls back
        // to "body".
        _pltFocusRole = role is not null && _pltItemIds.ContainsKey(role) ? role : "body";
        _pltSavedOutlines = existing?.TextOutlines ?? new Dictionary<string, TemplateTextOutline>();
        _pltOutlineCache.Clear(); _pltTextCache.Clear();
        _pltLastFieldGroup = "overall";
        // Each start increments `_pltGeneration`, so every session gets a new generation number; a
        // new label also gets a fresh Guid as its instance id.
        _pltEdit = new TemplateEditSession<CadPartSetTemplateInstance>(_session.Document.ProjectId, ++_pltGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null) _session.RegisterAutomaticTemplateName(_pltEdit.InstanceId, _pltName, CadTexts["Template.DefaultName.PlantLabel"]);
        _pltObservedDocument = _session.Document;
        _pltResult = existing;
        ResetPlantLabelView();

        _pltFace = await ResolvePlantLabelFaceAsync(existing, values, token);
        // For a new label the resolved face's identity key overwrites `tx.f`, so the stored font
        // names the face actually found.
        if (existing is null && _pltFace is { } f && await _nameplateFonts.IdentityKeyAsync(f, token) is { } currentKey)
            values["tx.f"] = new TemplateTextValue(currentKey);
        // Taken after the `tx.f` update, so it records the inputs the panel starts from.
        _pltPriorInput = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var panel = new TemplateSettingsViewModel(definition, PlantLabelSettingsPresentation.Definition, values, PlantLabelResolveQuick)
        {
            Title = CadTexts["Template.Title.PlantLabel"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = PlantLabelArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildPlantLabelAsync()),
            ApplyCommand = new RelayCommand(ApplyPlantLabel),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardPlantLabelDraft),
            CancelCommand = new RelayCommand(ClosePlantLabel),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishPlantLabelAsync),
            ContinueEditingCommand = new RelayCommand(() => { _pltFinishRequest++; if (_pltPanel is { } p) p.ShowDiscardDraft = false; }),
            DuplicateCommand = new AsyncRelayCommand(DuplicatePlantLabelAsync),
            CorrectCommand = new RelayCommand<string>(CorrectPlantLabel)
        };
        TemplateSettings = panel;
        _pltPanel = panel;
        // A rejected capability (another template or sheet-only assembly context) prevails over local clean CanOutput.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += PlantLabelFieldChanged;
        panel.DraftChanged += PlantLabelDraftChanged;
        panel.EditEnded += PlantLabelEditEnded;
        panel.PropertyChanged += PlantLabelPanelPropertyChanged;
        var fontField = panel.Fields["tx.f"];
        fontField.FontSelected += PlantLabelFontSelected;
        // The handlers are attached before this await, so the panel is fully wired even if the
        // catalogue load is slow.
        fontField.FontCatalog = await _nameplateFonts.GetCatalogAsync(token);
        // Another panel may have taken over while the font catalogue loaded.
        if (!ReferenceEquals(TemplateSettings, panel))
            return;
        RefreshPlantLabelFontField(panel);
        panel.RefreshLayout();
        // `First()` throws if no tab is visible after `RefreshLayout`.
        panel.SelectedTab = panel.VisibleTabs.First();
        FillPlantLabelStyleChoices(panel);
        OnPropertyChanged(nameof(IsPlantLabelOpen));
        if (existing is not null)
        {
            // The stored result is accepted against its stored fingerprint and confirmed as
            // committed, so an existing label opens applied without a rebuild.
            var ticket = _pltEdit.BeginBuild(existing.InputFingerprint).Ticket;
            _pltEdit.TryAccept(ticket, existing, true, new(true, true));
            _pltEdit.ConfirmCommitted(existing);
            // If text is present but no face resolved, a font-missing status replaces the restored
            // message.
            if (_pltFace is null && PlantLabelParameterResolver.AnyText(existing.Parameters))
                panel.SetLocalizedStatus(() => CadTexts.Format("PlantLabel.Host.FontMissing", PlantLabelFontName(null)));
            else panel.SetStatusResource("Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshPlantLabelPanel();
            UpdatePlantLabelEligibility();
        }
        else await RebuildPlantLabelAsync();
        RefreshViewportDimensions();
    }
}
