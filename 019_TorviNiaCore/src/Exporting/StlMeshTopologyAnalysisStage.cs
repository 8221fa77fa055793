/*
 * Names the steps of an STL topology analysis, declared from vertex indexing through edges,
 * summary and volume to Completed.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Exporting;

public enum StlMeshTopologyAnalysisStage
{
    PreparingVertexIndex,
    AnalyzingTriangleEdges,
    SummarizingTopology,
    CalculatingVolume,
    Completed
}
