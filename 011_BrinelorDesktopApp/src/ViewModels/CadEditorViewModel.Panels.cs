/*
 * Opens the nameplate template editor, either for a new nameplate built from a preset or for an
 * existing instance. It first normalizes the parameters, then creates a new edit tracker with a
 * higher generation number and resets the per-edit state. Next it builds the settings panel, wires
 * its commands and subscribes to its events. Finally it loads the font catalog and the font face
 * asynchronously, and after each await it checks that the panel is still the active one. An
 * existing instance is restored from its stored outline without a rebuild, while a new one is
 * rebuilt at once.
 */
using System.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Core.Models;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Geometry;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// A locked existing instance is refused with a status message before any state changes. A null
    /// existing means a new nameplate made from preset, which defaults to "F01-A".
    /// </summary>
    public async Task StartNameplateAsync(CadTemplateInstance? existing, CancellationToken token = default, string? preset = null)
    {
        if (existing is not null && !_session.CanEditTemplateInstance(existing.InstanceId))
        { SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectUnlocked"), false); return; }
        // The open template must be left first; if that step returns false, nothing here changes.
        if (!await LeaveActiveTemplateAsync(CadTexts["Template.Host.Target.OpenNameplate"])) return;
        var parameters = existing is null
            ? TemplateExampleText.Localize(NameplateTemplateDefinition.CreatePreset(preset ?? "F01-A"), TemplateExampleText.NameplateTextIds)
            : NameplateTemplateDefinition.WithLaterDefaults(existing.Parameters);
        // When raise is false and the border is not "none", the border is forced to "none" through
        // the resolver, and its result is copied back into a plain dictionary.
        if (parameters.TryGetValue("raise", out var raise) && raise is TemplateBooleanValue ra && !ra.Value
            && parameters.TryGetValue("border", out var borderValue)
            && borderValue is TemplateEnumValue be && be.Value != "none")
        {
            parameters = NameplateParameterResolver.SelectBorder(parameters, "none").Values
                .ToDictionary(p => p.Key, p => p.Value);
        }
        ResetNameplateShapeSizes(parameters);
        // Only new nameplates drop a pattern that the library reports as unavailable; existing
        // instances keep theirs.
        if (existing is null && parameters.TryGetValue("pattern", out var patternValue)
            && patternValue is TemplateEnumValue pe && pe.Value != "none"
            && !NameplatePatternLibrary.IsAvailable(pe.Value))
            parameters["pattern"] = new TemplateEnumValue("none");
        // The pre-increment gives each edit session a new generation number. An existing instance
        // keeps its id, and a new one gets a fresh Guid.
        _nameplateEdit = new(
            _session.Document.ProjectId,
            ++_nameplateGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
            _session.RegisterAutomaticTemplateName(
                _nameplateEdit.InstanceId,
                CadTexts["Design.Item.NameplateName"],
                CadTexts["Template.Project.Nameplate"]);
        _nameplatePlacement = null;
        _nameplateObservedDocument = _session.Document;
        _nameplateOutline = existing?.TextOutline;
        _nameplatePattern = existing?.Pattern;
        // Pattern sources are copied into a new ordinal-keyed dictionary, so later edits do not
        // change the instance's own map; an instance without sources starts with an empty one.
        _nameplatePatternSources = existing?.PatternSources?.ToDictionary(
            pair => pair.Key,
            pair => pair.Value,
            StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
        ResetPatternEditorState(_doorImportEditor);
        var panel = new TemplateSettingsViewModel(
            NameplateTemplateDefinition.Definition,
            NameplateSettingsPresentation.Definition,
            parameters,
            ResolveNameplatePanel)
        {
            Title = ControlLanguageSubscription.ResolveTexts()["Nameplate.Ui.Title"],
            IsApplied = existing is not null,
            RebuildCommand = new AsyncRelayCommand(() => RebuildNameplateAsync()),
            ApplyCommand = new RelayCommand(ApplyNameplate),
            CloseCommand = new RelayCommand(RequestCloseNameplate),
            DiscardDraftCommand = DiscardNameplateDraftCommand,
            CancelCommand = new RelayCommand(CloseNameplate),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishNameplateAsync),
            ContinueEditingCommand = new RelayCommand(() => { _nameplateFinishRequest++; if (TemplateSettings is { } current) current.ShowDiscardDraft = false; }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateNameplateAsync),
            CorrectCommand = new RelayCommand<string>(CorrectNameplate)
        };
        TemplateSettings = panel; _nameplatePanel = panel;
        // Eligibility is read from the edit tracker each time it is asked for; with no edit
        // present it reports true.
        _session.TemplateOutputEligibility = () => _nameplateEdit?.CanOutput ?? true;
        FillNameplateChoices(panel);
        panel.SetBlock("reset-position", new DeskPlateBlockViewModel("nameplate.reset-position") { Actions = [new(CadTexts["Nameplate.Action.ResetPosition"], new RelayCommand(ResetNameplatePosition), "Design.Nameplate.ResetPosition", "ghost")] });
        RefreshNameplatePatternBlocks();
        panel.FieldChanged += NameplateFieldChanged;
        panel.DraftChanged += NameplateDraftChanged;
        panel.EditEnded += NameplateEditEnded;
        panel.GraphicSelected += NameplateGraphicSelected;
        var font = panel.Fields["fontIdentity"];
        font.FontSelected += NameplateFontSelected;
        font.FontCatalog = await _nameplateFonts.GetCatalogAsync(token);
        // Another panel may have replaced this one while the catalog loaded; returning here keeps
        // stale results away from the newer panel.
        if (!ReferenceEquals(TemplateSettings, panel)) return;
        _nameplateFace = existing is null ? await ChooseTemplateFontAsync(((TemplateTextValue)parameters["text"]).Value, token)
            : await _nameplateFonts.FindAsync(existing.TextOutline!.Font, token);
        if (!ReferenceEquals(TemplateSettings, panel)) return;
        _nameplateUpdating = true; font.SelectedFont = _nameplateFace; _nameplateUpdating = false;
        _nameplateResolvedFace = existing is null ? null : _nameplateFace;
        font.SetFontSummary(_nameplateFace is null
            ? DesktopDisplayMessage.Resource("Nameplate.Ui.FontMissingSummary", existing!.TextOutline!.Font.Family)
            : DesktopDisplayMessage.Raw(_nameplateFace.DisplayName));
        font.RefreshResources();
        if (existing is not null)
        {
            font.FontPreviewGeometry = NameplatePatternLibrary.Thumbnail(new(
                "font-preview", 1,
                existing.TextOutline!.Clusters.SelectMany(c => c.Contours).ToArray(), ""));
            // The stored instance is accepted under its own input fingerprint and confirmed as
            // committed, so the editor starts from the saved result instead of rebuilding; the
            // status then reports either a restored state or a missing font.
            var (ticket, _) = _nameplateEdit!.BeginBuild(existing.InputFingerprint);
            _nameplateEdit.TryAccept(ticket, existing, true,
                new(_nameplateFace is not null, true));
            _nameplateEdit.ConfirmCommitted(existing);
            panel.SetStatusResource(_nameplateFace is null ? "Nameplate.Ui.MissingFontStatus" : "Nameplate.Ui.Restored");
            UpdateNameplateEligibility();
        }
        else await RebuildNameplateAsync();
    }
}
