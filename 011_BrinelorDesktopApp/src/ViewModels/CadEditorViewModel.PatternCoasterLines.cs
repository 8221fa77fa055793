namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // One line of a pattern coaster switch/preset plan as a dialog row (the HolidayPendant/Bookmark
    // plan-line form: numbered, the phrase resolved, one automation id per index).
    private DeskPlateLine PatternCoasterSwitchDeskLine(string line, int index) =>
        new($"{index + 1}", PatternCoasterArgumentText(line), "Design.PatternCoaster.DimensionChange.Line." + index);

    // The index-th use-switch line of 019's UseSwitchLines, resolved; empty when there are fewer
    // lines (a refresh has none, a switch one or two).
    private string PatternCoasterCupNumber(IReadOnlyList<string> lines, int index) =>
        index < lines.Count ? PatternCoasterArgumentText(lines[index]) : "";
}
