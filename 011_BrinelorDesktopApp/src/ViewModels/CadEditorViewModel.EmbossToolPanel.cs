/*
 * Rebuilds the emboss-tool settings panel from the current edit session. It reads the draft values
 * once, asks which evaluation is the last valid one and whether a run is pending, and picks the
 * result to show: the newer `_emtResult` if present, otherwise the committed instance. It then
 * fills the header (phase, suite line, summary, member chips) and hands the same values and models
 * to every block refresher, so all blocks describe one snapshot.
 */
using System.Globalization;
using Brinelor.Desktop.App.Services;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

// The emboss-tool settings panel refresh, in the form of RefreshNapkinRingPanel (CadEditorViewModel.NapkinRingPresetRegions.cs): header
// (phase, suite line, summary, member chips) and then every block of the panel.
public sealed partial class CadEditorViewModel
{
    private void RefreshEmbossToolPanel()
    {
        var vm = _emtPanel;
        // The refresh stops unless this panel is the one `TemplateSettings` currently holds and an
        // edit session exists, so a replaced panel is never written to.
        if (vm == null || vm != TemplateSettings || _emtEdit == null)
            return;
        var values = EmbossToolValues();
        var (lastValid, pending) = EmbossToolResultFor(values);
        var edit = _emtEdit;
        var shown = _emtResult ?? edit.Committed;
        var source = shown == null ? null : EmbossToolSavedModel(shown);
        // The live evaluation is shown only when the draft has no errors, is drawable and no run
        // is pending; otherwise blocks fall back to the committed model.
        var current = edit.DraftErrors.Count == 0 && lastValid is { Drawable: true } && !pending
            ? lastValid : source;
        // A shown result with no saved model yet gets `WarmEmbossTool`; this pass still continues
        // with a null source.
        if (shown != null && source == null) WarmEmbossTool(shown);
        // The first matching condition sets the state text: blocked, importing, 2D content,
        // evaluating, awaiting migration, and only then the edit state. For example, a Draft with
        // errors reads Uncommitted, while a Draft without errors reads Pending, as Stale does.
        var state = _emtBlocked != null ? CadTexts["DeskPlate.State.Blocked"]
            : IsEmbossToolImportPending ? EmtT("Design.EmbossTool.State.Importing")
            : EmbossTool2DHasContent ? EmtT("Design.EmbossTool.State.Edit2D")
            : pending ? EmtT("Design.EmbossTool.State.Evaluating")
            : _emtAwait != null ? EmtT("Design.EmbossTool.State.AwaitMigration")
            : CadTexts[edit.State == TemplateEditState.Building ? "DeskPlate.State.Building"
                : edit.State == TemplateEditState.Invalid ? "Template.Host.State.Invalid"
                : edit.State == TemplateEditState.Draft
                    ? (edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending")
                : edit.State == TemplateEditState.Stale ? "DeskPlate.State.Pending"
                : edit.CanUseCurrentResult ? "DeskPlate.State.Valid"
                : "DeskPlate.State.Failed"];
        _emtHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _emtHeader.SuiteLine = EmtF("Design.EmbossTool.Panel.SuiteLine", _emtName, EmbossToolPresetOf(values),
            EmbossToolStyleName(EmbossToolParameterResolver.Style(values)));
        // With no shown result the summary gives only the state; otherwise it gives the x, y and z
        // envelope measurements, the result version and the state.
        _emtHeader.SummaryLine = shown == null
            ? CadTexts.Format("DeskPlate.Header.NoResult", state)
            : EmtF("Design.EmbossTool.Panel.Header", EmtT3([shown.Measurements.GetValueOrDefault("env.x"),
                shown.Measurements.GetValueOrDefault("env.y"), shown.Measurements.GetValueOrDefault("env.z")]), shown.ResultVersion, state);
        // One chip per output member of the shown result.
        _emtHeader.Members.Clear();
        // A member with no revision is labelled v1, matching the saved-revision default.
        foreach (var output in shown?.Outputs ?? [])
            _emtHeader.Members.Add(new DeskPlateChip(EmbossToolRoleName(output.Role),
                "v" + (output.Revision ?? 1).ToString(CultureInfo.InvariantCulture), "Design.EmbossTool.Member." + output.Role, null, false));
        _emtHeader.NotifyMembers();
        vm.HeaderContent = _emtHeader;
        RefreshEmbossToolIdentityBlock(vm);
        RefreshEmbossToolIssues(vm, values, lastValid, pending, edit);
        RefreshEmbossToolShapeBlocks(vm, values, current, pending, source, shown);
        // Repeat blocks need a model, so they are skipped when `current` is null; group hints need
        // both a source and a shown result.
        if (current != null) RefreshEmbossToolRepeatBlocks(vm, values, current, pending, source, shown);
        RefreshEmbossToolMoldBlocks(vm, values, current, pending, source, shown);
        RefreshEmbossToolViewBlocks(vm, values, current, pending, source, shown);
        RefreshEmbossToolSummary(vm, values, lastValid, pending, shown);
        RefreshEmbossToolGroupSummaries(vm, values);
        if (source != null && shown != null) RefreshEmbossToolGroupHints(vm, values, source, shown);
        RefreshEmbossToolObservation();
    }
}
