using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>Status of a refused basis switch: the target basis, the first conflict and the result version that stays.</summary>
    private string StorageBoxBasisRefusal(string to, TemplateValidationIssue conflict, int? keptVersion) =>
        CadTexts.Format("StorageBox.Host.BasisRefused", StorageBoxBasisName(to), conflict.Message,
            keptVersion is { } version ? "v" + version : CadTexts["StorageBox.Host.None"]);

    /// <summary>Note after a basis switch: old and new basis and the outer size the switched values solve to.</summary>
    private string StorageBoxBasisNote(string to, IReadOnlyDictionary<string, TemplateParameterValue> prior,
        StorageBoxBodySolution switched) =>
        CadTexts.Format("StorageBox.Host.BasisSwitched",
            StorageBoxBasisName(StorageBoxParameterResolver.E(prior, "basis")), StorageBoxBasisName(to),
            StorageBoxParameterResolver.F(switched.W), StorageBoxParameterResolver.F(switched.D),
            StorageBoxParameterResolver.F(switched.Hb));

    /// <summary>Note listing the region ids a count/axis change removed and added.</summary>
    private string StorageBoxRegionNote(IReadOnlyList<string> removed, IReadOnlyList<string> added)
    {
        var separator = CadTexts["StorageLabel.Rules.NameSeparator"];
        var none = CadTexts["StorageBox.Host.None"];
        return CadTexts.Format("StorageBox.Host.RegionsChanged",
            removed.Count != 0 ? string.Join(separator, removed) : none,
            added.Count != 0 ? string.Join(separator, added) : none);
    }

    /// <summary>An L04 strip carries its own settings: its lock is on or its weight is not the definition's default.</summary>
    private static bool StorageBoxCellInUse(IReadOnlyDictionary<string, TemplateParameterValue> values, int cell)
    {
        var weight = StorageBoxTemplateDefinition.WeightParameter(cell);
        return StorageBoxParameterResolver.B(values, StorageBoxTemplateDefinition.LockParameter(cell))
            || values.TryGetValue(weight, out var value) && !Equals(value,
                StorageBoxTemplateDefinition.Definition.Parameters.First(p => p.Id == weight).DefaultValue);
    }

    /// <summary>The region id of L04 strip <paramref name="cell"/> (1-based): A1..An along x, A1, B1, .. along y (019 DeclaredRegionIds).</summary>
    private static string StorageBoxCellName(string axis, int cell) =>
        axis == "x" ? "A" + cell : (char)('A' + cell - 1) + "1";

    /// <summary>Asks before an L04 strip count drops strips that carry settings; "reduce" goes ahead.</summary>
    private Task<string?> AskStorageBoxReduceAsync(int count, int was, string axis, string names) =>
        DeskPlateDialog.AskAsync(
            CadTexts["StorageBox.ReduceChange.Title"],
            CadTexts.Format("StorageBox.ReduceChange.Body", _boxName, was, count, names),
            "reduce",
            CadTexts["StorageBox.ReduceChange.Confirm"],
            Array.Empty<(string, string, string)>(),
            [new DeskPlateLine(CadTexts["StorageBox.Host.Change.Removed"], names, "Design.StorageBox.ReduceChange.Removed")],
            null,
            true,
            null);
}
