/*
 * Computes planar geometry for circles, annuli, rotated rounded rectangles, polygon regions, shape
 * differences and regions bounded by oriented boundary pieces: signed depths, support values,
 * areas, boxes and boundary elements. Arrange splits the boundary elements of several shapes at
 * their mutual crossings and keeps the sub-pieces whose two sides disagree under an inside test.
 * AreaOf, SupportOf, Loops and InS then read those oriented pieces, and Meet and Within use this
 * path for a shape against a domain. SepX and ClX give separations and clearances from closed
 * forms per kind pair, with convex polygon tests on rounded rectangle cores. CertRange brackets a
 * function's minimum and maximum over a parameter box with Lipschitz bounds, and RangeClass names
 * the result. The class holds no mutable state.
 */
using System.Runtime.InteropServices;

namespace TorviNia.Geometry.Templates.PatternCoaster;

/// <summary>Planar region primitives for pattern coaster templates: signed distances, supports,
/// areas and boxes of circles, annuli, rounded rectangles and polygon regions, the arrangement of
/// boundary pieces into regions, pairwise separations and clearances, and adaptive range bounds.</summary>
public static class PatternCoasterRegion
{
    /// <summary>
    /// Off is the offset used to probe both sides of a piece in Arrange, and also the tolerance for
    /// matching duplicate pieces there.
    /// </summary>
    const double Off = 1e-8, TwoPi = 2 * Math.PI;

    // ---- analytic geometry primitives ----
    static (double,double) Sub((double,double) a,(double,double) b)=>(a.Item1-b.Item1,a.Item2-b.Item2);
    static double Len((double,double) v)=>Math.Sqrt(v.Item1*v.Item1+v.Item2*v.Item2);

    /// <summary>
    /// Rotates v counter-clockwise by a radians.
    /// </summary>
    static (double,double) RotV((double,double) v, double a) { double c=Math.Cos(a),s=Math.Sin(a); return (v.Item1*c-v.Item2*s, v.Item1*s+v.Item2*c); }

    /// <summary>
    /// Projects p onto the line through a and b and clamps the parameter to [0,1], so the nearest
    /// point stays on the segment. A zero-length segment gives t=0 and the distance to a. Example:
    /// p=(1,1), a=(0,0), b=(2,0) gives t=0.5, q=(0,1) and distance 1.
    /// </summary>
    public static double DistToSeg((double,double) p,(double,double) a,(double,double) b)
    {
        double dx=b.Item1-a.Item1,dy=b.Item2-a.Item2,len2=dx*dx+dy*dy;
        double t=len2>0?((p.Item1-a.Item1)*dx+(p.Item2-a.Item2)*dy)/len2:0; t=Math.Max(0,Math.Min(1,t));
        double qx=p.Item1-a.Item1-t*dx,qy=p.Item2-a.Item2-t*dy;
        return Math.Sqrt(qx*qx+qy*qy);
    }

    /// <summary>
    /// The ring is closed: the last vertex joins the first. An empty array yields positive
    /// infinity.
    /// </summary>
    public static double DistToPoly((double,double) p,(double,double)[] poly)
    { double min=double.PositiveInfinity; for (int i=0;i<poly.Length;i++) min=Math.Min(min,DistToSeg(p,poly[i],poly[(i+1)%poly.Length])); return min; }

    /// <summary>
    /// Even-odd ray cast toward +x. The strict comparisons count a vertex lying on the ray for only
    /// one of its two edges. The division is reached only when the edge straddles pt's y, so its
    /// denominator is non-zero. Points exactly on an edge may fall either way.
    /// </summary>
    public static bool Pip((double,double) pt,(double,double)[] poly)
    {
        bool inside=false; for (int i=0,j=poly.Length-1;i<poly.Length;j=i++)
        {
            var pi=poly[i]; var pj=poly[j];
            if ((pi.Item2>pt.Item2)!=(pj.Item2>pt.Item2) && pt.Item1<(pj.Item1-pi.Item1)*(pt.Item2-pi.Item2)/(pj.Item2-pi.Item2)+pi.Item1) inside=!inside;
        }
        return inside;
    }

    /// <summary>
    /// Shoelace sum: positive for counter-clockwise rings, negative for clockwise. Example:
    /// (0,0),(1,0),(1,1),(0,1) sums to 2 and returns 1.
    /// </summary>
    public static double PolyArea((double,double)[] p)
    { double s=0; for (int i=0;i<p.Length;i++){var a=p[i]; var b=p[(i+1)%p.Length]; s+=a.Item1*b.Item2-b.Item1*a.Item2;} return s/2; }

    /// <summary>Signed distance (positive inside) to an axis-aligned rounded rectangle centred at (cx,cy).</summary>
    public static double SdRR(double x,double y,double cx,double cy,double hw,double hd,double r)
    {
        // The radius is clamped to [0, min(hw,hd)] so the core half-sizes hw−r and hd−r cannot go
        // negative.
        r=Math.Max(0,Math.Min(r,Math.Min(hw,hd)));
        // Folding by Abs uses the symmetry to work in one quadrant. dx and dy are offsets of the
        // point beyond the core rectangle.
        double dx=Math.Abs(x-cx)-(hw-r), dy=Math.Abs(y-cy)-(hd-r);
        double ax=Math.Max(dx,0), ay=Math.Max(dy,0);
        // Rounded-box distance, negated so the inside is positive. Example: hw=2, hd=1, r=0.5 at
        // the point (0,0) gives dx=−1.5 and dy=−0.5, so the result is −(0−0.5−0.5)=1, the gap to
        // the long side.
        return -(Math.Sqrt(ax*ax+ay*ay)+Math.Min(Math.Max(dx,dy),0)-r);
    }

    /// <summary>Removes consecutive duplicate points, the closing duplicate and collinear back-tracking vertices.</summary>
    public static List<(double,double)> CleanPoly(IEnumerable<(double,double)> points)
    {
        // Points within 1e-9 of the previous kept point are dropped.
        var pts=new List<(double,double)>();
        foreach (var p in points) if (pts.Count==0 || Len(Sub(p,pts[pts.Count-1]))>1e-9) pts.Add(p);
        while (pts.Count>1 && Len(Sub(pts[0],pts[pts.Count-1]))<=1e-9) pts.RemoveAt(pts.Count-1);
        // A vertex is removed only when it is collinear with its neighbours (cross near zero) and
        // the path turns back on itself (negative dot). Collinear vertices the path passes
        // straight through are kept. The loop never goes below three points.
        int i=0;
        while (pts.Count>3 && i<pts.Count)
        {
            var a=pts[(i+pts.Count-1)%pts.Count]; var b=pts[i]; var c=pts[(i+1)%pts.Count];
            double cr=(b.Item1-a.Item1)*(c.Item2-b.Item2)-(b.Item2-a.Item2)*(c.Item1-b.Item1);
            double dt=(b.Item1-a.Item1)*(c.Item1-b.Item1)+(b.Item2-a.Item2)*(c.Item2-b.Item2);
            // After a removal, i steps back one so that the previous vertex is checked again
            // against its new neighbour.
            if (Math.Abs(cr)<1e-12 && dt<0) { pts.RemoveAt(i); i=Math.Max(0,i-1); } else i++;
        }
        return pts;
    }

    /// <summary>
    /// Maps an angle into [0, 2π).
    /// </summary>
    static double NrmA(double t){ t%=TwoPi; return t<0?t+TwoPi:t; }
    /// <summary>
    /// A zero normalised span, as for 0 to 2π, is read as a full circle. The far end gets a 1e-12
    /// tolerance.
    /// </summary>
    static bool InArc(double t,double a0,double a1){ double tt=NrmA(t-a0),a=NrmA(a1-a0); if (a==0) a=TwoPi; return tt<=a+1e-12; }
    /// <summary>
    /// Arcs are parametrised by angle. Segments use t in [0,1] from A to B.
    /// </summary>
    public static (double,double) ElPt(PcEl e,double t) => e.Arc ? (e.C.Item1+e.R*Math.Cos(t), e.C.Item2+e.R*Math.Sin(t))
                        : (e.A.Item1+(e.B.Item1-e.A.Item1)*t, e.A.Item2+(e.B.Item2-e.A.Item2)*t);
    /// <summary>
    /// For a segment the normal (dy,−dx)/L points to the right of A→B. For an arc it points
    /// radially outward. Arrange reads which side is inside from these normals.
    /// </summary>
    static (double,double) ElNorm(PcEl e,double t) { if (!e.Arc) { double dx=e.B.Item1-e.A.Item1,dy=e.B.Item2-e.A.Item2,L=Math.Sqrt(dx*dx+dy*dy); return (dy/L,-dx/L); } return (Math.Cos(t),Math.Sin(t)); }
    /// <summary>
    /// A segment's range is [0,1]. An arc's range starts at T0 and runs over its normalised span,
    /// with a zero span taken as a full turn, so the upper end may exceed 2π.
    /// </summary>
    static (double,double) ElRange(PcEl e){ if (!e.Arc) return (0,1); double span=NrmA(e.T1-e.T0); return (e.T0, e.T0+(span==0 ? TwoPi : span)); }

    // ---- cross-param: where edge e is cut by edge f ----
    static double ElParam(PcEl e,(double,double) p) { if (!e.Arc) { double dx=e.B.Item1-e.A.Item1,dy=e.B.Item2-e.A.Item2; return ((p.Item1-e.A.Item1)*dx+(p.Item2-e.A.Item2)*dy)/(dx*dx+dy*dy);} double a=Math.Atan2(p.Item2-e.C.Item2,p.Item1-e.C.Item1); while (a<ElRange(e).Item1-1e-12) a+=TwoPi; return a; }

    /// <summary>Closest point of segment/arc e over its param range [s0,s1] (linear: projection
    /// clamped to the sub-segment; arc: closest angle, else the nearer endpoint). Returns (point, distance).</summary>
    static ((double,double), double) SubNear(PcEl e,double s0,double s1,(double,double) c)
    {
        // Segment case: the sub-segment between parameters s0 and s1 is rebuilt and c is projected
        // onto it with clamping.
        if (!e.Arc)
        {
            var a=ElPt(e,s0); var b=ElPt(e,s1); double dx=b.Item1-a.Item1,dy=b.Item2-a.Item2;
            double den=dx*dx+dy*dy; double t=den>0 ? ((c.Item1-a.Item1)*dx+(c.Item2-a.Item2)*dy)/den : 0;
            t=Math.Max(0,Math.Min(1,t)); var s=(a.Item1+dx*t, a.Item2+dy*t);
            return (s, Len(Sub(c,s)));
        }
        // The angle of c about the centre is shifted into [s0, s0+2π] so it can be compared with
        // s1.
        double ang=Math.Atan2(c.Item2-e.C.Item2,c.Item1-e.C.Item1);
        while (ang<s0) ang+=TwoPi;
        while (ang>s0+TwoPi) ang-=TwoPi;
        // If that angle lies inside the range, the nearest point is the radial projection of c.
        // When c is the centre every point is equally far, and the code falls through to the
        // endpoints.
        if (ang<=s1+1e-15 && Len(Sub(c,e.C))>0) { var s=ElPt(e,ang); return (s, Len(Sub(c,s))); }
        // Otherwise the nearer endpoint wins. A tie goes to the s0 end.
        var earl=ElPt(e,s0); var elat=ElPt(e,s1);
        double da=Len(Sub(c,earl)),db=Len(Sub(c,elat));
        return da<=db ? (earl,da) : (elat,db);
    }

    /// <summary>
    /// Results are parameters on e only. The two calls with e and f swapped supply the other
    /// element's cuts.
    /// </summary>
    static List<double> CrossParams(PcEl e,PcEl f)
    {
        // all crossings of edge e with edge f, in e's params, masked to f's range.
        var ps=new List<double>();
        if (!e.Arc && !f.Arc)
        {
            // Segment–segment case, solved with cross products (Cramer's rule).
            var a0=e.A; var d1=Sub(e.B,e.A); var b0=f.A; var d2=Sub(f.B,f.A);
            double den=d1.Item1*d2.Item2-d1.Item2*d2.Item1; var g=Sub(b0,a0);
            // The parallel test is relative to both lengths. When the segments are also collinear,
            // f's endpoints that fall strictly inside e become cuts.
            if (Math.Abs(den)<1e-14*Len(d1)*Len(d2))
            { if (Math.Abs(g.Item1*d1.Item2-g.Item2*d1.Item1)<1e-12*Len(d1)) foreach (var q in new[]{f.A,f.B}) { double q0=ElParam(e,q); if (q0>1e-12 && q0<1-1e-12) ps.Add(q0);} return ps; } // collinear
            // t is the parameter on e and u the parameter on f. Example: e from (0,0) to (2,0) and
            // f from (1,−1) to (1,1) give den=4 and g=(1,−1), so t=0.5 and u=0.5.
            double t=(g.Item1*d2.Item2-g.Item2*d2.Item1)/den, u=(g.Item1*d1.Item2-g.Item2*d1.Item1)/den;
            // t must lie strictly inside (0,1), because e's own ends are already range bounds in
            // Arrange. u accepts f's closed range with tolerance.
            if (t>1e-12 && t<1-1e-12 && u>=-1e-12 && u<=1+1e-12) ps.Add(t); return ps;
        }
        if (!e.Arc && f.Arc)
        {
            // Segment–arc case: |A + t·d − C|² = R² written as the quadratic A t² + B t + Cq in t.
            var d=Sub(e.B,e.A); var g=Sub(e.A,f.C); double A=d.Item1*d.Item1+d.Item2*d.Item2,B=2*(g.Item1*d.Item1+g.Item2*d.Item2),Cq=g.Item1*g.Item1+g.Item2*g.Item2-f.R*f.R;
            // A slightly negative discriminant is clamped to zero. A tangent contact then yields
            // the same root twice, and Arrange drops the resulting zero-length piece.
            double disc=B*B-4*A*Cq; if (disc<-1e-12*A*f.R*f.R) return ps; disc=Math.Max(0,disc);
            // Roots are kept only when strictly inside e and when the hit point's angle lies on
            // f's arc.
            foreach (double tc in new[]{(-B-Math.Sqrt(disc))/(2*A),(-B+Math.Sqrt(disc))/(2*A)})
                if (tc>1e-12 && tc<1-1e-12){var p=ElPt(e,tc); if (InArc(Math.Atan2(p.Item2-f.C.Item2,p.Item1-f.C.Item1),f.T0,f.T1)) ps.Add(tc);} return ps;
        }
        if (e.Arc && !f.Arc)
        {
            // Arc–segment case reuses the segment–arc solution with the roles swapped and converts
            // those points to angles on e.
            foreach (double fp in CrossParams(f,e)) ps.Add(ElParam(e,ElPt(f,fp)));
            // f's endpoints lying on e's circle are added as well, because the swapped call
            // excludes hits at the segment's ends.
            foreach (var q in new[]{f.A,f.B}) if (Math.Abs(Len(Sub(q,e.C))-e.R)<1e-10) ps.Add(ElParam(e,q));
            // Only parameters strictly inside e's angular range are kept.
            var rng=ElRange(e); return ps.Where(t=>t>rng.Item1+1e-12 && t<rng.Item2-1e-12).ToList();
        }
        // arc-arc
        {
            // Arc–arc case.
            double dx=f.C.Item1-e.C.Item1,dy=f.C.Item2-e.C.Item2,d=Math.Sqrt(dx*dx+dy*dy);
            // Concentric circles with equal radii coincide, so f's end angles become cuts on e.
            // Otherwise concentric circles do not meet.
            if (d<1e-12) { if (Math.Abs(e.R-f.R)<1e-12) foreach (double fp in new[]{f.T0,f.T1}) ps.Add(ElParam(e,ElPt(f,fp))); }
            else if (d<=e.R+f.R+1e-12 && d>=Math.Abs(e.R-f.R)-1e-12)
            { double a=(e.R*e.R-f.R*f.R+d*d)/(2*d), h=Math.Sqrt(Math.Max(0,e.R*e.R-a*a)), mx=e.C.Item1+a*dx/d, my=e.C.Item2+a*dy/d;
              // a is the distance from e's centre along the centre line to the common chord, and h
              // is half the chord, clamped at zero for tangency. Example: unit circles centred at
              // (0,0) and (1,0) give a=0.5 and h≈0.866, with points (0.5, ∓0.866).
              foreach (var p in new[]{(mx+h*dy/d,my-h*dx/d),(mx-h*dy/d,my+h*dx/d)}) if (InArc(Math.Atan2(p.Item2-f.C.Item2,p.Item1-f.C.Item1),f.T0,f.T1)) ps.Add(ElParam(e,p)); }
            // Crossings at e's own ends are excluded, as in the other cases.
            var rng=ElRange(e); return ps.Where(t=>t>rng.Item1+1e-12 && t<rng.Item2-1e-12).ToList();
        }
    }

    /// <summary>
    /// Translates to the shape centre and rotates by −A. This is the frame in which a rounded
    /// rectangle is axis-aligned at the origin.
    /// </summary>
    public static (double,double) ToLoc(PcShape s,(double,double) p) => RotV(Sub(p,s.C),-s.A);

    // ---------------- closed-form containment + support ----------------

    public static (double,double)[] Core(PcShape s)
    { double l=s.Hw-s.Rr,k=s.Hh-s.Rr;
      // Corners of the core rectangle in counter-clockwise order. The half-sizes are shrunk by the
      // corner radius, so the rounded rectangle is this core grown by Rr. SdConv and ConvSep rely
      // on the counter-clockwise order.
      var q=new[]{(-l,-k),(l,-k),(l,k),(-l,k)};
      // Each corner is rotated by A and moved to the centre C.
      return q.Select(p=>{var kk=RotV(p,s.A); return (s.C.Item1+kk.Item1,s.C.Item2+kk.Item2);}).ToArray(); }

    /// <summary>
    /// A point is in a region when it is inside the outer ring and inside none of the holes, each
    /// tested by even-odd ray casting.
    /// </summary>
    static bool RegIn(PcPolyRegion r,(double,double) p) => Pip(p,r.Outer) && !r.Holes.Any(h=>Pip(p,h));
    /// <summary>
    /// Unsigned distance to the nearest ring of the region, holes included.
    /// </summary>
    static double RegBd(PcPolyRegion r,(double,double) p) { double m=DistToPoly(p,r.Outer); foreach(var h in r.Holes) m=Math.Min(m,DistToPoly(p,h)); return m; }

    /// <summary>Signed distance to the inside of s (&gt;0: inside by d; 0: on boundary; &lt;0: outside).</summary>
    public static double SdIn(PcShape s,(double,double) p)
    {
        switch (s.Kind)
        {
            // Positive inside the disc, zero on its rim.
            case PcKind.Circle: return s.R-Len(Sub(p,s.C));
            // The depth is the smaller margin to the outer and inner circles. Example: R0=1, R1=3
            // at d=2 gives 1, while d=0 gives min(3,−1)=−1 inside the hole.
            case PcKind.Ann: { double d=Len(Sub(p,s.C)); return Math.Min(s.R1-d, d-s.R0); }
            // Rounded rectangles are measured in their local frame.
            case PcKind.RRect: { var q=ToLoc(s,p); return SdRR(q.Item1,q.Item2,0,0,s.Hw,s.Hh,s.Rr); }
            case PcKind.Poly: return Polyaux(s, p);
            // Difference and piece-region kinds have no depth here and throw.
            default: throw new InvalidOperationException($"shape {s.Kind}");
        }
    }

    /// <summary>
    /// The sign comes from membership in any region. The magnitude is the distance to the nearest
    /// ring over all regions, including ones the point is not in.
    /// </summary>
    static double Polyaux(PcShape s,(double,double) p)
    {
        bool inAny=false; double dBd=double.PositiveInfinity;
        foreach (var r in s.Regs) { if (RegIn(r,p)) inAny=true; dBd=Math.Min(dBd,RegBd(r,p)); }
        return inAny ? dBd : -dBd;
    }

    /// <summary>
    /// Distance from p to the core rectangle, zero inside it. ClX subtracts Rr from this to get the
    /// rounded rectangle's distance to an annulus centre.
    /// </summary>
    static double DCore(PcShape s,(double,double) p)
    { var q=ToLoc(s,p); double ex=Math.Max(Math.Abs(q.Item1)-(s.Hw-s.Rr),0), ey=Math.Max(Math.Abs(q.Item2)-(s.Hh-s.Rr),0); return Math.Sqrt(ex*ex+ey*ey); }

    /// <summary>Distance from p to s (0 when p lies in s).</summary>
    public static double MinDist(PcShape s,(double,double) p)
    {
        // Piecewise: R0−d inside the hole, d−R1 beyond the outer rim, and 0 between them.
        if (s.Kind==PcKind.Ann) { double d=Len(Sub(p,s.C)); return d<s.R0 ? s.R0-d : (d>s.R1 ? d-s.R1 : 0); }
        // Other kinds turn a negative depth into a positive outside distance and return 0 inside.
        return Math.Max(0,-SdIn(s,p));
    }

    /// <summary>max over s of |·−p| (farthest point of s from p).</summary>
    public static double MaxDist(PcShape s,(double,double) p)=>s.Kind switch
    {
        PcKind.Circle=>Len(Sub(p,s.C))+s.R,
        PcKind.Ann=>Len(Sub(p,s.C))+s.R1,
        PcKind.RRect=>Core(s).Max(q=>Len(Sub(q,p)))+s.Rr,
        _=>s.Regs.SelectMany(r=>r.Outer).Select(v=>Len(Sub(v,p))).DefaultIfEmpty(0).Max(),
    };

    /// <summary>Support function h_s(u)=max{⟨q,u⟩:q∈s}.</summary>
    public static double Support(PcShape s,(double,double) u)=>s.Kind switch
    {
        PcKind.Reg=>SupportOf(s.Pieces,u),
        PcKind.Circle=>s.C.Item1*u.Item1+s.C.Item2*u.Item2+s.R,
        PcKind.Ann=>s.C.Item1*u.Item1+s.C.Item2*u.Item2+s.R1,
        PcKind.RRect=>Core(s).Max(q=>q.Item1*u.Item1+q.Item2*u.Item2)+s.Rr,
        PcKind.Dif=>Support(s.DA,u),
        _=>s.Regs.SelectMany(r=>r.Outer).Select(v=>v.Item1*u.Item1+v.Item2*u.Item2).DefaultIfEmpty(double.NegativeInfinity).Max(),
    };

    /// <summary>Area of s.</summary>
    public static double Area(PcShape s)=>s.Kind switch
    {
        PcKind.Reg=>AreaOf(s.Pieces),
        PcKind.Circle=>Math.PI*s.R*s.R,
        PcKind.Ann=>Math.PI*(s.R1*s.R1-s.R0*s.R0),
        PcKind.RRect=>4*s.Hw*s.Hh-(4-Math.PI)*s.Rr*s.Rr,
        _=>s.Regs.Sum(r=>Math.Abs(PolyArea(r.Outer))-r.Holes.Sum(h=>Math.Abs(PolyArea(h)))),
    };

    /// <summary>(xlo,xhi,ylo,yhi) bounding box of s.</summary>
    public static (double,double,double,double) Box(PcShape s)
    {
        // Bounding box ordered as (xlo, xhi, ylo, yhi).
        switch (s.Kind)
        {
            case PcKind.Circle: return (s.C.Item1-s.R,s.C.Item1+s.R,s.C.Item2-s.R,s.C.Item2+s.R);
            case PcKind.Ann: return (s.C.Item1-s.R1,s.C.Item1+s.R1,s.C.Item2-s.R1,s.C.Item2+s.R1);
            // A difference lies within its first operand, so that operand's box is used.
            case PcKind.Dif: return Box(s.DA);
            // Only the outer rings are read, since holes lie inside them.
            case PcKind.Poly:
            {
                var pts=s.Regs.SelectMany(r=>r.Outer).ToArray();
                // With no vertices the box collapses to the origin.
                if (pts.Length==0) return (0,0,0,0);
                return (pts.Min(p=>p.Item1),pts.Max(p=>p.Item1),pts.Min(p=>p.Item2),pts.Max(p=>p.Item2));
            }
            // Rounded rectangles and piece regions read the box from support values along the four
            // axis directions. For example, xlo is −h(−1,0).
            default: return (-Support(s,(-1,0)),Support(s,(1,0)),-Support(s,(0,-1)),Support(s,(0,1)));
        }
    }

    // ---------------- boundary elements, pieces and arrangement ----------------

    /// <summary>Boundary elements (segments and arcs) of s.</summary>
    public static IEnumerable<PcEl> Els(PcShape s)
    {
        // Elements come back in world coordinates. Arrange later splits them where they cross.
        switch (s.Kind)
        {
            // A full circle is one arc from 0 to 2π.
            case PcKind.Circle: return new[]{PcEl.ArcOf(s.C,s.R,0,TwoPi)};
            case PcKind.Ann:
                // With R0=0 the annulus is a disc, so only the outer circle is returned.
                return s.R0>0 ? new[]{PcEl.ArcOf(s.C,s.R1,0,TwoPi),PcEl.ArcOf(s.C,s.R0,0,TwoPi)} : new[]{PcEl.ArcOf(s.C,s.R1,0,TwoPi)};
            case PcKind.RRect: return RRectEls(s);
            case PcKind.Poly:
            {
                var els=new List<PcEl>();
                // Every ring edge becomes a segment, including the closing edge, and zero-length
                // edges are skipped.
                foreach (var r in s.Regs)
                    foreach (var L in new[]{r.Outer}.Concat(r.Holes))
                        for (int i=0;i<L.Length;i++)
                        { var p0=L[i]; var p1=L[(i+1)%L.Length]; if (Len(Sub(p1,p0))>1e-12) els.Add(PcEl.Seg(p0,p1)); }
                return els;
            }
            // A difference yields the elements of both operands. Arrange with the difference's
            // inside test decides which parts bound it.
            case PcKind.Dif: return Els(s.DA).Concat(Els(s.DB));
            // Each piece is turned back into a segment or arc over its own sub-range.
            case PcKind.Reg: return s.Pieces.Select(PcElOf);
            default: throw new InvalidOperationException($"rx els {s.Kind}");
        }
    }

    /// <summary>
    /// Builds the boundary counter-clockwise in the local frame, then places it in world
    /// coordinates.
    /// </summary>
    static List<PcEl> RRectEls(PcShape s)
    {
        // The radius is clamped as in SdRR. lx and ly are the half-lengths of the straight sides.
        double hw=s.Hw, hh=s.Hh, r=Math.Max(0,Math.Min(s.Rr,Math.Min(hw,hh))), lx=hw-r, ly=hh-r;
        double ca=Math.Cos(s.A), sa=Math.Sin(s.A);
        (double,double) Place((double,double) p)=>(s.C.Item1+p.Item1*ca-p.Item2*sa, s.C.Item2+p.Item1*sa+p.Item2*ca);
        // Order of elements: bottom edge, lower-right corner (−π/2..0), right edge, upper-right
        // (0..π/2), top edge from right to left, upper-left (π/2..π), left edge downward,
        // lower-left (π..3π/2). Corner arcs are omitted when r is 0.
        var els=new List<PcEl>{PcEl.Seg((-lx,-hh),(lx,-hh))};
        if (r>0) els.Add(PcEl.ArcOf((lx,-ly),r,-Math.PI/2,0));
        els.Add(PcEl.Seg((hw,-ly),(hw,ly)));
        if (r>0) els.Add(PcEl.ArcOf((lx,ly),r,0,Math.PI/2));
        els.Add(PcEl.Seg((lx,hh),(-lx,hh)));
        if (r>0) els.Add(PcEl.ArcOf((-lx,ly),r,Math.PI/2,Math.PI));
        els.Add(PcEl.Seg((-hw,ly),(-hw,-ly)));
        if (r>0) els.Add(PcEl.ArcOf((-lx,-ly),r,Math.PI,3*Math.PI/2));
        // Sides that collapse to zero length, as when r equals a half-size, are dropped. Arc
        // angles are shifted by A along with the rotation.
        return els.Where(e=>e.Arc || Len(Sub(e.B,e.A))>1e-12)
            .Select(e=>e.Arc ? PcEl.ArcOf(Place(e.C),e.R,e.T0+s.A,e.T1+s.A) : PcEl.Seg(Place(e.A),Place(e.B))).ToList();
    }

    /// <summary>
    /// An arc piece keeps only its own angular sub-range. A segment piece uses its stored
    /// endpoints.
    /// </summary>
    static PcEl PcElOf(PcPiece pc)=>pc.E.Arc ? PcEl.ArcOf(pc.E.C,pc.E.R,pc.S0,pc.S1) : PcEl.Seg(pc.P0,pc.P1);

    /// <summary>
    /// Shifts t into [s0, s0+2π] and returns it if it does not pass s1, otherwise null. The
    /// returned angle is on the piece's own scale, so it can be passed to ElPt.
    /// </summary>
    static double? AngIn(double t,double s0,double s1)
    {
        while (t<s0) t+=TwoPi;
        while (t>s0+TwoPi) t-=TwoPi;
        return t<=s1+1e-15 ? t : null;
    }

    /// <summary>
    /// u runs from 0 to 1 along the piece's orientation: S0 to S1 when Fwd, otherwise S1 to S0.
    /// </summary>
    static (double,double) PcPt(PcPiece pc,double u)=>ElPt(pc.E, pc.Fwd ? pc.S0+(pc.S1-pc.S0)*u : pc.S1-(pc.S1-pc.S0)*u);

    /// <summary>
    /// Support of a single piece: the larger endpoint projection, raised to C·u+R when an arc
    /// contains the direction of u. That extreme point assumes u is a unit vector, as the axis and
    /// sampled directions passed in are.
    /// </summary>
    static double PcSup(PcPiece pc,(double,double) u)
    {
        double m=Math.Max(pc.P0.Item1*u.Item1+pc.P0.Item2*u.Item2, pc.P1.Item1*u.Item1+pc.P1.Item2*u.Item2);
        // The direction of u taken as an angle about the arc centre marks the arc's extreme point
        // in that direction.
        if (pc.E.Arc && AngIn(Math.Atan2(u.Item2,u.Item1),pc.S0,pc.S1).HasValue)
            m=Math.Max(m,pc.E.C.Item1*u.Item1+pc.E.C.Item2*u.Item2+pc.E.R);
        return m;
    }

    /// <summary>
    /// Box of a piece from its support in the four axis directions.
    /// </summary>
    static (double,double,double,double) PcBox(PcPiece pc)=>(-PcSup(pc,(-1,0)),PcSup(pc,(1,0)),-PcSup(pc,(0,-1)),PcSup(pc,(0,1)));

    /// <summary>
    /// Farthest distance from c to a piece. It starts from the endpoints and adds, for an arc, the
    /// point diametrically beyond the centre as seen from c, when that point's angle lies on the
    /// arc.
    /// </summary>
    static double PcFar(PcPiece pc,(double,double) c)
    {
        double m=Math.Max(Len(Sub(pc.P0,c)),Len(Sub(pc.P1,c)));
        if (pc.E.Arc)
        {
            var d=Sub(pc.E.C,c); double L=Len(d);
            // When c is the centre, every arc point is at distance R, and L+R equals R.
            if (L<1e-15 || AngIn(Math.Atan2(d.Item2,d.Item1),pc.S0,pc.S1).HasValue) m=Math.Max(m,L+pc.E.R);
        }
        return m;
    }

    /// <summary>
    /// Boxes overlap when every side is within slack t of the other box.
    /// </summary>
    static bool BbHit((double,double,double,double) a,(double,double,double,double) b,double t)
        =>a.Item1<=b.Item2+t && b.Item1<=a.Item2+t && a.Item3<=b.Item4+t && b.Item3<=a.Item4+t;

    /// <summary>
    /// Arcs are boxed by their full circle. This can only add pairs to test, never lose a crossing.
    /// </summary>
    static (double,double,double,double) ElBB(PcEl e)=>e.Arc
        ? (e.C.Item1-e.R,e.C.Item1+e.R,e.C.Item2-e.R,e.C.Item2+e.R)
        : (Math.Min(e.A.Item1,e.B.Item1),Math.Max(e.A.Item1,e.B.Item1),Math.Min(e.A.Item2,e.B.Item2),Math.Max(e.A.Item2,e.B.Item2));

    /// <summary>
    /// Per-axis closeness, not Euclidean.
    /// </summary>
    static bool Near2((double,double) a,(double,double) b,double t)=>Math.Abs(a.Item1-b.Item1)<=t && Math.Abs(a.Item2-b.Item2)<=t;

    /// <summary>Strict interior test of p in s.</summary>
    public static bool InS(PcShape s,(double,double) p)
    {
        switch (s.Kind)
        {
            // Strict: points on the rim count as outside.
            case PcKind.Circle: return Len(Sub(p,s.C))<s.R;
            case PcKind.Ann: { double d=Len(Sub(p,s.C)); return d>s.R0 && d<s.R1; }
            // Uses the signed depth, so the rectangle's boundary counts as outside.
            case PcKind.RRect: return SdIn(s,p)>0;
            case PcKind.Poly: return s.Regs.Any(r=>RegIn(r,p));
            // Inside the first operand and not inside the second.
            case PcKind.Dif: return InS(s.DA,p) && !InS(s.DB,p);
            // Even-odd ray cast toward +x over the oriented pieces of the region.
            case PcKind.Reg:
            {
                int hits=0;
                foreach (var pc in s.Pieces)
                {
                    var e=pc.E;
                    if (!e.Arc)
                    {
                        var p0=pc.P0; var p1=pc.P1;
                        // Same straddle-and-intersect test as Pip, applied to one segment piece.
                        if ((p0.Item2>p.Item2)!=(p1.Item2>p.Item2) && p.Item1<p0.Item1+(p.Item2-p0.Item2)*(p1.Item1-p0.Item1)/(p1.Item2-p0.Item2)) hits++;
                    }
                    else
                    {
                        // The horizontal line through p meets the circle at cx ± dx. A line that
                        // misses or only touches the circle (|dy| ≥ R) adds nothing.
                        double dy=p.Item2-e.C.Item2;
                        if (Math.Abs(dy)>=e.R) continue;
                        double dx=Math.Sqrt(e.R*e.R-dy*dy);
                        // Each crossing right of p counts only when its angle lies within the
                        // piece.
                        foreach (double xs in new[]{e.C.Item1-dx,e.C.Item1+dx})
                            if (xs>p.Item1 && AngIn(Math.Atan2(dy,xs-e.C.Item1),pc.S0,pc.S1).HasValue) hits++;
                    }
                }
                // An odd crossing count means inside.
                return (hits&1)==1;
            }
            default: throw new InvalidOperationException($"rx in {s.Kind}");
        }
    }

    /// <summary>Splits the elements at their mutual crossings and keeps the sub-pieces that separate
    /// inside from outside, without duplicates.</summary>
    public static List<PcPiece> Arrange(IReadOnlyList<PcEl> els,Func<(double,double),bool> inside)
    {
        // Elements are assumed non-degenerate, since their lengths scale both the crossing tests
        // and the minimum piece length.
        int n=els.Count;
        var bb=els.Select(ElBB).ToArray();
        var cuts=Enumerable.Range(0,n).Select(_=>new List<double>()).ToArray();
        // Sorting by left box edge allows a sweep. Once a later element starts right of h's right
        // edge, all following ones do too.
        var order=Enumerable.Range(0,n).OrderBy(i=>bb[i].Item1).ToArray();
        for (int g=0;g<n;g++)
        {
            int h=order[g];
            for (int j=g+1;j<n;j++)
            {
                int k=order[j];
                // The scan for h stops at the first element whose box starts beyond h's box (with
                // 1e-9 slack).
                if (bb[k].Item1>bb[h].Item2+1e-9) break;
                // Box-overlapping pairs get their crossing parameters recorded on both elements.
                if (BbHit(bb[h],bb[k],1e-9))
                { cuts[h].AddRange(CrossParams(els[h],els[k])); cuts[k].AddRange(CrossParams(els[k],els[h])); }
            }
        }
        // The grid buckets pieces by midpoint rounded to 1e-6, so duplicates are searched only in
        // nearby cells.
        var pieces=new List<PcPiece>();
        var grid=new Dictionary<(long,long),List<PcPiece>>();
        for (int l=0;l<n;l++)
        {
            var m=els[l];
            // Breakpoints are the range ends plus interior cuts, sorted. Duplicate cuts give
            // zero-length spans, which are skipped below.
            var (r0,r1)=ElRange(m);
            var ts=new List<double>{r0,r1};
            ts.AddRange(cuts[l].Where(t=>t>r0 && t<r1));
            ts.Sort();
            // The scale turns a parameter difference into a length: the radius for arcs, the
            // segment length for segments.
            double scale=m.Arc ? m.R : Len(Sub(m.B,m.A));
            for (int q=0;q+1<ts.Count;q++)
            {
                double r=ts[q], s=ts[q+1];
                // Sub-pieces shorter than 1e-11 are dropped.
                if ((s-r)*scale<1e-11) continue;
                // The midpoint is probed at Off on both sides along the normal. Equal answers mean
                // the piece has the same side of the region on both sides, so it bounds nothing
                // and is skipped.
                double u=(r+s)/2;
                var mid=ElPt(m,u); var nrm=ElNorm(m,u);
                bool plus=inside((mid.Item1+nrm.Item1*Off,mid.Item2+nrm.Item2*Off));
                bool minus=inside((mid.Item1-nrm.Item1*Off,mid.Item2-nrm.Item2*Off));
                if (plus==minus) continue;
                var p0=ElPt(m,r); var p1=ElPt(m,s);
                // Cell key of the midpoint at 1e-6 resolution.
                long kx=(long)Math.Round(mid.Item1*1e6,MidpointRounding.AwayFromZero), ky=(long)Math.Round(mid.Item2*1e6,MidpointRounding.AwayFromZero);
                bool dup=false;
                // The 3×3 neighbouring cells are searched for a piece with the same midpoint and
                // the same endpoints in either order, as happens where two shapes share an edge.
                // Only the first such piece is kept.
                for (int dx=-1;dx<=1 && !dup;dx++)
                    for (int dy=-1;dy<=1 && !dup;dy++)
                        if (grid.TryGetValue((kx+dx,ky+dy),out var list))
                            foreach (var pc in list)
                                if (Near2(pc.M,mid,Off) && ((Near2(pc.P0,p0,Off) && Near2(pc.P1,p1,Off)) || (Near2(pc.P0,p1,Off) && Near2(pc.P1,p0,Off))))
                                { dup=true; break; }
                if (dup) continue;
                // Fwd is set when the inside lies on the minus-normal side. For a segment that is
                // the left of A→B, and for an arc it is the centre side. A forward-traversed piece
                // then keeps the inside on its left, which makes AreaOf positive for a bounded
                // region.
                var piece=new PcPiece(m,r,s,minus,mid,p0,p1);
                if (!grid.TryGetValue((kx,ky),out var cell)) grid[(kx,ky)]=cell=new List<PcPiece>();
                cell.Add(piece);
                pieces.Add(piece);
            }
        }
        return pieces;
    }

    /// <summary>Signed area enclosed by oriented boundary pieces.</summary>
    public static double AreaOf(IReadOnlyList<PcPiece> pcs)
    {
        // Sums the line integral ½∮(x dy − y dx) over the oriented pieces. The result is a true
        // area only when the pieces form closed loops.
        double sum=0;
        foreach (var pc in pcs)
        {
            var e=pc.E; double term;
            // A segment contributes the cross product of its endpoints in travel order.
            if (!e.Arc)
            { var a=pc.Fwd ? pc.P0 : pc.P1; var b=pc.Fwd ? pc.P1 : pc.P0; term=a.Item1*b.Item2-b.Item1*a.Item2; }
            else
            {
                double r=e.R;
                // With x = cx + r cos θ and y = cy + r sin θ, the integrand is r² + r·cx·cos θ +
                // r·cy·sin θ, which integrates to this term over [S0, S1]. Example: a forward full
                // unit circle at the origin gives 2π, so the area is π.
                term=r*r*(pc.S1-pc.S0)+r*(e.C.Item1*(Math.Sin(pc.S1)-Math.Sin(pc.S0))-e.C.Item2*(Math.Cos(pc.S1)-Math.Cos(pc.S0)));
                // A reversed piece is traversed from S1 to S0, so its term changes sign.
                if (!pc.Fwd) term=-term;
            }
            sum+=term/2;
        }
        return sum;
    }

    /// <summary>
    /// With no pieces the support is negative infinity, matching an empty set.
    /// </summary>
    public static double SupportOf(IReadOnlyList<PcPiece> pcs,(double,double) u)
        =>pcs.Count!=0 ? pcs.Max(pc=>PcSup(pc,u)) : double.NegativeInfinity;

    /// <summary>Chains oriented pieces into closed sampled loops (arcs with about n points per full turn).</summary>
    public static List<(double,double)[]> Loops(IReadOnlyList<PcPiece> pcs,int n=96)
    {
        // Samples one piece in its travel direction. Segments give their two ends. Arcs get
        // ceil(n·span/2π) steps, at least 2. Example: n=96 and a quarter arc give 24 steps and 25
        // points.
        List<(double,double)> Sample(PcPiece pc)
        {
            int k=!pc.E.Arc ? 1 : Math.Max(2,(int)Math.Ceiling(n*(pc.S1-pc.S0)/TwoPi));
            var pts=new List<(double,double)>();
            for (int i=0;i<=k;i++) pts.Add(PcPt(pc,(double)i/k));
            return pts;
        }
        // Greedy chaining: start from the first remaining piece and keep appending a piece whose
        // start lies within 1e-7 of the current end. Where several qualify, the first one in the
        // list is taken.
        var rest=pcs.ToList();
        var loops=new List<(double,double)[]>();
        while (rest.Count>0)
        {
            var loop=Sample(rest[0]); rest.RemoveAt(0);
            // The step count is capped at 100000.
            for (int step=0;step<100000;step++)
            {
                var end=loop[loop.Count-1];
                // The start point of each candidate piece is compared with the loop's current end.
                int g=rest.FindIndex(q=>Near2(PcPt(q,0),end,1e-7));
                if (g<0) break;
                loop.AddRange(Sample(rest[g]).Skip(1));
                rest.RemoveAt(g);
            }
            // The repeated closing point is removed, so each loop comes back open.
            if (Near2(loop[0],loop[loop.Count-1],1e-7)) loop.RemoveAt(loop.Count-1);
            // Chains with fewer than three points are discarded.
            if (loop.Count>=3) loops.Add(loop.ToArray());
        }
        return loops;
    }

    /// <summary>
    /// Builds a domain from positive and negative shape lists.
    /// </summary>
    public static PcDomain Dom(IReadOnlyList<PcShape> pos,IReadOnlyList<PcShape> neg)=>new PcDomain(pos,neg);

    /// <summary>Maximum over the domain x of the signed depth into a (−∞ for an empty domain).</summary>
    public static double MaxSd(PcShape a, PcDomain x)
    {
        // An empty domain has no depth.
        if (x.Pieces.Count==0) return double.NegativeInfinity;
        switch (a.Kind)
        {
            // The deepest point of the domain inside a circle is the domain point nearest the
            // centre, so the depth is R minus that distance.
            case PcKind.Circle: return a.R-Dist(x,a.C);
            // When the domain holds the centre, the best depth is the rectangle's depth there,
            // min(Hw,Hh). Otherwise the maximum is searched along each boundary piece.
            case PcKind.RRect: return x.InX(a.C) ? Math.Min(a.Hw,a.Hh) : x.Pieces.Max(pc=>RrMaxOn(a,pc));
            case PcKind.Ann:
            {
                // For each radial interval the domain spans, the radius closest to the mid-radius
                // gives the best depth. Example: R0=1, R1=3 and the interval [2.5,4] give r=2.5
                // and depth min(0.5,1.5)=0.5.
                double mid=(a.R0+a.R1)/2, best=double.NegativeInfinity;
                foreach (var (lo,hi) in Radial(x,a.C))
                { double r=mid<lo ? lo : (mid>hi ? hi : mid); best=Math.Max(best,Math.Min(a.R1-r,r-a.R0)); }
                return best;
            }
            default: throw new InvalidOperationException("rx maxSd "+a.Kind);
        }
    }

    /// <summary>
    /// The separation is the negated maximum depth. It is +∞ for an empty domain.
    /// </summary>
    public static double RxSep(PcShape a,PcDomain x)=>-MaxSd(a,x);

    /// <summary>Maximum signed depth into the rounded rectangle a over one boundary piece, taken over
    /// candidate points: the piece ends, its crossings with the rectangle's axis and diagonal lines,
    /// and the projections of the core corners.</summary>
    static double RrMaxOn(PcShape a,PcPiece pc)
    {
        ((double,double),double) Rot((double,double) n,double c0){ var q=RotV(n,a.A); return (q,c0+q.Item1*a.C.Item1+q.Item2*a.C.Item2); }
        (double,double) Un((double,double) q){ var b=RotV(q,a.A); return (a.C.Item1+b.Item1,a.C.Item2+b.Item2); }
        // Signed depth into the rounded rectangle at a world point.
        double Eval((double,double) p){ var q=ToLoc(a,p); return SdRR(q.Item1,q.Item2,0,0,a.Hw,a.Hh,a.Rr); }
        // nl and ns are the core half-extents, where the corner rounding begins.
        double ang=a.A, nl=a.Hw-a.Rr, ns=a.Hh-a.Rr;
        double s2=Math.Sqrt(2);
        // Candidate lines are stored as (world normal, offset): the core edge lines x=±nl and
        // y=±ns, and the axes x=0 and y=0, all in the local frame. Rot rotates the normal and adds
        // n·C to the offset.
        var cands=new List<((double,double),double)>{Rot((1,0),nl),Rot((1,0),-nl),Rot((0,1),ns),Rot((0,1),-ns),Rot((1,0),0),Rot((0,1),0)};
        // These lines are |x|−|y| = nl−ns in the local frame. Inside the core band the nearest
        // side of the rectangle switches there, since Hw−|x| equals Hh−|y|.
        foreach (var sg in new (double,double)[]{(1,-1),(1,1),(-1,-1),(-1,1)}) cands.Add(Rot((sg.Item1/s2,-sg.Item2/s2),(nl-ns)/s2));
        // The core corners in world coordinates.
        var qc=new (double,double)[]{(nl,ns),(-nl,ns),(nl,-ns),(-nl,-ns)}.Select(Un).ToArray();
        var pts=new List<(double,double)>{pc.P0,pc.P1};
        if (!pc.E.Arc)
        {
            // Segment piece: d is its direction and s its squared length.
            var d=Sub(pc.P1,pc.P0); double s=d.Item1*d.Item1+d.Item2*d.Item2;
            void AddAt(double t){ if (t>0 && t<1) pts.Add((pc.P0.Item1+d.Item1*t, pc.P0.Item2+d.Item2*t)); }
            // Each non-parallel candidate line contributes its crossing with the segment when it
            // falls strictly inside it.
            foreach (var (nn,cc0) in cands){ double den=nn.Item1*d.Item1+nn.Item2*d.Item2; if (Math.Abs(den)>1e-15) AddAt((cc0-nn.Item1*pc.P0.Item1-nn.Item2*pc.P0.Item2)/den); }
            // Each core corner contributes its perpendicular foot on the segment when it falls
            // strictly inside it.
            foreach (var c2 in qc) AddAt(((c2.Item1-pc.P0.Item1)*d.Item1+(c2.Item2-pc.P0.Item2)*d.Item2)/s);
        }
        else
        {
            // Arc piece: candidate angles are kept only inside the piece's range.
            void AddAng(double t){ var tt=AngIn(t,pc.S0,pc.S1); if (tt!=null) pts.Add(ElPt(pc.E,tt.Value)); }
            // Angles aligned with the rectangle's axes.
            foreach (double p0 in new[]{0.0,Math.PI/2,Math.PI,3*Math.PI/2}) AddAng(p0+ang);
            // Crossings of the arc's circle with each candidate line. n·(C + R(cos φ, sin φ)) = c0
            // gives cos(φ−θ) = u, so φ = θ ± acos u whenever |u| ≤ 1.
            foreach (var (n,c0) in cands)
            { double u=(c0-(n.Item1*pc.E.C.Item1+n.Item2*pc.E.C.Item2))/pc.E.R; if (Math.Abs(u)<=1)
              { double th=Math.Atan2(n.Item2,n.Item1), da=Math.Acos(u); AddAng(th+da); AddAng(th-da); } }
            // Directions from the arc centre toward each core corner.
            foreach (var p3 in qc){ var v=Sub(p3,pc.E.C); if (Len(v)>1e-15) AddAng(Math.Atan2(v.Item2,v.Item1)); }
        }
        // The result is the largest depth among the candidate points.
        return pts.Max(p=>Eval(p));
    }

    /// <summary>Distance from c to the domain x (0 when c lies in x).</summary>
    public static double Dist(PcDomain x,(double,double) c)=>x.InX(c) ? 0 : (x.Pieces.Count==0 ? double.PositiveInfinity :
        x.Pieces.Min(pc=>SubNear(pc.E,pc.S0,pc.S1,c).Item2));

    /// <summary>Radial intervals [near,far] of distance from c spanned by the domain: per-piece
    /// near/far distances merged, with gaps filled where the domain contains the gap's midpoint
    /// (probed along +x from c).</summary>
    public static List<(double,double)> Radial(PcDomain x,(double,double) c)
    {
        // For each piece, the nearest and farthest distance from c, sorted by the nearest.
        var raw=x.Pieces.Select(pc=>(d:SubNear(pc.E,pc.S0,pc.S1,c).Item2,far:PcFar(pc,c)))
            .OrderBy(v=>v.d).ToList();
        // Overlapping intervals (within 1e-12) are merged into disjoint ones.
        var arcs=new List<(double,double)>();
        foreach (var (d,far) in raw)
            if (arcs.Count>0 && d<=arcs[^1].Item2+1e-12) arcs[^1]=(arcs[^1].Item1,Math.Max(arcs[^1].Item2,far));
            else arcs.Add((d,far));
        // cur starts at 0, so a gap from c out to the first interval is also tested.
        var muA=new List<(double,double)>();
        double cur=0;
        foreach (var na in arcs)
        {
            // A gap is filled when the point at its mid radius on the +x ray from c lies in the
            // domain. One probe decides the whole gap.
            if (na.Item1>cur+1e-12 && x.InX((c.Item1+(cur+na.Item1)/2,c.Item2)))
                { if (muA.Count>0 && muA[^1].Item2>=cur-1e-12) muA[^1]=(muA[^1].Item1,na.Item1); else muA.Add((cur,na.Item1)); }
            // The interval then joins the last output interval if it touches it, otherwise it
            // starts a new one. Example: c at the centre of a disc domain of radius 5 gives the
            // gap (0,5) filled, then merged into [(0,5)].
            if (muA.Count>0 && na.Item1<=muA[^1].Item2+1e-12) muA[^1]=(muA[^1].Item1,Math.Max(muA[^1].Item2,na.Item2));
            else muA.Add(na);
            cur=na.Item2;
        }
        return muA;
    }

    /// <summary>
    /// A difference is boxed by its first operand.
    /// </summary>
    static (double,double,double,double) ShBox(PcShape s)=>s.Kind==PcKind.Dif ? Box(s.DA) : Box(s);

    /// <summary>Boundary pieces of a ∩ x, with their area and the resulting region.</summary>
    public static PcMeet Meet(PcShape a,PcDomain x)
    {
        // Only domain pieces whose boxes touch a's box take part in the arrangement.
        var ba=ShBox(a);
        var els=Els(a).Concat(x.Pieces.Where(pc=>BbHit(PcBox(pc),ba,1e-9)).Select(PcElOf)).ToList();
        // With the inside test "in a and in x", the kept pieces bound the intersection, oriented
        // with it on their left.
        var pcs=Arrange(els,p=>InS(a,p) && x.InX(p));
        // The area comes from the oriented pieces, and the pieces also form a piece-region shape.
        return new PcMeet(pcs, AreaOf(pcs), PcShape.Reg(pcs));
    }

    /// <summary>True when no part of a lies outside the domain x.</summary>
    public static bool Within(PcShape a,PcDomain x)
    {
        // Same element set as Meet, but the inside test is "in a and not in x".
        var ba=ShBox(a);
        var pcs=Arrange(Els(a).Concat(x.Pieces.Where(pc=>BbHit(PcBox(pc),ba,1e-9)).Select(PcElOf)).ToList(),
            p=>InS(a,p) && !x.InX(p));
        // No boundary pieces means the part of a outside x is empty, up to the Off probe and the
        // length tolerances in Arrange.
        return pcs.Count==0;
    }

// ---------------- adaptive two-sided bounds ----------------

    /// <summary>Adaptive bracket of the minimum and maximum of f over the parameter box dims. The
    /// center and, for up to six active dimensions, all corners are evaluated; then the box with the
    /// largest Lipschitz bound gap is trisected along its widest weighted dimension until both
    /// bounds are within tolerance, the evaluation budget is spent, or (with sign) the sign is decided.</summary>
    public static PcRange CertRange(Func<double[],double> f, IReadOnlyList<PcDim> dims,
        int budget=3000, double tol=1e-9, bool sign=false, CancellationToken token=default)
    {
        // Only dimensions with positive width are split or varied. The others stay at their
        // midpoint.
        var act=Enumerable.Range(0,dims.Count).Where(i=>dims[i].Hi-dims[i].Lo>1e-15).ToArray();
        int n=0; // model evaluations
        double[] lo=dims.Select(d=>d.Lo).ToArray(), hi=dims.Select(d=>d.Hi).ToArray();
        static double[] Mid(double[] a,double[] b)=>a.Select((v,i)=>(v+b[i])/2).ToArray();
        // Each evaluation is counted and checks for cancellation first.
        double ev(double[] x){ n++; token.ThrowIfCancellationRequested(); return f(x); }
        // Values with |v| > 1e-3 use a fixed absolute tolerance of 2e-5. Smaller values use tol.
        double tolOf(double v)=>Math.Abs(v)>1e-3 ? 2e-5 : tol;
        double[] center0=Mid(lo,hi); double cR=ev(center0);
        // With no active dimensions f is sampled once, and the centre value is returned as all
        // four bounds with both flags set.
        if (act.Length==0) return new PcRange(cR,cR,cR,cR,center0,center0,n,true,true);
        // Each box carries f(centre) ± Σ L_i·halfwidth_i. This bounds f over the box when each L_i
        // bounds f's rate of change in dimension i.
        double hd0=act.Sum(i=>dims[i].L*(hi[i]-lo[i])/2);
        // Box tuple: low corner, high corner, centre, centre value, bound radius.
        var boxes=new List<(double[],double[],double[],double,double)>{(lo,hi,center0,cR,hd0)};
        var bMin=(cR,center0); var bMax=(cR,center0);
        // For up to six active dimensions, all 2^k corners are evaluated, at most 64. Bit j of
        // mask picks hi or lo in active dimension j. Example: k=2 gives (lo,lo), (hi,lo), (lo,hi),
        // (hi,hi). Corners only improve the observed extremes and add no boxes.
        if (act.Length<=6)
            for (int mask=0;mask<(1<<act.Length);mask++)
            { var cand=(double[])center0.Clone(); for (int j=0;j<act.Length;j++) cand[act[j]]=((mask>>j)&1)==1?hi[act[j]]:lo[act[j]];
              double v=ev(cand); if (v<bMin.Item1) bMin=(v,cand); if (v>bMax.Item1) bMax=(v,cand); }
        // Each pass evaluates two new centres, so the count can end slightly above the budget.
        while (n<budget)
        {
            // Finds the box with the lowest lower bound and the box with the highest upper bound.
            int iMn=0,iMx=0;
            for (int k=0;k<boxes.Count;k++)
            { if (boxes[k].Item4-boxes[k].Item5<boxes[iMn].Item4-boxes[iMn].Item5) iMn=k;
              if (boxes[k].Item4+boxes[k].Item5>boxes[iMx].Item4+boxes[iMx].Item5) iMx=k; }
            // The gaps measure how far the proven bounds lie beyond the best values actually
            // observed.
            double gapBelow=bMin.Item1-(boxes[iMn].Item4-boxes[iMn].Item5);
            double gapAbove=(boxes[iMx].Item4+boxes[iMx].Item5)-bMax.Item1;
            double tolB=tolOf(bMin.Item1), tolA=tolOf(bMax.Item1);
            // Stops when both gaps are within tolerance. With sign it also stops once the sign is
            // settled: every lower bound is above 1e-7, every upper bound is below −1e-7, or
            // observed values fall on both sides of −1e-7.
            if ((gapBelow<=tolB && gapAbove<=tolA) || (sign && (boxes[iMn].Item4-boxes[iMn].Item5>1e-7 || boxes[iMx].Item4+boxes[iMx].Item5<-1e-7 || (bMin.Item1<-1e-7 && bMax.Item1>=-1e-7)))) break;
            // The side whose gap exceeds its tolerance by more is refined.
            int bestI=(gapBelow-tolB)>=(gapAbove-tolA) ? iMn : iMx;
            var b=boxes[bestI]; boxes.RemoveAt(bestI);
            // Splits along the dimension with the largest L·width. A zero L counts as 1e-9, so
            // that dimension can still be chosen once others shrink.
            int d=act[0]; double md=-1;
            foreach (int a in act)
            { double w=(dims[a].L==0?1e-9:dims[a].L)*(b.Item2[a]-b.Item1[a]); if (w>md){md=w;d=a;} }
            // Trisection into three equal slabs along that dimension.
            double span=(b.Item2[d]-b.Item1[d])/3;
            for (int j=0;j<3;j++)
            {
                var sl=(double[])b.Item1.Clone(); var sh=(double[])b.Item2.Clone();
                sl[d]=b.Item1[d]+j*span; sh[d]=b.Item1[d]+(j+1)*span;
                var center=Mid(sl,sh);
                // The middle slab has the parent's centre, so only the two outer slabs cost an
                // evaluation.
                double cv = j==1 ? b.Item4 : ev(center); // the middle slab shares the parent's center
                if (cv<bMin.Item1) bMin=(cv,center); if (cv>bMax.Item1) bMax=(cv,center);
                // Each child box gets its own smaller bound radius.
                boxes.Add((sl,sh,center,cv,act.Sum(i=>dims[i].L*(sh[i]-sl[i])/2)));
            }
        }
        // Final bounds over all remaining boxes.
        double lower=boxes.Min(bx=>bx.Item4-bx.Item5), upper=boxes.Max(bx=>bx.Item4+bx.Item5);
        // The outer bounds are widened to include the observed extremes if needed. The last flag
        // reports whether both gaps ended within tolerance.
        return new PcRange(Math.Min(lower,bMin.Item1),bMin.Item1,bMax.Item1,Math.Max(upper,bMax.Item1),bMin.Item2,bMax.Item2,n,
            false,bMin.Item1-lower<=tolOf(bMin.Item1) && upper-bMax.Item1<=tolOf(bMax.Item1));
    }

    /// <summary>Classifies a bracket of signed distances as hit, clear, touch, contact, mixed or undecided.</summary>
    public static string RangeClass(double minLB,double minUB,double maxLB,double maxUB){
        // Brackets of signed distances: every value below −1e-7 is "hit", every value above 1e-7
        // is "clear".
        if (maxUB<-1e-7) return "hit"; if (minLB>1e-7) return "clear";
        // Everything inside the ±1e-7 band is "touch".
        if (minLB>=-1e-7 && maxUB<=1e-7) return "touch";
        // No value below the band, but some may lie above it: "contact".
        if (minLB>=-1e-7) return "contact";
        // A value proved below the band and a value observed at or above it give "mixed". Anything
        // else is "undecided".
        return (minUB<-1e-7 && maxLB>=-1e-7) ? "mixed" : "undecided";
    }
    /// <summary>
    /// Same classification read from a PcRange.
    /// </summary>
    public static string RangeClass(PcRange r)=>RangeClass(r.MinLB,r.MinUB,r.MaxLB,r.MaxUB);

    /// <summary>Regular n-gon around c; with outward it circumscribes the circle of radius r.</summary>
    static (double,double)[] Ngon((double,double) c,double r,bool outward,int n)
    { double rr=outward? r/Math.Cos(Math.PI/n) : r;
      // When outward is set, the vertex radius r/cos(π/n) puts the edge midpoints on the circle,
      // so the polygon contains it. Example: n=4 and r=1 give √2. Vertex 0 sits at angle 0, and
      // the vertices run counter-clockwise.
      var p=new (double,double)[n]; for (int i=0;i<n;i++){double th=TwoPi*i/n; p[i]=(c.Item1+rr*Math.Cos(th),c.Item2+rr*Math.Sin(th));} return p; }

    /// <summary>Polygonal boundary rings of s with about n segments per full circle; asVoid enlarges
    /// the curved parts so that the polygon covers the shape.</summary>
    public static List<(double X,double Y)[]> Rings(PcShape s,bool asVoid,int n=128)
    {
        switch (s.Kind)
        {
            // Piece regions are chained into loops.
            case PcKind.Reg: return Loops(s.Pieces,n);
            case PcKind.Circle: return new(){Ngon(s.C,s.R,asVoid,n)};
            // The inner ring is reversed to clockwise and uses the opposite flag. With asVoid the
            // outer polygon circumscribes and the hole polygon is inscribed, so the ring covers
            // the whole annulus.
            case PcKind.Ann: return new(){Ngon(s.C,s.R1,asVoid,n),Enumerable.Reverse(Ngon(s.C,s.R0,!asVoid,n)).ToArray()};
            case PcKind.RRect:
            {
                // Each corner gets round(n/8) steps, at least 3. Example: n=128 gives 16.
                int seg=Math.Max(3,(int)Math.Round(n/8.0,MidpointRounding.AwayFromZero));
                double lx=s.Hw-s.Rr, ly=s.Hh-s.Rr;
                List<(double,double)> ring;
                if (s.Rr<=1e-12) ring=new(){(-s.Hw,-s.Hh),(s.Hw,-s.Hh),(s.Hw,s.Hh),(-s.Hw,s.Hh)};
                else
                {
                    // When asVoid is set, the interior samples of each corner move out to
                    // Rr/cos(π/(4·seg)), pushing the chords outward. Corner endpoints stay at Rr
                    // below so they meet the straight sides.
                    double rOut=asVoid ? s.Rr/Math.Cos(Math.PI/4/seg) : s.Rr;
                    var pts=new List<(double,double)>();
                    // Each corner is sampled counter-clockwise about its core corner, starting at
                    // the listed angle.
                    foreach (var (ox,oy,start) in new[]{(lx,-ly,-Math.PI/2),(lx,ly,0.0),(-lx,ly,Math.PI/2),(-lx,-ly,Math.PI)})
                        for (int t=0;t<=seg;t++)
                        { double th=start+Math.PI/2*t/seg; double r=t==0 || t==seg ? s.Rr : rOut; pts.Add((ox+r*Math.Cos(th),oy+r*Math.Sin(th))); }
                    // CleanPoly removes the coinciding points where adjacent corners meet, as
                    // happens when lx or ly is 0.
                    ring=CleanPoly(pts);
                }
                // Rotated by A and moved to the centre.
                return new(){ring.Select(q=>{var k=RotV(q,s.A); return (s.C.Item1+k.Item1,s.C.Item2+k.Item2);}).ToArray()};
            }
            // Polygon rings come back as stored, outer rings followed by their holes.
            case PcKind.Poly: return s.Regs.SelectMany(r=>new[]{r.Outer}.Concat(r.Holes)).ToList();
            // Other kinds, such as differences, give no rings.
            default: return new();
        }
    }

    /// <summary>Boundary rings at mesh resolution (128 segments per circle); axis-aligned rounded
    /// rectangles use 12 segments per corner.</summary>
    public static List<(double,double)[]> MeshRings(PcShape s,bool asVoid)
    {
        // Fixed mesh resolution of 128.
        const int n=128;
        switch (s.Kind)
        {
            case PcKind.Circle: return new(){Ngon(s.C,s.R,asVoid,n)};
            case PcKind.Ann: return new(){Ngon(s.C,s.R1,asVoid,n),Enumerable.Reverse(Ngon(s.C,s.R0,!asVoid,n)).ToArray()};
            case PcKind.RRect:
                // An axis-aligned rounded rectangle is built directly in world coordinates with 12
                // steps per corner. The radius is clamped, and asVoid does not enlarge it.
                if (Math.Abs(s.A)<1e-15){
                    double cx=s.C.Item1,cy=s.C.Item2; double rb=Math.Max(0,Math.Min(s.Rr,Math.Min(s.Hw,s.Hh))); double hw=s.Hw-rb,hd=s.Hh-rb;
                    // A zero radius gives the plain four-corner rectangle.
                    if (rb<=0) return new(){new (double,double)[]{(cx-s.Hw,cy-s.Hh),(cx+s.Hw,cy-s.Hh),(cx+s.Hw,cy+s.Hh),(cx-s.Hw,cy+s.Hh)}};
                    int B=12; var poly=new List<(double,double)>();
                    foreach (var (ox,oy,start) in new[]{(cx+hw,cy-hd,-Math.PI/2),(cx+hw,cy+hd,0.0),(cx-hw,cy+hd,Math.PI/2),(cx-hw,cy-hd,Math.PI)})
                        for (int j=0;j<=B;j++){ double th=start+Math.PI/2*j/B; poly.Add((ox+rb*Math.Cos(th), oy+rb*Math.Sin(th))); }
                    return new(){CleanPoly(poly).ToArray()};
                }
                // Rotated rectangles go through Rings at the same resolution.
                return Rings(s,asVoid,n);
            case PcKind.Reg: return Loops(s.Pieces,n);
            case PcKind.Poly: return s.Regs.SelectMany(r=>new[]{r.Outer}.Concat(r.Holes)).ToList();
        }
        // Remaining kinds take the Rings path, which returns nothing for differences.
        return Rings(s,asVoid,n);
    }

    // ---------------- polygon separation ----------------

    static double Cross((double,double) o,(double,double) a,(double,double) b)=>(a.Item1-o.Item1)*(b.Item2-o.Item2)-(a.Item2-o.Item2)*(b.Item1-o.Item1);
    /// <summary>
    /// True only for a proper crossing, with each segment's endpoints strictly on opposite sides of
    /// the other. Touching or collinear overlap returns false.
    /// </summary>
    static bool SegX((double,double) a,(double,double) b,(double,double) c,(double,double) d)
    {
        double d1=Cross(c,d,a),d2=Cross(c,d,b),d3=Cross(a,b,c),d4=Cross(a,b,d);
        return ((d1>0 && d2<0)||(d1<0 && d2>0)) && ((d3>0 && d4<0)||(d3<0 && d4>0));
    }
    static double SegD((double,double) a,(double,double) b,(double,double) c,(double,double) d)
    {
        // Crossing segments have distance 0. Otherwise the minimum lies at an endpoint of one of
        // them.
        if (SegX(a,b,c,d)) return 0;
        // Minimum of the four endpoint-to-segment distances.
        return Math.Min(Math.Min(DistToSeg(a,c,d),DistToSeg(b,c,d)),Math.Min(DistToSeg(c,a,b),DistToSeg(d,a,b)));
    }
    /// <summary>
    /// Closed rings: every edge pair of p and q is compared, so the cost is |p|·|q| distance tests.
    /// </summary>
    static double LoopD((double,double)[] p,(double,double)[] q)
    { double m=double.PositiveInfinity;
      for (int i=0;i<p.Length;i++) for (int j=0;j<q.Length;j++) m=Math.Min(m,SegD(p[i],p[(i+1)%p.Length],q[j],q[(j+1)%q.Length]));
      return m; }

    /// <summary>Separation of two convex polygons over both edge-normal families: the exact polygon
    /// distance when a separating axis exists, else the (non-positive) best axis overlap.</summary>
    static double ConvSep((double,double)[] p,(double,double)[] q)
    {
        // g collects the largest separation along the edge normals of both polygons.
        double g=double.NegativeInfinity;
        foreach (var n in new[]{p,q})
            for (int i=0;i<n.Length;i++)
            {
                // Each edge's right-hand normal, normalised. Zero-length edges are skipped.
                var e=Sub(n[(i+1)%n.Length],n[i]); var u=new double[]{e.Item2,-e.Item1}; double L=Math.Sqrt(u[0]*u[0]+u[1]*u[1]);
                if (L<1e-15) continue; u[0]/=L; u[1]/=L;
                double pmin=p.Min(v=>v.Item1*u[0]+v.Item2*u[1]), pmax=p.Max(v=>v.Item1*u[0]+v.Item2*u[1]),
                       qmin=q.Min(v=>v.Item1*u[0]+v.Item2*u[1]), qmax=q.Max(v=>v.Item1*u[0]+v.Item2*u[1]);
                // The gap along this axis is positive when the projections are disjoint and
                // negative by the overlap otherwise.
                g=Math.Max(g,Math.Max(qmin-pmax,pmin-qmax));
            }
        // A positive g proves the polygons are disjoint, and LoopD then gives their exact
        // distance. Example: [0,1]² and [2,3]×[0,1] give g=1 and distance 1.
        return g>0 ? LoopD(p,q) : g;
    }

    /// <summary>Signed distance of p into the convex polygon q: positive inside, else minus the distance to its boundary.</summary>
    static double SdConv((double,double)[] q,(double,double) p)
    {
        // Cross(a,b,p)/L is p's signed distance to the edge line, positive on the left. For a
        // counter-clockwise convex polygon, the minimum over edges is the depth inside.
        double g=double.PositiveInfinity, dA=double.PositiveInfinity;
        for (int n=0;n<q.Length;n++)
        { var a=q[n]; var b=q[(n+1)%q.Length]; double L=Len(Sub(b,a)); if (L<1e-15) continue; g=Math.Min(g,Cross(a,b,p)/L); }
        // A non-negative minimum means p is inside or on the boundary.
        if (g>=0) return g;
        // Outside, the distance is measured to the nearest edge and returned negated.
        for (int n=0;n<q.Length;n++) dA=Math.Min(dA,DistToSeg(p,q[n],q[(n+1)%q.Length]));
        return -dA;
    }

    /// <summary>
    /// Clearance between a polygon region and a convex counter-clockwise polygon, with an overlap
    /// flag.
    /// </summary>
    static (double dist, bool gap) RegConvSep(PcPolyRegion r,(double,double)[] q)
    {
        var loops=new[]{r.Outer}.Concat(r.Holes).ToList();
        bool anyIn=false; double viol=0;
        // A vertex of q inside the region is overlap, with depth equal to its distance to the
        // region's boundary.
        foreach (var V in q) if (RegIn(r,V)) { anyIn=true; viol=Math.Max(viol,RegBd(r,V)); }
        // A region vertex inside q is overlap too, with depth measured by SdConv.
        foreach (var L in loops) foreach (var p in L) { double sd=SdConv(q,p); if (sd>0){ anyIn=true; viol=Math.Max(viol,sd); } }
        // Without vertex containment, any proper edge crossing still signals overlap.
        if (!anyIn)
            foreach (var L in loops)
                for (int i=0;i<L.Length && !anyIn;i++)
                    for (int j=0;j<q.Length;j++) if (SegX(L[i],L[(i+1)%L.Length],q[j],q[(j+1)%q.Length])) { anyIn=true; break; }
        // Overlap returns the negated depth, at least 1e-6 in size, so a crossing with no measured
        // depth still reads as negative. Otherwise it returns the smallest ring-to-polygon
        // distance.
        return anyIn ? (-Math.Max(viol,1e-6),true) : (loops.Min(L=>LoopD(L,q)),false);
    }

    // SepX ordinal Circle<Ann<RRect<others
    static int Ord(PcKind k)=>k switch { PcKind.Circle=>0, PcKind.Ann=>1, PcKind.RRect=>2, _=>3 };

    /// <summary>Pair separation with an overlap flag (Sep = .Item1).</summary>
    public static (double dist, bool gap) SepX(PcShape a,PcShape b)
    {
        // Orders the pair so each unordered kind pair needs only one case.
        if (Ord(a.Kind)>Ord(b.Kind)) (a,b)=(b,a);
        switch ((a.Kind,b.Kind))
        {
            case (PcKind.Circle,PcKind.Circle): return (Len(Sub(a.C,b.C))-a.R-b.R,false);
            // The circle may also sit inside the hole, where R0 − (D + r) is positive. Example:
            // R0=3, R1=5 and a unit circle at the annulus centre give max(−6, 2) = 2.
            case (PcKind.Circle,PcKind.Ann): {double D=Len(Sub(a.C,b.C)); return (Math.Max(D-a.R-b.R1,b.R0-(D+a.R)),false);}
            case (PcKind.Circle,PcKind.RRect): return (-SdIn(b,a.C)-a.R,false);
            // Either annulus may sit inside the other's hole, so three gaps are compared.
            case (PcKind.Ann,PcKind.Ann): {double D=Len(Sub(a.C,b.C)); return (Math.Max(Math.Max(D-a.R1-b.R1,b.R0-(D+a.R1)),a.R0-(D+b.R1)),false);}
            // The rectangle lies wholly in the hole when its farthest point from the annulus
            // centre is within R0.
            case (PcKind.Ann,PcKind.RRect): return (Math.Max(-SdIn(b,a.C)-a.R1,a.R0-MaxDist(b,a.C)),false);
            // The cores are separated and both corner radii are subtracted, since each rounded
            // rectangle is its core grown by Rr.
            case (PcKind.RRect,PcKind.RRect): return (ConvSep(Core(a),Core(b))-a.Rr-b.Rr,false);
        }
        // A polygon is handled one region at a time, and the smallest separation is kept along
        // with its flag.
        if (b.Kind==PcKind.Poly)
        {
            var best=(dist:double.PositiveInfinity,gap:false);
            // Each region is wrapped as a one-region polygon shape so SdIn and MaxDist can be
            // applied to it.
            foreach (var r in b.Regs){ var br=PcShape.Poly(new[]{r});
                (double dist,bool gap) cur;
                switch (a.Kind)
                {
                    case PcKind.Circle: cur=(-SdIn(br,a.C)-a.R,false); break;
                    case PcKind.Ann: cur=(Math.Max(-SdIn(br,a.C)-a.R1,a.R0-MaxDist(br,a.C)),false); break;
                    // The core's clearance to the region, reduced by the corner radius.
                    case PcKind.RRect: {var s=RegConvSep(r,Core(a)); cur=(s.dist-a.Rr, s.gap); break;}
                    // Two polygons, or a polygon against a piece region or difference, throw.
                    default: throw new InvalidOperationException("poly-poly sep not supported");
                }
                if (cur.dist<best.dist) best=cur; }
            return best;
        }
        // Pairs not covered above throw.
        throw new InvalidOperationException($"sep {a.Kind}-{b.Kind}");
    }
    /// <summary>
    /// Separation only, without the overlap flag.
    /// </summary>
    public static double Sep(PcShape a,PcShape b)=>SepX(a,b).Item1;

    /// <summary>Clearance of a inside y: how far a stays within y (negative where it leaves y).</summary>
    public static (double dist, bool isGap) ClX(PcShape a,PcShape y)
    {
        // Circles and rounded rectangles are treated as convex containers. Only annuli are handled
        // among the others.
        bool convexY=y.Kind==PcKind.Circle || y.Kind==PcKind.RRect;
        switch (a.Kind)
        {
            case PcKind.Circle:
                return (SdIn(y,a.C)-a.R,false);
            case PcKind.Ann:
                // Inside a convex container only the annulus's outer circle matters.
                if (convexY) return (SdIn(y,a.C)-a.R1,false);
                // The outer rims are compared, and the distance from y's centre to a must clear
                // y's hole.
                if (y.Kind==PcKind.Ann) return (Math.Min(y.R1-Len(Sub(a.C,y.C))-a.R1, MinDist(a,y.C)-y.R0),false);
                break;
            case PcKind.RRect:
            {
                var core=Core(a);
                // For a convex container, the least depth over the core is reached at a core
                // corner, minus the corner radius.
                if (convexY) return (core.Min(v=>SdIn(y,v))-a.Rr,false);
                // The farthest core corner is checked against R1, and the core's distance to y's
                // centre minus Rr is checked against R0.
                if (y.Kind==PcKind.Ann) return (Math.Min(core.Min(v=>y.R1-Len(Sub(v,y.C)))-a.Rr, DCore(a,y.C)-a.Rr-y.R0),false);
                break;
            }
            case PcKind.Poly:
            {
                var pts=a.Regs.SelectMany(r=>r.Outer).ToArray();
                // Only the outer-ring vertices are checked.
                if (convexY) return (pts.Min(p=>SdIn(y,p)),false);
                // The vertices are checked against R1 and the polygon's distance to y's centre
                // against R0.
                if (y.Kind==PcKind.Ann) return (Math.Min(pts.Min(p=>y.R1-Len(Sub(p,y.C))), MinDist(a,y.C)-y.R0),false);
                break;
            }
        }
        // Other pairings throw.
        throw new InvalidOperationException($"cl {a.Kind}-{y.Kind}");
    }

    /// <summary>Clearance of a inside y (see ClX).</summary>
    public static double Cl(PcShape a,PcShape y) => ClX(a,y).Item1;

    /// <summary>Smallest support margin of the pieces around q: for a single circle, annulus or rounded
    /// rectangle the exact signed distance with its outward direction; otherwise the minimum over
    /// directions u of max support − u·q, sampled at 2048 directions and refined by golden-section
    /// search around the six lowest local minima. Null for no pieces.</summary>
    public static (double margin,(double,double) dir,bool exact)? HullMargin(IReadOnlyList<PcShape> pieces,(double,double) q)
    {
        // No pieces means no margin.
        if (pieces.Count==0) return null;
        // A single circle, annulus or rounded rectangle is answered exactly.
        if (pieces.Count==1 && pieces[0].Kind is PcKind.Circle or PcKind.Ann or PcKind.RRect)
        {
            // An annulus is replaced by its outer disc, since the hole does not change the outer
            // margin.
            var single=pieces[0].Kind==PcKind.Ann ? PcShape.Circle(pieces[0].C,pieces[0].R1) : pieces[0];
            double sd=SdIn(single,q); var d=Sub(q,single.C); double m=Len(d);
            // The direction runs from the shape centre to q, falling back to (1,0) at the centre
            // itself.
            return (sd, m>1e-12 ? (d.Item1/m,d.Item2/m) : (1.0,0.0), true);
        }
        // For a convex hull, the minimum over unit directions of h(u) − u·q is q's depth inside
        // the hull, or minus its distance outside.
        const int N=2048;
        // The hull's support is the largest support among the pieces.
        double Gap(double t){ var u=(Math.Cos(t),Math.Sin(t)); return pieces.Max(s=>Support(s,u))-u.Item1*q.Item1-u.Item2*q.Item2; }
        var v=new double[N];
        for (int i=0;i<N;i++) v[i]=Gap(TwoPi*i/N);
        // Local minima on the circular sample. A flat run can mark several neighbours.
        var minima=new List<int>();
        for (int i=0;i<N;i++)
        { double prev=v[(i+N-1)%N], cur=v[i], next=v[(i+1)%N]; if (cur<=prev && cur<=next) minima.Add(i); }
        // Ascending by value, so the lowest minima come first.
        minima.Sort((i,j)=>v[i].CompareTo(v[j]));
        // The best sampled value and its angle seed the result.
        double best=v.Min(), bestT=TwoPi*Array.IndexOf(v,best)/N;
        // g ≈ 0.618 is the golden-section ratio.
        double step=TwoPi/N, g=(Math.Sqrt(5)-1)/2;
        // Golden-section search over ±one sample step around each of the six lowest minima.
        foreach (int k in minima.Take(6))
        {
            double lo=TwoPi*k/N-step, hi=TwoPi*k/N+step;
            double x1=hi-g*(hi-lo), x2=lo+g*(hi-lo), f1=Gap(x1), f2=Gap(x2);
            // Each of the 80 iterations shrinks the bracket by g and costs one new evaluation.
            for (int it=0;it<80;it++)
            {
                if (f1<f2){ hi=x2; x2=x1; f2=f1; x1=hi-g*(hi-lo); f1=Gap(x1); }
                else { lo=x1; x1=x2; f1=f2; x2=lo+g*(hi-lo); f2=Gap(x2); }
            }
            double fm=Math.Min(f1,f2);
            if (fm<best){ best=fm; bestT=f1<f2 ? x1 : x2; }
        }
        // The sampled margin is marked as not exact.
        return (best,(Math.Cos(bestT),Math.Sin(bestT)),false);
    }

    /// <summary>Convex hull (counter-clockwise) of the pieces' outlines.</summary>
    public static (double,double)[] HullPts(IReadOnlyList<PcShape> pieces)
    {
        // Gathers outline points from all pieces before building one hull.
        var pts=new List<(double,double)>();
        foreach (var s in pieces)
        {
            // Polygons contribute their outer vertices, since holes cannot reach the hull.
            if (s.Kind==PcKind.Poly) { foreach (var r in s.Regs) pts.AddRange(r.Outer); continue; }
            // Piece regions contribute every sampled loop at 720 steps per turn.
            if (s.Kind==PcKind.Reg) { foreach (var ring in Rings(s,false,720)) pts.AddRange(ring); continue; }
            // Other kinds contribute their first ring, the outer one for annuli, unenlarged at
            // resolution 720.
            pts.AddRange(Rings(s,false,720)[0]);
        }
        // Sorted by x, then y, for the monotone chain.
        pts.Sort((a,b)=>a.Item1!=b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
        // Fewer than three points are returned as sorted.
        if (pts.Count<3) return pts.ToArray();
        var lower=new List<(double,double)>(); var upper=new List<(double,double)>();
        // Lower chain: a non-left turn (cross ≤ 0) pops the previous point, so collinear points
        // are dropped and the chain stays counter-clockwise.
        foreach (var p in pts)
        {
            while (lower.Count>=2 && Cross(lower[lower.Count-2],lower[lower.Count-1],p)<=0) lower.RemoveAt(lower.Count-1);
            lower.Add(p);
        }
        for (int i=pts.Count-1;i>=0;i--)
        {
            var p=pts[i];
            while (upper.Count>=2 && Cross(upper[upper.Count-2],upper[upper.Count-1],p)<=0) upper.RemoveAt(upper.Count-1);
            upper.Add(p);
        }
        // Each chain's last point is the first point of the other chain, so both are removed
        // before joining.
        upper.RemoveAt(upper.Count-1);
        lower.RemoveAt(lower.Count-1);
        return lower.Concat(upper).ToArray();
    }
}
