using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Outcome of the strict stencil solid build.
/// </summary>
public sealed record StencilSolidResult(
    CadMeshData Mesh,
    bool Valid,
    int Components,
    double Volume,
    string Signature,
    StencilBox3 Box,
    IReadOnlyList<string> Problems)
{
    /// <summary>
    /// Bounds dimensions x, y, z.
    /// </summary>
    public IReadOnlyList<double> Size => Box.Size;

    /// <summary>
    /// Out-of-band mesh-integrity codes that diagnostics promote to
    /// errors like geometry findings.
    /// </summary>
    public IReadOnlyList<string> Faults { get; init; } = Array.Empty<string>();
}
