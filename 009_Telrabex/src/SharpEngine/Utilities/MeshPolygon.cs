using System.Collections.Generic;
using System.Numerics;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// MeshPolygon
/// </summary>
public struct MeshPolygon
{
    /// <summary>
    /// EdgeIndexes
    /// </summary>
    public List<int> EdgeIndexes;
    /// <summary>
    /// IsEdgeFlipped
    /// </summary>
    public List<bool> IsEdgeFlipped;
    /// <summary>
    /// Normal
    /// </summary>
    public Vector3 Normal;

    /// <summary>
    /// Returns a string that represents this object.
    /// </summary>
    public override string ToString()
    {
        return string.Format("Normal={0}", Normal);
    }
}
