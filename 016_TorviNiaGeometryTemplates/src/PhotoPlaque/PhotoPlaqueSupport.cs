namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// Geometric feasibility, support, and solidity helpers for the Photo Plaque
/// seven-solid candidate search.
/// </summary>
public static class PhotoPlaqueSupport
{
    public const double Rad = Math.PI / 180;

    /// <summary>Returns the strict convex hull in counter-clockwise order, without duplicated start/end points.</summary>
    public static List<PhotoPlaqueVec2> Hull(IEnumerable<PhotoPlaqueVec2> pts)
    {
        var p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        static double cr(PhotoPlaqueVec2 o, PhotoPlaqueVec2 a, PhotoPlaqueVec2 b)
            => (a.X-o.X)*(b.Y-o.Y)-(a.Y-o.Y)*(b.X-o.X);
        // With fewer than three points the sorted input is returned as is, duplicates included.
        if (p.Count < 3) return p;
        var lower = new List<PhotoPlaqueVec2>();
        var upper = new List<PhotoPlaqueVec2>();
        foreach (var q in p)
        {
            while (lower.Count >= 2 && cr(lower[^2], lower[^1], q) <= 0) lower.RemoveAt(lower.Count - 1);
            lower.Add(q);
        }
        for (var i = p.Count - 1; i >= 0; i--)
        {
            var q = p[i];
            while (upper.Count >= 2 && cr(upper[^2], upper[^1], q) <= 0) upper.RemoveAt(upper.Count - 1);
            upper.Add(q);
        }
        // Each chain ends on the point that starts the other, so one end is dropped from each
        // before joining to avoid duplicates.
        upper.RemoveAt(upper.Count - 1);
        lower.RemoveAt(lower.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>
    /// Positive if q is inside a counter-clockwise convex polygon, negative by
    /// distance outside.
    /// </summary>
    public static double SignedDepth(PhotoPlaqueVec2 q, IReadOnlyList<PhotoPlaqueVec2> p)
    {
        ArgumentNullException.ThrowIfNull(p);
        // Fewer than three vertices bound no area, so every point counts as outside.
        if (p.Count < 3) return double.NegativeInfinity;
        var d = double.PositiveInfinity;
        var outside = false;
        for (var i=0;i<p.Count;i++)
        {
            var a = p[i]; var b = p[(i+1)%p.Count];
            var ex = b.X-a.X; var ey = b.Y-a.Y; var el = Hypot(ex,ey);
            // Edges shorter than 1e-15 are skipped so repeated vertices do not divide by zero.
            if (el<1e-15) continue;
            var s = (ex*(q.Y-a.Y)-ey*(q.X-a.X))/el;
            if (s < 0) outside = true;
            d = Math.Min(d, s);
        }
        // When no edge puts the point outside, the smallest edge distance is the inward depth;
        // otherwise the true distance to the boundary is used, as edge lines alone would
        // understate it near corners.
        if (!outside) return d;
        var dist = double.PositiveInfinity;
        for (var i=0;i<p.Count;i++) dist = Math.Min(dist, DistanceToSegment(q,p[i],p[(i+1)%p.Count]));
        return -dist;
    }

    /// <summary>Euclidean distance from a point to a finite segment.</summary>
    public static double DistanceToSegment(PhotoPlaqueVec2 q,PhotoPlaqueVec2 a,PhotoPlaqueVec2 b)
    {
        var vx=b.X-a.X; var vy=b.Y-a.Y; var den=vx*vx+vy*vy;
        // A zero-length segment clamps to its start point.
        var t = den>0 ? ((q.X-a.X)*vx+(q.Y-a.Y)*vy)/den : 0;
        t = Math.Max(0,Math.Min(1,t));
        return Hypot(q.X-a.X-t*vx,q.Y-a.Y-t*vy);
    }

    internal static double Hypot(double x,double y) => double.Hypot(x, y);

    /// <summary>Returns the four rectangle corners after a translation plus a rotation about Z.</summary>
    public static List<PhotoPlaqueVec2> RotatedRect(double cx,double cz,double w,double d,double th)
    {
        var c=Math.Cos(th); var s=Math.Sin(th);
        return new[]{new PhotoPlaqueVec2(-w/2,-d/2),new PhotoPlaqueVec2(w/2,-d/2),new PhotoPlaqueVec2(w/2,d/2),new PhotoPlaqueVec2(-w/2,d/2)}
            .Select(v=>new PhotoPlaqueVec2(cx+v.X*c-v.Y*s,cz+v.X*s+v.Y*c)).ToList();
    }

    /// <summary>Separating-axis depth for convex polygons (minimum exact edge normal overlap).</summary>
    public static double SatDepth(IReadOnlyList<PhotoPlaqueVec2> a, IReadOnlyList<PhotoPlaqueVec2> b)
    {
        ArgumentNullException.ThrowIfNull(a); ArgumentNullException.ThrowIfNull(b);
        var m = double.PositiveInfinity;
        foreach (var poly in new[]{a,b}) for (var i=0;i<poly.Count;i++)
        {
            var p=poly[i]; var q=poly[(i+1)%poly.Count];
            // The normal points to the right of each edge, which faces outward for
            // counter-clockwise polygons.
            var nx=q.Y-p.Y; var ny=-(q.X-p.X); var l=Hypot(nx,ny); if(l<1e-15) continue;
            nx/=l; ny/=l;
            var (a0,a1)=Proj(a,nx,ny); var (b0,b1)=Proj(b,nx,ny);
            // A negative result means the shapes are separated along that axis by that distance.
            m = Math.Min(m, Math.Min(a1,b1)-Math.Max(a0,b0));
        }
        return m;
    }
    private static (double Min,double Max) Proj(IReadOnlyList<PhotoPlaqueVec2> q,double nx,double ny)
    {
        var mn=double.PositiveInfinity; var mx=double.NegativeInfinity;
        foreach(var v in q){var t=v.X*nx+v.Y*ny; if(t<mn)mn=t; if(t>mx)mx=t;}
        return(mn,mx);
    }

    /// <summary>
    /// Returns the intersection of a convex subject polygon with a convex CCW
    /// clip polygon. Successive half-planes preserve convexity exactly.
    /// </summary>
    public static List<PhotoPlaqueVec2> ConvexClip(IReadOnlyList<PhotoPlaqueVec2> p, IReadOnlyList<PhotoPlaqueVec2> c)
    {
        ArgumentNullException.ThrowIfNull(p); ArgumentNullException.ThrowIfNull(c);
        var r = p.ToList();
        for(var i=0;i<c.Count && r.Count>0;i++)
        {
            var a=c[i]; var b=c[(i+1)%c.Count]; var nx=b.Y-a.Y; var ny=-(b.X-a.X);
            // Each clip edge keeps one half-plane; the loop stops early once the result is empty.
            r = PhotoPlaqueFit.ClipHalfPlane(r,nx,ny,nx*a.X+ny*a.Y);
        }
        return r;
    }

    /// <summary>
    /// Evaluates the certified support of a footprint on a desk under its placement
    /// tolerances and, when a query point is given, whether that point stays supported.
    /// </summary>
    public static PhotoPlaqueSupportResult Evaluate(IReadOnlyList<PhotoPlaqueVec2> foot, PhotoPlaqueDesk dk, PhotoPlaqueVec2? q, double qe)
    {
        ArgumentNullException.ThrowIfNull(foot); ArgumentNullException.ThrowIfNull(dk);
        // The angle range's third value scales with the farthest reach of a rotated corner: half
        // the desk diagonal plus the centre's distance from the origin, with 200 added; for a 300
        // by 400 desk at the origin this gives 250 + 0 + 200 = 450.
        PhotoPlaqueRangeDim[] dr=[new PhotoPlaqueRangeDim(-dk.ErrX,dk.ErrX,1),new PhotoPlaqueRangeDim(-dk.ErrZ,dk.ErrZ,1),new PhotoPlaqueRangeDim(-dk.ErrAngle*Rad,dk.ErrAngle*Rad,Hypot(dk.W,dk.D)/2+Hypot(dk.X,dk.Z)+200)];
        List<PhotoPlaqueVec2> Center(double[] e)=>RotatedRect(dk.X+e[0],dk.Z+e[1],dk.W,dk.D,e[2]);
        var led=Center(new double[3]);
        var inter=ConvexClip(foot,led);
        var leo=PhotoPlaqueFit.PolyArea(inter);
        var ls=PhotoPlaqueReferences.CertRange(e=>SatDepth(foot,Center(e)),dr,600,0,true);
        var lss=PhotoPlaqueReferences.RangeClass(ls);
        var va=PhotoPlaqueFit.PolyArea(foot);
        if(q is not PhotoPlaqueVec2 qq)
        {
            // With no query point, any desk overlap reported as "hit" or "touch" yields "none",
            // only "clear" yields "geomOnly", and every other class stays unconfirmed.
            var m=lss=="clear"?"geomOnly":(lss=="hit"||lss=="touch")?"none":"unconf";
            return new(foot,va,led,inter,leo,ls,lss,null,null,null,null,m);
        }
        // The query range adds two placement-error dimensions for the point itself, so indices 3
        // and 4 offset the point while 0 to 2 still move the desk.
        PhotoPlaqueRangeDim[] dq=[.. dr,new PhotoPlaqueRangeDim(-qe,qe,1),new PhotoPlaqueRangeDim(-qe,qe,1)];
        List<PhotoPlaqueVec2> S(double[] e)=>Center([e[0],e[1],e[2]]);
        // A point counts as supported only as far as it is inside both the footprint and the
        // shifted desk, so the smaller of the two depths is used.
        double Rel(double[] e){var gq=new PhotoPlaqueVec2(qq.X+e[3],qq.Y+e[4]); return Math.Min(SignedDepth(gq,foot),SignedDepth(gq,S(e)));}
        var lr=PhotoPlaqueReferences.CertRange(Rel,dq,900,0,false);
        var lqs=PhotoPlaqueReferences.RangeClass(lr);
        // Order matters: a failed footprint check yields "none" before the query class is read,
        // and "ok" needs both ranges to be "clear".
        var m2=(lss=="hit"||lss=="touch")?"none":lss=="clear"&&lqs=="clear"?"ok":lqs=="hit"?"out":(lqs=="touch"||lqs=="contact")?"edge":"unconf";
        // The reported point depth is taken at zero error in all five dimensions, separate from
        // the certified range.
        return new(foot,va,led,inter,leo,ls,lss,q,Rel(new double[5]),lr,lqs,m2);
    }
}

/// <summary>One interval-analysed support or constructive component existence box.</summary>
public sealed record PhotoPlaqueSupportPart(string Id,string Name,PhotoPlaqueBox Box);

/// <summary>Exact support/existence proof boxes for the base or display holder.</summary>
public sealed record PhotoPlaqueSupportBoxes(string Role,IReadOnlyList<PhotoPlaqueBox> Positive,
    IReadOnlyList<PhotoPlaqueBox> Negative,IReadOnlyList<PhotoPlaqueSupportPart> Parts)
{
    public string SeatPartId => Role=="base" ? "base.floor" : "holder.stop";
}

/// <summary>One finite mesh/solid component and its translation-inertia measures.</summary>
public sealed record PhotoPlaqueSolidComponent(double Volume,double X,double Y,double Z);

/// <summary>Axis-aligned rectangular footprint of one isolated plate target.</summary>
public readonly record struct PhotoPlaqueFootRect(double X0,double X1,double Z0,double Z1);
