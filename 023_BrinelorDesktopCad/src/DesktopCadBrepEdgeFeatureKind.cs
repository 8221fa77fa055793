namespace Brinelor.Desktop.Cad;

/// <summary>The edge features the B-rep edge tools make.</summary>
public enum DesktopCadBrepEdgeFeatureKind
{
    Fillet,
    EqualChamfer,
    TwoDistanceChamfer,
    DistanceAngleChamfer,
}
