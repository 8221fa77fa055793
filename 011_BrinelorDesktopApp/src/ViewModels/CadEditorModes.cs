namespace Brinelor.Desktop.App.ViewModels;

/// <summary>What a click in the CAD viewport does.</summary>
public enum CadViewportInteractionMode
{
    Default,
    Align,
    Mirror,
    Array,
    Scribble,
    ScribbleSelect
}

/// <summary>What the CAD selection holds; the inspector remembers a tab per category.</summary>
public enum CadSelectionCategory
{
    None,
    Single,
    Multiple,
    Group
}
