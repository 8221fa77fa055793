namespace Brinelor.Desktop.Cad;

/// <summary>The jobs the geometry worker runs. Advanced is the default: an advanced-geometry request
/// (DesktopCadGeometryWorker.Execute) sets no Kind.</summary>
public enum DesktopCadWorkerKind
{
    Advanced,
    Materialize,
    Boolean,
    ExtrudeProfile,
}
