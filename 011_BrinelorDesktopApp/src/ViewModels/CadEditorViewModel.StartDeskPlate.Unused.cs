/*
 * Opens the template settings panel for a prop part from a saved instance, given values or catalog
 * defaults. It resets the shared desk-plate fields and sets suite name, origin, output item ids
 * and a fresh edit generation. It then builds a settings panel wired to desk-plate handlers and
 * loads the font catalog and faces asynchronously. Finally a saved instance is accepted into the
 * edit as already built, while a new part is rebuilt.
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
using CadEditingCore;
using TorviNia.Core.Templates;
namespace Brinelor.Desktop.App.ViewModels;

// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.StartDeskPlate.cs; called nowhere, written against
// a prop-part catalog (PropTemplateCatalog, PropSettingsPresentation, RebuildPropPartAsync, TemplateExampleText.PropTextIds) no part has.
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Prop parts share the desk plate state fields and apply, close and duplicate handlers; only
    /// the definition, naming and rebuild differ.
    /// </summary>
    private async Task OpenPropPartBuilderAsync(CadPartSetTemplateInstance? existing, string? tab = null, Dictionary<string, TemplateParameterValue>? initial = null, CancellationToken token = default)
    {
        // If leaving the active template is refused, nothing is changed; the prompt names either a
        // new prop or a suite edit.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null ? "Template.Host.Target.NewProp" : "Template.Host.Target.EditSuite"])) return;
        // Values come from, in order: the saved instance's parameters, the caller's initial
        // values, then localized defaults of the default template.
        Dictionary<string, TemplateParameterValue> values = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial ?? TemplateExampleText.Localize(PropTemplateCatalog.CreateDefaults(PropTemplateCatalog.DefaultTemplateId), TemplateExampleText.PropTextIds);
        // A missing or non-enum templateId falls back to the default template, so naming and title
        // never fail on odd saved values.
        string tpl = values.TryGetValue("templateId", out TemplateParameterValue? v) && v is TemplateEnumValue id ? id.Value : PropTemplateCatalog.DefaultTemplateId;
        // These fields are reset on every open, so face, focus, block and outline cache never
        // carry over from an earlier template.
        _deskFace = "front"; _deskFocusRole = null; _deskBlocked = null;
        _deskSavedOutlines = existing?.TextOutlines ?? new(); _deskOutlineCache.Clear();
        _deskSavedPatterns = existing?.Patterns ?? new();
        _deskPatternSources = existing?.PatternSources?.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
        ResetPatternEditorState(_doorImportEditor); _deskLastQr = existing?.QrCodes;
        // A new suite takes the next session name built from its template's default name text; a
        // saved one keeps its name and, below, its origin and result version.
        _deskSuiteName = existing?.SuiteName ?? _session.NextPartSetName(tpl switch { "desk-platform" => CadTexts["Template.DefaultName.DeskPlatform"], "wall-bracket" => CadTexts["Template.DefaultName.WallBracket"], _ => CadTexts["Template.DefaultName.WallPlate"] });
        _deskOrigin = existing?.Origin ?? _session.PlatformOrigin; _deskResultVersion = existing?.ResultVersion ?? 1;
        // Prop roles come from the metadataPrefix text; a null ToString result becomes an empty
        // prefix.
        _deskItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? PropTemplateCatalog.RolesFor(values["metadataPrefix"].ToString() ?? string.Empty).ToDictionary(r => r, _ => Guid.NewGuid(), StringComparer.Ordinal);
        // The pre-increment gives every open a new generation number; a saved instance keeps its
        // instance id.
        _deskEdit = new(_session.Document.ProjectId, ++_deskGeneration, existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            string defaultPrefix = tpl switch
            {
                "desk-platform" => CadTexts["Template.DefaultName.DeskPlatform"],
                "wall-bracket" => CadTexts["Template.DefaultName.WallBracket"],
                _ => CadTexts["Template.DefaultName.WallPlate"]
            };
            // Only new instances register an automatic name, with the same default prefix used for
            // the suite name.
            _session.RegisterAutomaticTemplateName(_deskEdit.InstanceId, _deskSuiteName, defaultPrefix);
        }
        _deskObservedDocument = _session.Document;
        _deskResult = existing;
        // The lambda reads _deskFace on each call, so resolving follows the face current at that
        // moment, back or front.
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
        // Output eligibility follows the active template edit and is true when there is none.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        // Handlers are attached after the choices are filled.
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
        // A saved instance is treated as already built: a ticket is begun for its fingerprint,
        // then the instance is accepted and confirmed as committed, so opening runs no rebuild.
        if (existing is not null)
        {
            (TemplateBuildTicket ticket, _) = _deskEdit.BeginBuild(existing.InputFingerprint);
            // Prop results declare their capabilities from the saved instance, while desk plates
            // always claim both.
            _deskEdit.TryAccept(ticket, existing, true, TemplateResultCapabilities.RequiredForOpen(existing));
            _deskEdit.ConfirmCommitted(existing);
            string template = s.Get<TemplateEnumValue>("templateId").Value;
            // A missing main face takes priority in the status; otherwise a bracket or general
            // restored message shows the suite name and result version.
            if (_deskMainFace is null)
                s.SetStatusResource("Template.Host.FontMissingRestored");
            else s.SetStatusResource(template == "wall-bracket" ? "Template.Host.BracketRestored" : "Template.Host.PropRestored", existing.SuiteName, existing.ResultVersion);
            RefreshDeskPlatePanel(); UpdateDeskPlateEligibility();
        }
        else await RebuildPropPartAsync();
    }
}
