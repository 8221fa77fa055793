/*
 * Compares two surface patches at one seam point and grades position, normal and curvature
 * agreement as Pass, Fail or Unknown. Compare measures the gap between the two jets. It then
 * builds a tangent frame on the first surface, rotates it onto the second, and compares the second
 * fundamental forms in those frames. Each level passes only if the level below passed, and
 * degenerate or non-finite input gives Unknown with a reason code. ClassifySampledEdge folds many
 * samples into one edge verdict.
 */
using System.Numerics;
using TorviNia.Core.Models;

namespace TorviNia.Geometry;

/// <summary>
/// Defaults are a gap of 0.05, a normal angle of 1 degree and a curvature difference of 0.002.
/// Compare rejects negative or non-finite values and angles of 90 or more.
/// </summary>
public sealed record CadSurfaceContinuityTolerance(double Gap=.05,double NormalDegrees=1,double Curvature=.002);
public sealed record CadSurfaceContinuitySample(CadSurfaceCheckState G0,CadSurfaceCheckState G1,CadSurfaceCheckState G2,double? Gap,double?NormalDegrees,double?CurvatureDifference,double[]FirstOperator,double[]SecondOperator,string Reason);

public static class CadSurfaceContinuity
{
 public static CadSurfaceContinuitySample Compare(CadSurfaceJet first,CadSurfaceJet second,CadVector3 seamTangent,CadSurfaceContinuityTolerance? tolerance=null)
 {
  ArgumentNullException.ThrowIfNull(first);ArgumentNullException.ThrowIfNull(second);tolerance??=new();
  if(!double.IsFinite(tolerance.Gap)||tolerance.Gap<0||!double.IsFinite(tolerance.NormalDegrees)||tolerance.NormalDegrees<0||tolerance.NormalDegrees>=90||!double.IsFinite(tolerance.Curvature)||tolerance.Curvature<0)throw new ArgumentOutOfRangeException(nameof(tolerance));
  if(!Finite(first)||!Finite(second)||!Finite(seamTangent))return Unknown("NONFINITE_DERIVATIVE");
  var distance=Length(first.Position-second.Position);if(!double.IsFinite(distance))return Unknown("NONFINITE_DISTANCE");
  var g0=State(distance<=tolerance.Gap);
  if(!TryUnit(Cross(first.Du,first.Dv),out var normal0)||!TryUnit(Cross(second.Du,second.Dv),out var normal1))return new(g0,CadSurfaceCheckState.Unknown,CadSurfaceCheckState.Unknown,distance,null,null,null,null,"SINGULAR_DERIVATIVE");
  // Flipping the second normal treats opposite orientations as matching and keeps cosine at least
  // 0, so Rotate's 1/(1+cosine) never exceeds 1.
  if(Dot(normal0,normal1)<0)normal1=Scale(normal1,-1);
  // For example, a cosine of 0.9998 gives about 0.02 rad, roughly 1.15 degrees, which fails the
  // default 1-degree tolerance.
  var cosine=Math.Clamp(Dot(normal0,normal1),-1,1);var angle=Math.Acos(cosine)*180/Math.PI;var normalState=State(g0==CadSurfaceCheckState.Pass&&angle<=tolerance.NormalDegrees);
  // Projects the seam tangent into the first tangent plane; a tangent parallel to normal0 leaves
  // nothing to normalize.
  if(!TryUnit(seamTangent-Scale(normal0,Dot(seamTangent,normal0)),out var t0))return new(g0,CadSurfaceCheckState.Unknown,CadSurfaceCheckState.Unknown,distance,angle,null,null,null,"INVALID_SEAM_TANGENT");
  // Rotate carries normal0 onto normal1, so t1 and b1 match t0 and b0 across the seam and the
  // operators compare like directions.
  var b0=Cross(normal0,t0);var t1=Rotate(t0,normal0,normal1,cosine);var b1=Rotate(b0,normal0,normal1,cosine);
  if(!TryOperator(first,normal0,t0,b0,out var first2)||!TryOperator(second,normal1,t1,b1,out var second2))return new(g0,normalState,CadSurfaceCheckState.Unknown,distance,angle,null,null,null,"SINGULAR_METRIC");
  var difference0=first2[0]-second2[0];var difference1=first2[1]-second2[1];var difference2=first2[2]-second2[2];
  // Eigenvalues of the symmetric difference [[d0,d1],[d1,d2]]: for example, d=(0.003,0.004,-0.003)
  // gives mean 0, radius 0.005 and maximum 0.005, which fails the default 0.002.
  var mean=(difference0+difference2)/2;var radius=Math.Sqrt(Math.Pow((difference0-difference2)/2,2)+difference1*difference1);var values=new[]{mean+radius,mean-radius};var maximum=Math.Max(Math.Abs(values[0]),Math.Abs(values[1]));
  if(!double.IsFinite(maximum))return Unknown("NONFINITE_CURVATURE");
  return new(g0,normalState,State(normalState==CadSurfaceCheckState.Pass&&maximum<=tolerance.Curvature),distance,angle,maximum,first2,second2,"SAMPLED_POINT_ONLY");
 }
 /// <summary>
 /// Returns Fail at the first failing check and otherwise Unknown, never Pass; a null sample throws
 /// only if it is reached before a failure.
 /// </summary>
 public static CadSurfaceCheckState ClassifySampledEdge(IEnumerable<CadSurfaceContinuitySample> samples){ArgumentNullException.ThrowIfNull(samples);foreach(var sample in samples){ArgumentNullException.ThrowIfNull(sample);if(sample.G0==CadSurfaceCheckState.Fail||sample.G1==CadSurfaceCheckState.Fail||sample.G2==CadSurfaceCheckState.Fail)return CadSurfaceCheckState.Fail;}return CadSurfaceCheckState.Unknown;}
 static bool TryOperator(CadSurfaceJet jet,CadVector3 normal,CadVector3 t,CadVector3 b,out double[] result)
 {
  double E=Dot(jet.Du,jet.Du),F=Dot(jet.Du,jet.Dv),G=Dot(jet.Dv,jet.Dv),det=E*G-F*F;result=[];
  // The determinant must exceed 1e-12*E*G, so nearly parallel Du and Dv are rejected instead of
  // being divided by a tiny value.
  if(!double.IsFinite(det)||E<=0||G<=0||det<=1e-12*E*G)return false;
  (double U,double V)solve(CadVector3 v,CadSurfaceJet j,double determinant)=>((G*Dot(j.Du,v)-F*Dot(j.Dv,v))/determinant,(E*Dot(j.Dv,v)-F*Dot(j.Du,v))/determinant);
  // solve applies the inverse metric to find the (U,V) with U*Du+V*Dv equal to the given tangent
  // vector; L, M and N are the second-form coefficients along the normal.
  var L=Dot(normal,jet.Duu);var M=Dot(normal,jet.Duv);var N=Dot(normal,jet.Dvv);var tCoordinates=solve(t,jet,det);var bCoordinates=solve(b,jet,det);
  static double o(double L,double M,double N,(double U,double V)a,(double U,double V)c)=>L*a.U*c.U+M*(a.U*c.V+a.V*c.U)+N*a.V*c.V;
  result=[o(L,M,N,tCoordinates,tCoordinates),o(L,M,N,tCoordinates,bCoordinates),o(L,M,N,bCoordinates,bCoordinates)];return result.All(double.IsFinite);
 }
 /// <summary>
 /// Rodrigues rotation with the unnormalized axis from×to, valid for unit vectors; it is the
 /// identity when they coincide.
 /// </summary>
 static CadVector3 Rotate(CadVector3 vector,CadVector3 from,CadVector3 to,double cosine){var axis=Cross(from,to);return vector+Cross(axis,vector)+Scale(Cross(axis,Cross(axis,vector)),1/(1+cosine));}
 static bool Finite(CadSurfaceJet j)=>new[]{j.Position,j.Du,j.Dv,j.Duu,j.Duv,j.Dvv}.All(Finite);static bool Finite(CadVector3 p)=>double.IsFinite(p.X)&&double.IsFinite(p.Y)&&double.IsFinite(p.Z);
 static CadSurfaceCheckState State(bool pass)=>pass?CadSurfaceCheckState.Pass:CadSurfaceCheckState.Fail;static CadSurfaceContinuitySample Unknown(string reason)=>new(CadSurfaceCheckState.Unknown,CadSurfaceCheckState.Unknown,CadSurfaceCheckState.Unknown,null,null,null,null,null,reason);
 static double Dot(CadVector3 a,CadVector3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;static CadVector3 Cross(CadVector3 a,CadVector3 b)=>new(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X);static CadVector3 Scale(CadVector3 a,double s)=>new(a.X*s,a.Y*s,a.Z*s);static double Length(CadVector3 a)=>Math.Sqrt(Dot(a,a));
 static bool TryUnit(CadVector3 a,out CadVector3 unit){var length=Length(a);unit=default;if(!double.IsFinite(length)||length<1e-14)return false;unit=Scale(a,1/length);return true;}
}
