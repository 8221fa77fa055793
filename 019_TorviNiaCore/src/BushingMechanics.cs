/*
 * Derives a bushing chain from flat input and answers geometric questions about it along the axial
 * coordinate z. It covers the bore radius with linear start and end chamfers, the outer radius
 * with an Rf step below z = 0 for S02, a sampled wall profile and its minimum, shaft overlap,
 * radial gap classes, ring tessellation and volumes. WallMin builds on WallProfile, which
 * evaluates RinAt and RoutAt at each sampled z.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.Linq;namespace TorviNia.Core.Templates;
/// <summary>Derived geometry, wall profile, overlap and volume helpers for bushing templates.</summary>
public static class BushingMechanics{public const double ProfileEps = 1e-12;public static BushingChain Derive(BushingChainInput input){ArgumentNullException.ThrowIfNull(input);bool s02=input.Structure==BushingStructure.S02;double nominal=input.NominalDiameter,dimr=input.DiameterDelta;return new BushingChain{Structure=input.Structure,D0=nominal,DeltaD=dimr,Dh=nominal+dimr,D=input.OuterDiameter,Df=s02?input.FlangeOuterDiameter:double.NaN,Tf=s02?input.FlangeThickness:0,L=input.TotalLength,ChamferA=input.ChamferStart,ChamferB=input.ChamferEnd,Shaft=new BushingShaftChain(input.ShaftEnabled,input.ShaftDiameter,input.ShaftLength,input.ShaftStartZ,string.IsNullOrEmpty(input.ShaftSource)?"unrec":input.ShaftSource,input.ShaftInProduct),Mount=new BushingMountChain(input.MountEnabled,input.MountBoreDiameter,input.MountThickness,input.MountSupportOuterDiameter,input.MountFaceZ,string.IsNullOrEmpty(input.MountSource)?"unk":input.MountSource),PressIntent=input.PressIntent,InstallPlan=input.InstallPlan};}
/// <summary>
/// Adds the deeper of the two remaining chamfer depths to Rh, and adds nothing outside both
/// chamfers. For example, with ChamferA = 0.5 and z = ZA + 0.2, the result is Rh + 0.3.
/// </summary>
public static double RinAt(BushingChain c,double z){ArgumentNullException.ThrowIfNull(c);return c.Rh+Math.Max(0,Math.Max(c.ChamferA-(z-c.ZA),c.ChamferB-(c.ZB-z)));}
/// <summary>
/// At z = 0, the Minus side returns Rf and the Plus side returns R, so the S02 shoulder has two
/// outer radii at the same z.
/// </summary>
public static double RoutAt(BushingChain c,double z,BushingProfileSide side){ArgumentNullException.ThrowIfNull(c);return c.IsS02&&(z<-1e-9||(Math.Abs(z)<=1e-9&&side==BushingProfileSide.Minus))?c.Rf:c.R;}
/// <summary>
/// Keys are z rounded to nine decimals plus the side. A zero-length chamfer therefore keeps only
/// the first tag at that z, because OrderBy is stable and keeps raw order. Points outside ZA..ZB,
/// widened by ProfileEps, are dropped.
/// </summary>
public static IReadOnlyList<BushingWallPoint> WallProfile(BushingChain c){ArgumentNullException.ThrowIfNull(c);List<(double Z,BushingWallTag Tag)> raw=new(){(c.ZA,BushingWallTag.StartMouth),(c.ZA+c.ChamferA,BushingWallTag.StartChamferEnd),(c.ZB-c.ChamferB,BushingWallTag.EndChamferEnd),(c.ZB,BushingWallTag.EndMouth)};if(c.IsS02)raw.Add((0,BushingWallTag.Shoulder));List<BushingWallPoint> pts=new();HashSet<string>seen=new(StringComparer.Ordinal);foreach((double z,BushingWallTag tag)in raw.Where(q=>q.Z>=c.ZA-ProfileEps&&q.Z<=c.ZB+ProfileEps).OrderBy(q=>q.Z)){BushingProfileSide[]sides=c.IsS02&&Math.Abs(z)<=ProfileEps?new[]{BushingProfileSide.Minus,BushingProfileSide.Plus}:new[]{z<0?BushingProfileSide.Minus:BushingProfileSide.Plus};foreach(BushingProfileSide side in sides){string key=z.ToString("F9",CultureInfo.InvariantCulture)+(side==BushingProfileSide.Minus?"-":"+");if(seen.Add(key))pts.Add(new BushingWallPoint(z,side,tag,RinAt(c,z),RoutAt(c,z,side)));}}return pts;}
/// <summary>
/// A later point replaces best only when it is lower by more than ProfileEps, so the earliest
/// near-minimum point wins. Ties gathers every point within ProfileEps of that value.
/// </summary>
public static BushingWallMinimum? WallMin(BushingChain c){IReadOnlyList<BushingWallPoint> pts=WallProfile(c);if(pts.Count==0)return null;BushingWallPoint best=pts[0];foreach(BushingWallPoint p in pts)if(p.W<best.W-ProfileEps)best=p;List<BushingWallPoint> ties=pts.Where(p=>Math.Abs(p.W-best.W)<=ProfileEps).ToList();return new BushingWallMinimum(best.W,best,ties,pts);}
/// <summary>
/// Gives the length of the intersection of two intervals, or 0 when they are disjoint; for example,
/// [0,10] and [5,20] give 5.
/// </summary>
public static double Overlap(double a0,double a1,double b0,double b1)=>Math.Max(0,Math.Min(a1,b1)-Math.Max(a0,b0));
/// <summary>
/// Through requires the shaft to cover both ZA and ZB within 1e-9. With no overlap, the returned
/// start can exceed the returned end.
/// </summary>
public static BushingShaftOverlap ShaftOverlap(BushingChain c){ArgumentNullException.ThrowIfNull(c);BushingShaftChain s=c.Shaft;double o=Overlap(s.Zs,s.Z1,c.ZA,c.ZB);const double eps=1e-9;BushingOverlapKind kind=o<=eps?BushingOverlapKind.None:(s.Zs<=c.ZA+eps&&s.Z1>=c.ZB-eps)?BushingOverlapKind.Through:BushingOverlapKind.Partial;return new BushingShaftOverlap(o,kind,Math.Max(s.Zs,c.ZA),Math.Min(s.Z1,c.ZB));}
/// <summary>
/// RinAt is piecewise linear, so its minimum lies at an interval end or a chamfer breakpoint. If no
/// candidate falls in range, the result is +Infinity at z0.
/// </summary>
public static BushingRinMinimum RinMinOn(BushingChain c,double z0,double z1){ArgumentNullException.ThrowIfNull(c);double[]candidates={z0,z1,c.ZA+c.ChamferA,c.ZB-c.ChamferB};double best=double.PositiveInfinity;double at=z0;foreach(double z in candidates){if(z<z0-ProfileEps||z>z1+ProfileEps)continue;double v=RinAt(c,z);if(v<best){best=v;at=z;}}return new BushingRinMinimum(best,at);}
/// <summary>
/// A non-finite gap is Unres. Below -1e-9 it is Press or Pen, depending on press. Within ±1e-9 it
/// is Touch. Above 0.05 plus 1e-9 it is Sep, and otherwise Near.
/// </summary>
public static BushingRadialClass RadialClass(double gap,bool press){const double eps=1e-9;if(!double.IsFinite(gap))return BushingRadialClass.Unres;if(gap<-eps)return press?BushingRadialClass.Press:BushingRadialClass.Pen;if(gap<=eps)return BushingRadialClass.Touch;return gap>0.05+eps?BushingRadialClass.Sep:BushingRadialClass.Near;}
/// <summary>
/// Picks enough segments to keep chord sagitta within 0.005, rounded up to a multiple of 4 and
/// clamped to 32..720. For r = 10: acos(0.9995) ≈ 0.03162, π/0.03162 ≈ 99.35, which rounds up to
/// 100.
/// </summary>
public static int RingSegments(double maxRadius){const double eps=0.005;int raw=(int)(Math.Ceiling(Math.Ceiling(Math.PI/Math.Acos(Math.Max(-1,1-eps/Math.Max(maxRadius,eps))))/4)*4);return Math.Min(720,Math.Max(32,raw));}
/// <summary>
/// Chamfer(x) is the volume of the cone-shaped widening beyond the Rh bore, and it is zero when x ≤
/// 0. S02 adds an Rf disc of thickness Tf to an R body of length Lb.
/// </summary>
public static double VolumeAnalytic(BushingChain c){ArgumentNullException.ThrowIfNull(c);double Chamfer(double x)=>x<=0?0:Math.PI*((Math.Pow(c.Rh+x,3)-Math.Pow(c.Rh,3))/3-c.Rh*c.Rh*x);double outer=c.IsS02?Math.PI*c.R*c.R*c.Lb+Math.PI*c.Rf*c.Rf*c.Tf:Math.PI*c.R*c.R*c.L;return outer-(Math.PI*c.Rh*c.Rh*c.L+Chamfer(c.ChamferA)+Chamfer(c.ChamferB));}
/// <summary>
/// Returns null when a chamfer is present. The outer area uses a polygon inscribed in its circle
/// and the bore uses one circumscribed around Rh, so the result never exceeds the chamfer-free
/// analytic volume.
/// </summary>
public static double? VolumePolygon(BushingChain c,int segments){ArgumentNullException.ThrowIfNull(c);if(c.ChamferA>ProfileEps||c.ChamferB>ProfileEps)return null;double n=segments;double Outer(double r)=>n/2*r*r*Math.Sin(2*Math.PI/n);double Inner(double r)=>n*r*r*Math.Tan(Math.PI/n);return (c.IsS02?Outer(c.R)*c.Lb+Outer(c.Rf)*c.Tf:Outer(c.R)*c.L)-Inner(c.Rh)*c.L;}}
/// <summary>Imported parameter values together with their raw source spellings and the dropped keys.</summary>
public sealed record BushingFlatImport(Dictionary<string,TemplateParameterValue> Values,Dictionary<string,string> Raw,IReadOnlyList<string> Dropped);
