/*
 * Holds the input, progress and result types for mesh optimization. The options bound the allowed
 * geometric error. A candidate pairs a source mesh with its optimized version and derives triangle
 * counts and a reduction percentage from them.
 */
using Brinelor.Desktop.Resources;using TorviNia.Core.Models;using System.Runtime.InteropServices;using System.Security.Cryptography;
namespace Brinelor.Desktop.Workspace;
public sealed record WorkspaceMeshOptimizationOptions(double MaximumErrorMillimeters)
{public void Validate(){if(!double.IsFinite(MaximumErrorMillimeters)||MaximumErrorMillimeters is < .001 or > 5)throw new ArgumentOutOfRangeException(nameof(MaximumErrorMillimeters),"最大几何误差必须位于 0.001 mm 到 5 mm 之间。");}}
public sealed record WorkspaceMeshOptimizationProgress(int Percent,WorkspaceMeshOptimizationStage Stage);
/// <summary>
/// The constructor and the mesh and revision properties are internal, so outside code sees only
/// ids, counts and error figures.
/// </summary>
public sealed class WorkspaceMeshOptimizationCandidate
{internal WorkspaceMeshOptimizationCandidate(Guid sourceObjectId,string sourceObjectName,CadMeshData sourceMesh,CadMeshData optimizedMesh,long sourceRevision,double requestedMaximumErrorMillimeters,double measuredMaximumErrorMillimeters)
{SourceObjectId=sourceObjectId;SourceObjectName=sourceObjectName;SourceMesh=sourceMesh;OptimizedMesh=optimizedMesh;SourceRevision=sourceRevision;RequestedMaximumErrorMillimeters=requestedMaximumErrorMillimeters;MeasuredMaximumErrorMillimeters=measuredMaximumErrorMillimeters;}
internal CadMeshData SourceMesh{get;}internal CadMeshData OptimizedMesh{get;}internal long SourceRevision{get;}
public Guid SourceObjectId{get;}public string SourceObjectName{get;}
public int OriginalTriangleCount=>SourceMesh.TriangleIndices.Length/3;public int OptimizedTriangleCount=>OptimizedMesh.TriangleIndices.Length/3;
public double RequestedMaximumErrorMillimeters{get;}public double MeasuredMaximumErrorMillimeters{get;}
/// <summary>
/// For example, 1000 triangles reduced to 250 gives 75. An empty source yields 0 instead of
/// dividing by zero, and the result is negative if the optimized mesh has more triangles.
/// </summary>
public double ReductionPercent=>OriginalTriangleCount==0?0:(OriginalTriangleCount-OptimizedTriangleCount)*100.0/OriginalTriangleCount;}
