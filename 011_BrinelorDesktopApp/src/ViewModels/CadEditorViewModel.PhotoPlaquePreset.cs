using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The preset switch on 019's PhotoPlaqueParameterResolver.PresetPlan, in the sibling form of
    /// ChangePatternCoasterPresetAsync (CadEditorViewModel.PatternCoasterFieldSteps.cs): pending input is located instead, the plan's lines
    /// are confirmed, then the planned values are set as one step.
    /// </summary>
    private async Task HandlePhotoPlaquePresetCoreAsync(string presetId)
    {
        if (_plqEdit is not { } edit || _plqPanel is not { } vm || !PhotoPlaqueTemplateDefinition.PresetIds.Contains(presetId))
            return;
        if (PhotoPlaquePendingInput(edit) is { } pendingField)
        {
            PhotoPlaqueLocate(pendingField);
            return;
        }
        var prior = PhotoPlaqueValues();
        var plan = PhotoPlaqueParameterResolver.PresetPlan(prior, presetId, PhotoPlaqueImportPending);
        if (await AskPhotoPlaqueAsync(PhotoPlaqueArgumentText(plan.Action), CadTexts.Format("PhotoPlaque.DimensionChange.Body", _plqName),
                "confirm", PhotoPlaqueArgumentText(plan.Accept), [],
                plan.Lines.Select((line, index) => new DeskPlateLine(index == 0 ? CadTexts["PhotoPlaque.DimensionChange.Line"] : "",
                    PhotoPlaqueArgumentText(line), "Design.PhotoPlaque.DimensionChange.Line" + (index == 0 ? ".First" : ""))).ToArray()) != "confirm"
            || edit != _plqEdit || !ReferenceEquals(vm, _plqPanel))
            return;
        InvalidatePhotoPlaqueImport();
        SetPhotoPlaqueValues(plan.Values);
        vm.RefreshResolution();
        _plqNote = () => PhotoPlaqueArgumentText(plan.Action);
        PhotoPlaqueStepChanged("preset", prior);
    }
}
