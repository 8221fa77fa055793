using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Notes of a settled toothbrush-rack switch (ShimWedge StyleSwitched/StyleSwitchedDraft form); CadEditorViewModel.ToothbrushRackFieldQueue.cs shows them
    // through _tbrNote after the step's build.
    private string ToothbrushRackStyleNote(string to, IReadOnlyDictionary<string, TemplateParameterValue> prior,
        ToothbrushRackStyleChange change) => change.ResultValid
        ? CadTexts.Format("ToothbrushRack.Host.StyleSwitched", ToothbrushRackChoiceName("style", change.From), ToothbrushRackChoiceName("style", to))
        : CadTexts.Format("ToothbrushRack.Host.StyleSwitchedDraft", ToothbrushRackChoiceName("style", change.From), ToothbrushRackChoiceName("style", to),
            string.Join(CadTexts["Template.Host.ListSeparator"], change.FirstIssues.Select(issue => issue.Message)));

    private string ToothbrushRackFormNote(string to, IReadOnlyDictionary<string, TemplateParameterValue> prior) =>
        CadTexts.Format("ToothbrushRack.Host.FormSwitched",
            ToothbrushRackChoiceName("rk.form", ToothbrushRackParameterResolver.E(prior, "rk.form")), ToothbrushRackChoiceName("rk.form", to));

    /// <summary>"each": every listed position keeps its own values.</summary>
    private string ToothbrushRackEachNote(string listed) => CadTexts.Format("ToothbrushRack.Host.PerEach", listed);

    /// <summary>"same": every position now takes the values of the picked source position.</summary>
    private string ToothbrushRackSameNote(IReadOnlyDictionary<string, TemplateParameterValue> prior, string source) =>
        CadTexts.Format("ToothbrushRack.Host.PerSame", source, ToothbrushRackParameterResolver.ActiveIds(prior).Count());

    private string ToothbrushRackChoiceNote(string field, string choice) =>
        CadTexts.Format("ToothbrushRack.Host.ChoiceSwitched", ToothbrushRackFieldLabel(field),
            ToothbrushRackChoiceName(ToothbrushRackTemplateDefinition.BaseOf(field), choice));
}
