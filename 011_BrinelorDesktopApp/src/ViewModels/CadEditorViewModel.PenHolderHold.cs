namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The refusal text key of a cell lock that 019 PenHolderParameterResolver.SwitchLock refuses:
    /// a single-cell structure (S01) and the top tray cell T1 cannot be locked; any other refusal
    /// means the cell is not in the evaluated layout ("invalid", as SwitchDepthMode names it).
    /// Same "PenHolder.Element.Hold." family as the depth-mode refusals (CadEditorViewModel.PenHolderSwitchConfirm.cs).
    /// </summary>
    private static string PenHolderHoldKey(string cell, string structure)
        => "PenHolder.Element.Hold." + (structure == "S01" ? "single" : cell == "T1" ? "top" : "invalid");
}
