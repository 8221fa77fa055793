/*
 * Stores one mesh edge as a start and end position index, plus fields that link it to polygons,
 * partial edges and a parent edge, with -1 in the link indices when none is set.
 */
using System;
using System.Collections.Generic;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// MeshEdge struct defines an edge between two positions in a mesh.
/// </summary>
public struct MeshEdge
{
    public int StartPositionIndex;
    public int EndPositionIndex;
    public int OriginalPolygonIndex;
    public int NeighboringPolygonIndex;
    public bool IsNeighboringPolygonEdgeFlipped;
    public List<Tuple<int, int>>? PartialEdgePolygonIndexes;
    public float CoveredByPartialEdgesPercent;
    public int ParentEdgeIndex;

    /// <summary>
    /// Chaining to this() first zeroes every field, so CoveredByPartialEdgesPercent starts at 0 and
    /// IsNeighboringPolygonEdgeFlipped at false.
    /// </summary>
    public MeshEdge(int startPositionIndex, int endPositionIndex) : this()
    {
        StartPositionIndex = startPositionIndex;
        EndPositionIndex = endPositionIndex;
        OriginalPolygonIndex = -1;
        NeighboringPolygonIndex = -1;
        PartialEdgePolygonIndexes = null;
        ParentEdgeIndex = -1;
    }

    public override string ToString()
    {
        // Only the start and end indices go into the text.
        return string.Format(ResourceStringDecryptor.Decrypt("", 58456), StartPositionIndex, EndPositionIndex);
    }
}
