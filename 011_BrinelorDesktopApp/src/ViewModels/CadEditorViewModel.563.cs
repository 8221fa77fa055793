using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.DeskPlate;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.HostContracts;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Devices;
using TorviNia.Core.Printing;
using TorviNia.Importing;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using CadEditingCore;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private async Task StartDeskPlateCoreAsync(string? preset, CadPartSetTemplateInstance? existing, string? focusRole, CancellationToken token, Dictionary<string, TemplateParameterValue>? initialValues = null, string? suitePrefix = null)
    {
        // Only a block reason that contains the read-only marker stops the open; other block
        // reasons still let the panel open.
        if (existing is not null && _session.GetPartSetBlockReason(existing.InstanceId) is { } blockReason &&
            blockReason.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blockReason, "B-LOCKED-MEMBER")), false);
            return;
        }
        // Reopening the set that is already being edited, while its draft cannot be output, only
        // moves focus; building a new panel here would throw that draft away.
        if (_deskEdit?.CanOutput == false &&
            existing?.InstanceId == _deskEdit.InstanceId &&
            _deskPanel is not null)
        {
            FocusDeskPlateRole(focusRole);
            return;
        }
        // Any active template panel must agree to close first; a refusal leaves everything as it
        // was.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null ? "Template.Host.Target.NewDeskPlate" : "Template.Host.Target.EditSuite"]))
            return;
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.DeskPlate"]), false);
                return;
            }
            // Switching modes may be refused or deferred by the setter, so the mode is checked
            // again and the open stops if assembly editing is still active.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor) return;
        }
        // Saved parameters win over caller values, which win over the localized preset; the copy
        // keeps edits from changing the saved instance until apply.
        Dictionary<string, TemplateParameterValue> values = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initialValues ?? TemplateExampleText.Localize(DeskPlateTemplateDefinition.CreatePreset(preset ?? "F02-A"), TemplateExampleText.DeskPlateTextIds);
        // The "use" parameter must be an enum value, otherwise the cast throws; "qr" picks the QR
        // stand names and title.
        string role = ((TemplateEnumValue)values["use"]).Value;
        _deskFace = "front";
        _deskFocusRole = focusRole;
        _deskBlocked = null;
        _deskOutlineCache.Clear();
        // Saved outlines and patterns are reused so a restored set shows without regenerating text
        // or images; a new set starts empty.
        _deskSavedOutlines = existing?.TextOutlines ?? new();
        _deskSavedPatterns = existing?.Patterns ?? new();
        _deskPatternSources = existing?.PatternSources?.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
        ResetPatternEditorState(_doorImportEditor);
        _deskLastQr = existing?.QrCodes;
        _deskSuiteName = existing?.SuiteName ?? _session.NextPartSetName(suitePrefix ?? CadTexts[role == "qr" ? "Template.DefaultName.QrStand" : "Template.DefaultName.DeskPlate"]);
        _deskOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _deskResultVersion = existing?.ResultVersion ?? 1;
        // Output item ids are kept from the saved set so rebuilt parts replace the same items; a
        // new set gets a fresh id per role of the chosen structure.
        _deskItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? DeskPlateGenerator.RolesFor(((TemplateEnumValue)values["structure"]).Value).ToDictionary(r => r, _ => Guid.NewGuid(), StringComparer.Ordinal);
        // The generation counter goes up on every open, so results from an earlier edit session
        // can be told apart from this one.
        _deskEdit = new(_session.Document.ProjectId, ++_deskGeneration, existing?.InstanceId ?? Guid.NewGuid());
        // Only new sets register an automatic name, so the name can still follow the default
        // prefix until the user renames it.
        if (existing is null)
            _session.RegisterAutomaticTemplateName(_deskEdit.InstanceId, _deskSuiteName, suitePrefix ?? CadTexts[role == "qr" ? "Template.DefaultName.QrStand" : "Template.DefaultName.DeskPlate"]);
        _deskObservedDocument = _session.Document;
        _deskResult = existing;
        TemplateSettingsViewModel settings = new(DeskPlateTemplateDefinition.Definition, DeskPlateSettingsPresentation.Definition, values,
            v => DeskPlateParameterResolver.Resolve(v, _deskFace))
        {
            Title = CadTexts[role == "qr" ? "Template.Title.QrStand" : "Template.Title.DeskPlate"],
            IsApplied = existing is not null,
            RebuildCommand = new AsyncRelayCommand(() => RebuildDeskPlateAsync()),
            ApplyCommand = new RelayCommand(ApplyDeskPlate),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardDeskPlateDraft),
            CancelCommand = new RelayCommand(CloseDeskPlate),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishDeskPlateAsync),
            ContinueEditingCommand = new RelayCommand(() => { _deskFinishRequest++; if (TemplateSettings is { } current) current.ShowDiscardDraft = false; }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateDeskPlateAsync),
            CorrectCommand = new RelayCommand<string>(CorrectDeskPlate)
        };
        TemplateSettings = settings;
        _deskPanel = settings;
        // Output eligibility is read through ActiveTemplateEdit each time, so it follows whichever
        // edit is active later, and allows output when none is.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        FillDeskPlateChoices(settings);
        RefreshDeskPatternBlocks();
        settings.FieldChanged += DeskPlateFieldChanged;
        settings.DraftChanged += DeskPlateDraftChanged;
        settings.EditEnded += DeskPlateEditEnded;
        settings.GraphicSelected += DeskPlateGraphicSelected;
        settings.Fields["fontMain"].FontSelected += DeskPlateMainFontSelected;
        settings.Fields["fontSub"].FaceSelected += DeskPlateSubFaceSelected;
        settings.Fields["fontMain"].FontCatalog = await _nameplateFonts.GetCatalogAsync(token);
        // Opening the settings panel can be superseded while the font catalog loads; if another
        // panel has replaced TemplateSettings, this call stops before touching the newer panel's
        // fields.
        if (!ReferenceEquals(TemplateSettings, settings)) return;
        (_deskMainFace, _deskSubFace) = await ResolveDeskPlateFontsAsync(existing, values, token);
        // The font lookup also awaits, so the same check runs again before the resolved faces are
        // written into the fields.
        if (!ReferenceEquals(TemplateSettings, settings)) return;
        RefreshDeskPlateFontFields(settings);
        FocusDeskPlateRole(focusRole);
        if (existing is not null)
        {
            (TemplateBuildTicket ticket, _) = _deskEdit.BeginBuild(existing.InputFingerprint);
            _deskEdit.TryAccept(ticket, existing, true, new TemplateResultCapabilities(true, true));
            _deskEdit.ConfirmCommitted(existing);
            // A missing main face after restore gets its own status, because the saved outlines
            // still show but new text cannot be rebuilt with the chosen font.
            if (_deskMainFace is null)
                settings.SetStatusResource("Template.Host.FontMissingRestored");
            else settings.SetStatusResource("Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshDeskPlatePanel();
            UpdateDeskPlateEligibility();
        }
        else await RebuildDeskPlateAsync();
    }
    /// <summary>
    /// Prop parts share the desk plate state fields and apply, close and duplicate handlers; only
    /// the definition, naming and rebuild differ.
    /// </summary>
    private async Task OpenPropPartBuilderAsync(CadPartSetTemplateInstance? existing, string? tab = null, Dictionary<string, TemplateParameterValue>? initial = null, CancellationToken token = default)
    {
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null ? "Template.Host.Target.NewProp" : "Template.Host.Target.EditSuite"])) return;
        Dictionary<string, TemplateParameterValue> values = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial ?? TemplateExampleText.Localize(PropTemplateCatalog.CreateDefaults(PropTemplateCatalog.DefaultTemplateId), TemplateExampleText.PropTextIds);
        // A missing or non-enum templateId falls back to the default template, so naming and title
        // never fail on odd saved values.
        string tpl = values.TryGetValue("templateId", out TemplateParameterValue? v) && v is TemplateEnumValue id ? id.Value : PropTemplateCatalog.DefaultTemplateId;
        _deskFace = "front"; _deskFocusRole = null; _deskBlocked = null;
        _deskSavedOutlines = existing?.TextOutlines ?? new(); _deskOutlineCache.Clear();
        _deskSavedPatterns = existing?.Patterns ?? new();
        _deskPatternSources = existing?.PatternSources?.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
        ResetPatternEditorState(_doorImportEditor); _deskLastQr = existing?.QrCodes;
        _deskSuiteName = existing?.SuiteName ?? _session.NextPartSetName(tpl switch { "desk-platform" => CadTexts["Template.DefaultName.DeskPlatform"], "wall-bracket" => CadTexts["Template.DefaultName.WallBracket"], _ => CadTexts["Template.DefaultName.WallPlate"] });
        _deskOrigin = existing?.Origin ?? _session.PlatformOrigin; _deskResultVersion = existing?.ResultVersion ?? 1;
        // Prop roles come from the metadataPrefix text; a null ToString result becomes an empty
        // prefix.
        _deskItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? PropTemplateCatalog.RolesFor(values["metadataPrefix"].ToString() ?? string.Empty).ToDictionary(r => r, _ => Guid.NewGuid(), StringComparer.Ordinal);
        _deskEdit = new(_session.Document.ProjectId, ++_deskGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            string defaultPrefix = tpl switch
            {
                "desk-platform" => CadTexts["Template.DefaultName.DeskPlatform"],
                "wall-bracket" => CadTexts["Template.DefaultName.WallBracket"],
                _ => CadTexts["Template.DefaultName.WallPlate"]
            };
            _session.RegisterAutomaticTemplateName(_deskEdit.InstanceId, _deskSuiteName, defaultPrefix);
        }
        _deskObservedDocument = _session.Document;
        _deskResult = existing;
        TemplateSettingsViewModel s = new(PropTemplateCatalog.Definition, PropSettingsPresentation.Definition, values,
            v => DeskPlateParameterResolver.Resolve(v, _deskFace==PropTemplateCatalog.BackFace ? DeskPlateParameterResolver.BackFace:DeskPlateParameterResolver.FrontFace))
        {
            Title = tpl switch { "desk-platform" => CadTexts["Template.Title.DeskPlatform"], "wall-bracket" => CadTexts["Template.Title.WallBracket"], _ => CadTexts["Template.Title.WallPlate"] },
            IsApplied = existing is not null,
            RebuildCommand = new AsyncRelayCommand(() => RebuildPropPartAsync()), ApplyCommand = new RelayCommand(ApplyDeskPlate), CancelCommand = new RelayCommand(CloseDeskPlate),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardDeskPlateDraft),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishDeskPlateAsync),
            ContinueEditingCommand = new RelayCommand(() => { _deskFinishRequest++; TemplateSettings!.ShowDiscardDraft = false; }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateDeskPlateAsync), CorrectCommand = new RelayCommand<string>(CorrectDeskPlate)
        };
        TemplateSettings = s; _deskPanel = s;
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        FillDeskPlateChoices(s); RefreshDeskPatternBlocks(); s.FieldChanged += DeskPlateFieldChanged;
        s.DraftChanged += DeskPlateDraftChanged; s.EditEnded += DeskPlateEditEnded; s.GraphicSelected += DeskPlateGraphicSelected;
        s.Fields["fontMain"].FontSelected += DeskPlateMainFontSelected; s.Fields["fontSub"].FaceSelected += DeskPlateSubFaceSelected;
        s.Fields["fontMain"].FontCatalog = await _nameplateFonts.GetCatalogAsync(token);
        // The panel can be replaced while the catalog loads, so work stops here if
        // TemplateSettings no longer refers to this panel.
        if (!ReferenceEquals(TemplateSettings, s)) return;
        (_deskMainFace, _deskSubFace) = await ResolveDeskPlateFontsAsync(existing, values, token);
        if (!ReferenceEquals(TemplateSettings, s)) return;
        RefreshDeskPlateFontFields(s); FocusDeskPlateRole(null);
        if (existing is not null)
        {
            (TemplateBuildTicket ticket, _) = _deskEdit.BeginBuild(existing.InputFingerprint);
            // Prop results declare their capabilities from the saved instance, while desk plates
            // always claim both.
            _deskEdit.TryAccept(ticket, existing, true, TemplateResultCapabilities.RequiredForOpen(existing));
            _deskEdit.ConfirmCommitted(existing);
            string template = s.Get<TemplateEnumValue>("templateId").Value;
            if (_deskMainFace is null)
                s.SetStatusResource("Template.Host.FontMissingRestored");
            else s.SetStatusResource(template == "wall-bracket" ? "Template.Host.BracketRestored" : "Template.Host.PropRestored", existing.SuiteName, existing.ResultVersion);
            RefreshDeskPlatePanel(); UpdateDeskPlateEligibility();
        }
        else await RebuildPropPartAsync();
    }
}
