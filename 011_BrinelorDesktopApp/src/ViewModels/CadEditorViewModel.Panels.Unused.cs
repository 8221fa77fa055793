/*
 * Opens the desk part stacking editor for an existing instance or for a new one. It first checks
 * that the instance may be edited and that the active template can be left. It then builds a
 * TemplateSettingsViewModel wired to the stacking commands and events, and starts a new
 * _stackingEdit with the next generation. Finally it records the startup state as accepted and
 * runs a first rebuild.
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

    private async Task OpenStackingAsync(CadPartSetTemplateInstance? existing, CancellationToken token, Dictionary<string, TemplateParameterValue>? initial)
    {
        // A locked existing instance is refused with a status, and nothing is opened.
        if (existing is not null && !_session.CanEditTemplateInstance(existing.InstanceId))
        { SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectUnlocked"), false); return; }
        // A false result stops the open before any panel is built.
        if (!await LeaveActiveTemplateAsync(CadTexts["Template.Host.Target.OpenStacking"])) return;
        // Starting values come from initial first, then the existing instance's parameters, then
        // the definition's defaults.
        var panel = new TemplateSettingsViewModel(
            DeskPartStackingTemplateDefinition.Definition,
            DeskPartStackingSettingsPresentation.Definition,
            initial ?? existing?.Parameters ?? DeskPartStackingTemplateDefinition.CreateDefault(),
            DeskPartStackingTemplateDefinition.Resolve);
        panel.Title = CadTexts["DeskPartStacking.Ui.Title"];
        panel.IsApplied = existing is not null;
        panel.RebuildCommand = new AsyncRelayCommand(() => RebuildStackingAsync());
        panel.ApplyCommand = new RelayCommand(ApplyStacking);
        panel.CloseCommand = new RelayCommand(RequestCloseStacking);
        panel.DiscardDraftCommand = DiscardStackingDraftCommand;
        panel.CancelCommand = new RelayCommand(CloseStacking);
        panel.ApplyAndCloseCommand = new AsyncRelayCommand(FinishStackingAsync);
        // Continue editing increments _stackingFinishRequest and hides the discard prompt on
        // whichever panel is current at that moment.
        panel.ContinueEditingCommand = new RelayCommand(() => { _stackingFinishRequest++; if (TemplateSettings is { } current) current.ShowDiscardDraft = false; });
        panel.DuplicateCommand = new AsyncRelayCommand(DuplicateStackingAsync);
        panel.CorrectCommand = new RelayCommand<string>(CorrectStacking);
        TemplateSettings = panel;
        _stackingPanel = panel;
        // The generation increments on every open. An existing instance keeps its id, while a new
        // one gets a fresh Guid, which the automatic name is then registered under.
        _stackingEdit = new(
            _session.Document.ProjectId,
            ++_stackingGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
            _session.RegisterAutomaticTemplateName(
                _stackingEdit.InstanceId,
                CadTexts["Design.Item.PartStackingName"],
                CadTexts["Template.Project.PartStacking"]);
        // Output is allowed while no stacking edit exists.
        _session.TemplateOutputEligibility = () => _stackingEdit?.CanOutput ?? true;
        // The area block lists boards built from the canvas's projected placing zones, starts at
        // index 0 and shows no actions.
        panel.SetBlock("area", new("part-stacking.area", true) {
            Collection = DeskPartStackingDefinition.EditableBoardSet(_canvas.ProjectedZNegativePlacingZones()),
            ResultPropertyName = DeskPartStackingDefinition.BoardsParameter,
            SelectedIndex = 0,
            ActionsVisible = false,
            EmptyMessage = DesktopDisplayMessage.Resource("DeskPartStacking.Boards.None")
        });
        RefreshStackingBlocks();
        panel.SetSectionResource("partSet", "PartStacking.Parts", preserveResult: true);
        // Handlers are attached only after the blocks and the section are set up, so that setup
        // does not raise them. The later rebuild does reach them.
        panel.PropertyChanged += StackingPropertyChanged;
        panel.FieldChanged += StackingFieldChanged;
        panel.DraftChanged += StackingDraftChanged;
        panel.EditEnded += StackingEditEnded;
        panel.GraphicSelected += StackingGraphicSelected;
        _stackingComputation = null;
        // The saved board is selected by its index in the instance's own area list.
        if (existing is not null) panel.SelectBlockItem("area", existing.Areas.IndexOf(existing.Area));
        // An overlap of boards found in the document or in the added parts is shown as a status
        // before the first rebuild.
        if (BoardStackIntegrityDiagnostics.Any(_session.Document, _session.AddedProjectParts)) panel.SetStatusResource("Stacking.Board.Overlap");
        // The panel is marked current before the eligibility update and the startup snapshot, and
        // once more after them, so that state set while opening does not count as an unsaved
        // change.
        panel.MarkCurrent();
        UpdateStackingEligibility();
        // The opening state is recorded as already accepted, so a rebuild that changes nothing
        // leaves no draft.
        _stackingEdit.RecordStartupAccepted(panel.CreateSnapshot(), existing);
        panel.MarkCurrent();
        await RebuildStackingAsync();
    }
}
