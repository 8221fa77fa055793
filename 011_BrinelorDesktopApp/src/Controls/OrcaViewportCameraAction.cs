namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Camera gesture of a viewport drag: a left drag orbits (Rotate), a right or middle drag pans.
/// </summary>
internal enum OrcaViewportCameraAction
{
    None,
    Rotate,
    Pan
}
