namespace Brinelor.Desktop.App.ViewModels;

/// <summary>The CAD editor's left panel tabs.</summary>
public enum CadEditorLeftTab
{
    Shapes,
    Quick,
    Scribble,
    Resources
}

/// <summary>The inspector's tabs; the inspector remembers one per selection category.</summary>
public enum CadInspectorTab
{
    Edit,
    Properties
}

/// <summary>How the array command lays out copies: along one axis, as a grid, or on a circle.</summary>
public enum CadArrayMode
{
    X,
    Y,
    Z,
    Grid,
    Circular
}
