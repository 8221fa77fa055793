/*
 * Holds per-height slice rows, an aggregate result and named measured-versus-analytic items from
 * reading a bushing mesh back. The result passes its triangle count, component count, validity,
 * closure and Z extents straight through to Topology, so they always match it, while the measured
 * values are set once at initialisation.
 */
namespace TorviNia.Geometry.Templates.Bushing;
/// <summary>
/// A slice counts as a ring only with exactly two loops and no open ones.
/// </summary>
public sealed record BushingReadbackRow(double Z,int LoopCount,int Open,double Pass,double Wall,double OuterRadiusMax,double OuterArea,double Coax){public bool IsRing=>this.LoopCount==2&&this.Open==0;}
public sealed record BushingReadbackResult{public required BushingReadbackSource Source{get;init;}
public required BushingMeshTopology Topology{get;init;}
public int TriangleCount=>this.Topology.TriangleCount;
public int Components=>this.Topology.Components;
public bool Valid=>this.Topology.Valid;
public bool Closed=>this.Topology.Closed;
public double ZMin=>this.Topology.Box.Z0;
public double ZMax=>this.Topology.Box.Z1;
/// <summary>
/// Taken from the box Z extents, so Z0 = 2 and Z1 = 12 give 10.
/// </summary>
public double Length=>this.ZMax-this.ZMin;
public IReadOnlyList<double> Size=>this.Topology.Box.Size;
public double?FlangeThickness{get;init;}
public double?FlangeStepZ{get;init;}
public bool FlangeStepConfirmed{get;init;}
public required double Pass{get;init;}
public double?PassAt{get;init;}
public required double Wall{get;init;}
public double?WallAt{get;init;}
public required double Coax{get;init;}
public required double OuterRadiusMax{get;init;}
public required IReadOnlyList<BushingReadbackRow>Rows{get;init;}
public int SliceCount=>this.Rows.Count;
/// <summary>
/// Recomputed on each access, returning a new list of every row that is not a ring.
/// </summary>
public IReadOnlyList<BushingReadbackRow>BadSlices=>[..from row in this.Rows where!row.IsRing select row];
public int?Segments{get;init;}
public double?ChordBound{get;init;}
public required double MeasurementError{get;init;}}
public sealed record BushingReadbackItem(string Key,BushingReadbackState State,double Measured,double Analytic,double?Bound,string Name);
