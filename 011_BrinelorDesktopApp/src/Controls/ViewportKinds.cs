namespace Brinelor.Desktop.App.Controls;

// Enums of the viewport code. The file is added: each lists exactly the values its callers use.

/// <summary>Rotation snapping chosen by OrcaViewportInteractionPolicy.ResolveRotationSnapMode from the pointer's ring band.</summary>
public enum OrcaRotationSnapMode
{
    Free,
    Fine5Degrees,
    Coarse45Degrees
}

/// <summary>What a build plate annotation labels (BuildPlateVisual colours the two axis labels).</summary>
internal enum BuildPlateAnnotationKind
{
    Coordinate,
    AxisX,
    AxisY,
    PrinterName
}
