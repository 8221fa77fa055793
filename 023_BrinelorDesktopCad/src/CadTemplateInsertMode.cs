namespace Brinelor.Desktop.Cad;

/// <summary>How a template's output enters the design.</summary>
public enum CadTemplateInsertMode
{
    NewItem,
    NewPart,
    AddToCurrent,
    ReplaceCurrent,
    ReplaceItem,
    SelectedParts,
}
