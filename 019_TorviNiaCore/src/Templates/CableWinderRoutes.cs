/*
 * Builds cable routes as sampled point lists. Arcs and straight segments are sampled finely enough
 * in both length (Step) and angle (AngleStep), joined without repeating shared endpoints, and
 * scored by total length. TurnThenLine turns on one circle of radius R and then runs straight to a
 * target point. Dubins tries four arc–line–arc combinations and keeps the shortest. Bend3 adds a
 * quarter-circle bend in z.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static class CableWinderRoutes
{
  public const double Step = 0.25;
  public const double AngleStep = 0.05235987755982988;
  public static List<CadVector2> Arc2(CadVector2 c, double r, double a0, double sweep)
  {
    // The segment count satisfies both limits at once. For sweep π/2 and r 10, the angle term
    // gives 30 and the length term gives 15.71/0.25 ≈ 62.8, so n is 63. A zero sweep still gives
    // one segment and two equal points.
    int n = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(sweep) / AngleStep, Math.Abs(sweep) * r / Step)));
    var pts = new List<CadVector2>(n + 1);
    for (int i = 0; i <= n; i++)
    {
      double t = a0 + sweep * i / n;
      pts.Add(new CadVector2(c.X + r * Math.Cos(t), c.Y + r * Math.Sin(t)));
    }
    return pts;
  }
  public static List<CadVector2> Line2(CadVector2 a, CadVector2 b)
  {
    double L = CableWinderMath.Dist(a, b);
    // A length of 1.0 gives 4 segments and 5 points. Equal endpoints still give two copies of a.
    int n = Math.Max(1, (int)Math.Ceiling(L / Step));
    var pts = new List<CadVector2>(n + 1);
    for (int i = 0; i <= n; i++) pts.Add(new CadVector2(a.X + (b.X - a.X) * i / n, a.Y + (b.Y - a.Y) * i / n));
    return pts;
  }
  public static List<CadVector2> Join(params IReadOnlyList<CadVector2>[] parts)
  {
    var o = new List<CadVector2>();
    foreach (var part in parts)
      for (int i = 0; i < part.Count; i++)
        if (o.Count <= 0 || i != 0) o.Add(part[i]);
    return o;
  }
  public static double[] Cumulative(IReadOnlyList<CadVector2> p)
  {
    var o = new double[p.Count];
    // o[0] stays 0, and each entry is the running polyline distance from p[0].
    for (int i = 1; i < p.Count; i++) o[i] = o[i - 1] + CableWinderMath.Dist(p[i], p[i - 1]);
    return o;
  }
  public static double Sweep(double a0, double a1, int s)
  {
    // When s ≤ 0 the sweep is negated, so the arc runs clockwise.
    if (s <= 0) return -CableWinderMath.Frac((a0 - a1) / (2d * Math.PI)) * 2d * Math.PI;
    return CableWinderMath.Frac((a1 - a0) / (2d * Math.PI)) * 2d * Math.PI;
  }
  public static CableWinderRouteResult? TurnThenLine(CadVector2 P, CadVector2 h, CadVector2 Q, double R, int s)
  {
    // The circle centre lies R to the left of the heading when s is 1 and to the right when s is
    // -1.
    h = CableWinderMath.Norm(h); var left = CableWinderMath.Left(h); var c = new CadVector2(P.X + s * R * left.X, P.Y + s * R * left.Y);
    // If Q is inside or on the circle, no tangent line exists, so the method returns null.
    var d = CableWinderMath.Sub(Q, c); double ln = Math.Sqrt(d.X * d.X + d.Y * d.Y); if (ln < R + 1e-6) return null;
    // The angle b = acos(R/ln) separates the centre-to-Q direction from the tangent point.
    double a = Math.Atan2(d.Y, d.X), b = Math.Acos(R / ln), ae = s > 0 ? a - b : a + b;
    var T = new CadVector2(c.X + R * Math.Cos(ae), c.Y + R * Math.Sin(ae));
    // A sweep of almost a full turn is treated as no turn.
    double a0 = Math.Atan2(P.Y - c.Y, P.X - c.X), sw = Sweep(a0, ae, s); if (Math.Abs(sw) > 2 * Math.PI - 1e-7) sw = 0;
    double st = CableWinderMath.Dist(Q, T);
    return new CableWinderRouteResult{Points=Join(Arc2(c,R,a0,sw),Line2(T,Q)),Length=R*Math.Abs(sw)+st,Straight=st,Sweep=sw,R=R,Side=s};
  }
  public static CableWinderRouteResult? Dubins(CadVector2 p1, CadVector2 h1, CadVector2 p2, CadVector2 h2, double R)
  {
    h1=CableWinderMath.Norm(h1);h2=CableWinderMath.Norm(h2);CableWinderRouteResult? best=null;
    // The pairs are LSL, RSR, LSR and RSL.
    foreach(var(a,b) in new[]{(1,1),(-1,-1),(1,-1),(-1,1)})
    {
      var l1=CableWinderMath.Left(h1);var l2=CableWinderMath.Left(h2);
      var c1=new CadVector2(p1.X+a*R*l1.X,p1.Y+a*R*l1.Y);var c2=new CadVector2(p2.X+b*R*l2.X,p2.Y+b*R*l2.Y);
      var d=CableWinderMath.Sub(c2,c1);double w=Math.Sqrt(d.X*d.X+d.Y*d.Y);
      double th,ln;
      // For circles on the same side, the tangent runs parallel to the line between centres, and
      // coincident centres are skipped.
      if(a==b){ if(w<1e-9) continue; th=Math.Atan2(d.Y,d.X); ln=w; }
      else{ if(w<2*R+1e-9)continue; ln=Math.Sqrt(w*w-4*R*R); double th0=Math.Atan2(d.Y,d.X); th=a>0?th0+Math.Atan2(2*R,ln):th0-Math.Atan2(2*R,ln); }
      var n=CableWinderMath.Left(new CadVector2(Math.Cos(th),Math.Sin(th)));
      var t1=new CadVector2(c1.X-a*R*n.X,c1.Y-a*R*n.Y);var t2=new CadVector2(c2.X-b*R*n.X,c2.Y-b*R*n.Y);
      double a0=Math.Atan2(p1.Y-c1.Y,p1.X-c1.X),a1=Math.Atan2(t1.Y-c1.Y,t1.X-c1.X),a2=Math.Atan2(t2.Y-c2.Y,t2.X-c2.X),a3=Math.Atan2(p2.Y-c2.Y,p2.X-c2.X);
      double s1=Sweep(a0,a1,a),s2=Sweep(a2,a3,b),tot=R*(Math.Abs(s1)+Math.Abs(s2))+ln;
      if(best==null||tot<best.Length) best=new CableWinderRouteResult{Points=Join(Arc2(c1,R,a0,s1),Line2(t1,t2),Arc2(c2,R,a2,s2)),Length=tot,R=R,Type=(a>0?"L":"R")+"S"+(b>0?"L":"R")};
    }
    return best;
  }
  public static List<CadVector3> Bend3(CadVector2 b0,CadVector2 h,double z0,int sz,double rb)
  { var o=new List<CadVector3>(12); for(int i=1;i<=12;i++){double th=Math.PI/2*i/12;o.Add(new CadVector3(b0.X+h.X*rb*Math.Sin(th),b0.Y+h.Y*rb*Math.Sin(th),z0+sz*rb*(1-Math.Cos(th))));} return o; }
}

public sealed record CableWinderSlot
{
  /// <summary>
  /// K and Li default to -1, and Len is the only settable property.
  /// </summary>
  public required int I{get;init;} public required string Kind{get;init;} public int B{get;init;} public int J{get;init;} public int J2{get;init;} public int K{get;init;}=-1; public int Li{get;init;}=-1;
  public double C0{get;init;} public double Ta{get;init;} public double Tb{get;init;} public double Span{get;init;} public string Zt{get;init;}="";
  public double Zw{get;init;} public double Dc{get;init;} public string Group{get;init;}=""; public string ToGroup{get;init;}="";
  public string Key{get;init;}=""; public double Len{get;set;}
}
public sealed record CableWinderSwitchShape(IReadOnlyList<CadVector3> Points,double[] Cumulative,double Length,double R,string Type);
