using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Commits a parsed SVG as the pendant's pattern (the PatternCoaster import form of CadEditorViewModel.BushingMigrationCoasterSvg.cs):
    // pattern source "svg" with the resource reference, "file" sizing only when the file's units
    // are known, then the usual "import" step.
    private Task CommitHolidayPendantImportAsync(TemplateEditSession<CadPartSetTemplateInstance> edit,
        TemplateSettingsViewModel vm, string name, string source, HolidayPendantSvgResult parsed,
        Func<bool> owned, Action drop)
    {
        if (!owned())
        {
            drop();
            return Task.CompletedTask;
        }
        string id = HolidayPendantParameterResolver.SvgContentId(source);
        Dictionary<string, TemplateParameterValue> before = HolidayPendantValues();
        Dictionary<string, TemplateParameterValue> updates = new(StringComparer.Ordinal)
        {
            ["pt.src"] = new TemplateEnumValue("svg"),
            ["pt.res"] = new TemplateTextValue(HolidayPendantParameterResolver.FormatSvgResource(
                new HolidayPendantSvgResource(id, name, HolidayPendantParameterResolver.SvgParserVersion))),
        };
        if (!parsed.Units.UnitKnown && HolidayPendantParameterResolver.E(before, "pt.unit") == "file")
            updates["pt.unit"] = new TemplateEnumValue("fit");
        Dictionary<string, TemplateParameterValue> applied = HolidayPendantParameterResolver.Apply(before, updates);
        _hpdSvgSources[id] = source;
        _hpdImport = null;
        // An import that changes nothing in canonical form only needs the build with the source now known.
        if (HolidayPendantParameterResolver.Canonical(applied) == HolidayPendantParameterResolver.Canonical(before))
        {
            ScheduleHolidayPendantBuild();
            RefreshHolidayPendantPanel();
            return Task.CompletedTask;
        }
        SetHolidayPendantValues(updates);
        vm.RefreshResolution();
        HolidayPendantStepChanged("import", before);
        return Task.CompletedTask;
    }
}
