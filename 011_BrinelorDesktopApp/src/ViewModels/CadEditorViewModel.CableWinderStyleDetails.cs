using System.Globalization;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The style-change dialog's detail lines (CableWinderTypeDetails form): bare size, capacity
    /// and turns before and after, the two clip sites (CadEditorViewModel.BrepNodeSupersedeGates.cs StyleChange* texts), then at most two
    /// result issues.
    /// </summary>
    private IEnumerable<DeskPlateLine> CableWinderStyleDetails(CableWinderStyleSwitch change)
    {
        var unit = CableWinderParameterResolver.E(CableWinderValues(), "unit");
        yield return new DeskPlateLine(CadTexts["CableWinder.StyleChange.Bare"],
            CadTexts.Format("CableWinder.StyleChange.BareValue", CableWinderSize(change.BareFrom), CableWinderSize(change.BareTo)),
            "Design.CableWinder.StyleChange.Bare");
        yield return new DeskPlateLine(CadTexts["CableWinder.StyleChange.Capacity"],
            CadTexts.Format("CableWinder.StyleChange.CapacityValue", StyleChangeLengthText(change.CapacityFrom, unit), StyleChangeLengthText(change.CapacityTo, unit)),
            "Design.CableWinder.StyleChange.Capacity");
        yield return new DeskPlateLine(CadTexts["CableWinder.StyleChange.Turns"],
            CadTexts.Format("CableWinder.StyleChange.TurnsValue", CountText(change.TurnsFrom), CountText(change.TurnsTo)),
            "Design.CableWinder.StyleChange.Turns");
        yield return new DeskPlateLine(CadTexts["CableWinder.StyleChange.Sites"],
            StyleChangeSiteText("A", (change.SiteA.From ?? "", change.SiteA.To)) + CadTexts["Template.Host.ListSeparator"]
            + StyleChangeSiteText("B", (change.SiteB.From ?? "", change.SiteB.To)),
            "Design.CableWinder.StyleChange.Sites");
        foreach (var (issue, index) in change.Errors.Take(2).Select((issue, index) => (issue, index)))
            yield return new DeskPlateLine(CadTexts["CableWinder.StyleChange.Result"], TemplateSharedText.Resolve(issue.Code, issue.Message, CableWinderArgumentText),
                "Design.CableWinder.StyleChange.Result." + index.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The length line a length switch rewrote (019 LengthSwitch: wind writes Lw, total writes Lt),
    /// as "label = value" in the design's length unit.
    /// </summary>
    private string CableWinderLengthLineChanges(CableWinderLengthSwitch change) =>
        CadTexts.Format("PenHolder.Panel.FixSet", CableWinderFieldLabel(change.To == "wind" ? "Lw" : "Lt"),
            CableWinderLength(change.Value, CableWinderParameterResolver.E(CableWinderValues(), "unit")));
}
