namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// What a click on the model picks for the active B-rep tool (CadEditorViewModel.BrepPickMode):
/// nothing, an edge ("edges" picker) or a face ("shell"/"round" pickers). The file is added.
/// </summary>
public enum WorkspaceBrepPickMode
{
    None,
    Edge,
    Face
}
