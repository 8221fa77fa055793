namespace Brinelor.Desktop.Cad;

/// <summary>The jobs the geometry worker runs.</summary>
public enum DesktopCadWorkerKind
{
    Materialize,
    Boolean,
    ExtrudeProfile,
    Advanced,
}
