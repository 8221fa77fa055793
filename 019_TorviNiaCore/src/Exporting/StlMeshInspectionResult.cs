using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

/// <summary>
/// Contains measurable properties of an in-memory printable mesh.
/// </summary>
/// <param name="Minimum">The minimum axis-aligned bounding box coordinate.</param>
/// <param name="Maximum">The maximum axis-aligned bounding box coordinate.</param>
/// <param name="ConnectedShellCount">The number of disconnected face shells after quantized vertex-position matching.</param>
/// <param name="VolumeCubicMillimeters">The absolute divergence-theorem volume of all shells combined.</param>
public sealed record StlMeshInspectionResult(CadVector3 Minimum, CadVector3 Maximum, int ConnectedShellCount, double VolumeCubicMillimeters)
{
    /// <summary>
    /// Gets the axis-aligned bounding box dimensions.
    /// </summary>
    public CadVector3 Size => new(Maximum.X - Minimum.X, Maximum.Y - Minimum.Y, Maximum.Z - Minimum.Z);
}
