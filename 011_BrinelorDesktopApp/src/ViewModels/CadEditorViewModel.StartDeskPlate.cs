/*
 * Opens the desk-plate template editor, either for a new suite or for an existing part-set
 * instance, and wires its settings panel to this view model. The method first checks several early
 * exits: a blocked member, a re-entry into an edit that cannot yet output, a refused leave of the
 * current template, or an assembly editor that will not switch. It then resets the shared `_desk*`
 * fields that describe the active edit and builds a new `TemplateSettingsViewModel` whose commands
 * and events route back into the other desk-plate handlers. After two awaited font lookups, an
 * existing instance is restored from its saved result, while a new one is built from scratch.
 */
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
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private async Task StartDeskPlateCoreAsync(string? preset, CadPartSetTemplateInstance? existing, string? focusRole, CancellationToken token, Dictionary<string, TemplateParameterValue>? initialValues = null, string? suitePrefix = null)
    {
        // Only a block reason containing this exact marker text stops the edit. Other block
        // reasons fall through and the editor still opens.
        if (existing is not null && _session.GetPartSetBlockReason(existing.InstanceId) is { } blockReason &&
            blockReason.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blockReason, "B-LOCKED-MEMBER")), false);
            return;
        }
        // Re-opening the instance already under edit, while it cannot output, only moves focus.
        // The panel and its unsaved state are kept rather than rebuilt.
        if (_deskEdit?.CanOutput == false &&
            existing?.InstanceId == _deskEdit.InstanceId &&
            _deskPanel is not null)
        {
            FocusDeskPlateRole(focusRole);
            return;
        }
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
            // Setting the mode may be refused, so the check is repeated. Continuing in the
            // assembly editor would attach a panel to the wrong mode.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor) return;
        }
        // Value precedence is: a copy of the existing parameters, then the caller's initial
        // values, then a localized preset. That preset is "F02-A" when none is given.
        Dictionary<string, TemplateParameterValue> values = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initialValues ?? TemplateExampleText.Localize(DeskPlateTemplateDefinition.CreatePreset(preset ?? "F02-A"), TemplateExampleText.DeskPlateTextIds);
        // The cast throws if "use" is missing or is not an enum value. The same applies to
        // "structure" below.
        string role = ((TemplateEnumValue)values["use"]).Value;
        _deskFace = "front";
        _deskFocusRole = focusRole;
        _deskBlocked = null;
        _deskOutlineCache.Clear();
        _deskSavedOutlines = existing?.TextOutlines ?? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        _deskSavedPatterns = existing?.Patterns ?? new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        // Pattern sources are copied into a new dictionary. Outlines and patterns reuse the
        // existing instance's dictionaries as they are.
        _deskPatternSources = existing?.PatternSources?.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
        ResetPatternEditorState(_doorImportEditor);
        _deskLastQr = existing?.QrCodes;
        _deskSuiteName = existing?.SuiteName ?? _session.NextPartSetName(suitePrefix ?? CadTexts[role == "qr" ? "Template.DefaultName.QrStand" : "Template.DefaultName.DeskPlate"]);
        _deskOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _deskResultVersion = existing?.ResultVersion ?? 1;
        // For a new suite, each role of the chosen structure gets a fresh item id. Existing
        // outputs keep their ids. Two outputs with the same role would throw here.
        _deskItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? DeskPlateGenerator.RolesFor(((TemplateEnumValue)values["structure"]).Value).ToDictionary(r => r, _ => Guid.NewGuid(), StringComparer.Ordinal);
        // The pre-increment gives each edit a new generation number, even when the instance id is
        // reused.
        _deskEdit = new(_session.Document.ProjectId, ++_deskGeneration, existing?.InstanceId ?? Guid.NewGuid());
        // Only new suites register an automatic name, using the same prefix that produced
        // `_deskSuiteName`.
        if (existing is null)
            _session.RegisterAutomaticTemplateName(_deskEdit.InstanceId, _deskSuiteName, suitePrefix ?? CadTexts[role == "qr" ? "Template.DefaultName.QrStand" : "Template.DefaultName.DeskPlate"]);
        _deskObservedDocument = _session.Document;
        _deskResult = existing;
        // The resolver reads `_deskFace` each time it runs, so later face changes alter how
        // parameters resolve. It is not fixed to "front".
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
        // While this edit is active, output eligibility follows it. With no active edit, output is
        // allowed.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        FillDeskPlateChoices(settings);
        RefreshDeskPatternBlocks();
        settings.FieldChanged += DeskPlateFieldChanged;
        settings.DraftChanged += DeskPlateDraftChanged;
        settings.EditEnded += DeskPlateEditEnded;
        settings.GraphicSelected += DeskPlateGraphicSelected;
        settings.Fields["fontMain"].FontSelected += DeskPlateMainFontSelected;
        settings.Fields["fontSub"].FaceSelected += DeskPlateSubFaceSelected;
        // Events are attached before the awaits, so field changes during font loading already
        // reach the handlers.
        settings.Fields["fontMain"].FontCatalog = await _nameplateFonts.GetCatalogAsync(token);
        // Another template may have replaced this panel during the await. Stopping here keeps the
        // stale panel and fields from being touched.
        if (!ReferenceEquals(TemplateSettings, settings)) return;
        (_deskMainFace, _deskSubFace) = await ResolveDeskPlateFontsAsync(existing, values, token);
        if (!ReferenceEquals(TemplateSettings, settings)) return;
        RefreshDeskPlateFontFields(settings);
        FocusDeskPlateRole(focusRole);
        // An existing instance is accepted as an already committed build with its saved
        // fingerprint, so no rebuild runs. A new suite is built at once.
        if (existing is not null)
        {
            (TemplateBuildTicket ticket, _) = _deskEdit.BeginBuild(existing.InputFingerprint);
            _deskEdit.TryAccept(ticket, existing, true, new TemplateResultCapabilities(true, true));
            _deskEdit.ConfirmCommitted(existing);
            // A missing main font gets its own status, since the restored result cannot be
            // regenerated with the same face.
            if (_deskMainFace is null)
                settings.SetStatusResource("Template.Host.FontMissingRestored");
            else settings.SetStatusResource("Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshDeskPlatePanel();
            UpdateDeskPlateEligibility();
        }
        else await RebuildDeskPlateAsync();
    }
}
