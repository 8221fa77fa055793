using System.IO;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // One output item choice of UpdateCadOutputItemChoices (CadEditorViewModel.CadOutputItemChoices.cs): whether the item may be output
    // on its own and, if not, why; its label and detail line.

    /// <summary>
    /// The item alone through the output preflight (the per-item check PrepareCadOutput runs
    /// before output, CadEditorViewModel.MultiItemOutputPrepare.cs); a refusal gives the reason as the output error presents it.
    /// </summary>
    private (bool CanBeTemplateRoot, string? Reason) EvaluateCadOutputItem(CadDocument document, Guid itemId)
    {
        try
        {
            DesktopItemOutputEligibility.Preflight(document, [itemId],
                SelectedCadItemPoseSource?.Source ?? DesktopItemPoseSource.Edit, ItemOutputUse);
            return (true, null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            return (false, DesktopErrorPresentation.CreateMessage(ex).Format(CadTexts));
        }
    }

    /// <summary>The item name; a refused item names its reason (Cad.Output.Item.FailedName, as CadEditorViewModel.MultiItemOutputPrepare.cs reports it).</summary>
    private string FormatCadOutputItemChoiceLabel(CadDesignItem item, string? reason)
        => reason is null ? item.Name : CadTexts.Format("Cad.Output.Item.FailedName", item.Name, reason);

    /// <summary>The item's purpose, in DesignItemPurposeSummary's form (CadEditorViewModel.DesignItemSelection.cs).</summary>
    private string FormatCadOutputItemChoiceDetail(CadDesignItem item) => CadTexts[item.Purpose switch
    {
        CadPartPurpose.Reference => "Design.Item.Purpose.Reference",
        CadPartPurpose.Purchased => "Design.Item.Purpose.Purchased",
        _ => "Design.Item.Purpose.Printed"
    }];
}
