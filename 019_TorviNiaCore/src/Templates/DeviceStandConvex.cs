/*
 * Builds convex solids, either prisms extruded from 2D outlines along X or Z or a DeviceStandBox's
 * vertices and axes, as vertex sets with face normals and edge directions. Penetration runs a
 * separating-axis test on two such solids. The 2D helpers cover point-in-polygon, half-plane and
 * convex clipping, signed area, bounds, duplicate cleanup, distances, overlap, contact, rounded
 * rectangles and hulls. ClipConvex chains ClipHalfPlane per clip edge and then Clean, and
 * OverlapArea and Touching build on ClipConvex and Area.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// A convex solid for Penetration: vertices plus candidate face normals and edge directions, none
/// needing unit length.
/// </summary>
public readonly struct DeviceStandSolid
{
    public CadVector3[] Vertices { get; }
    public CadVector3[] Normals { get; }
    public CadVector3[] Edges { get; }

    private DeviceStandSolid(CadVector3[] vertices, CadVector3[] normals, CadVector3[] edges)
    {
        Vertices = vertices;
        Normals = normals;
        Edges = edges;
    }

    /// <summary>
    /// Extrudes a YZ outline between x0 and x1, with the first Count vertices at x0 and the rest at
    /// x1. Each edge (ey, ez) gives side normal (0, ez, -ey); for example, edge (0,0)→(1,0) gives
    /// (0,0,-1). The X axis serves as both cap normal and extrusion edge.
    /// </summary>
    public static DeviceStandSolid XPrism(IReadOnlyList<CadVector2> yz, double x0, double x1)
    {
        var vertices = new CadVector3[yz.Count * 2];
        for (var index = 0; index < yz.Count; index++)
        {
            vertices[index] = new CadVector3(x0, yz[index].X, yz[index].Y);
            vertices[yz.Count + index] = new CadVector3(x1, yz[index].X, yz[index].Y);
        }

        var normals = new List<CadVector3>();
        var edges = new List<CadVector3>();
        for (var index = 0; index < yz.Count; index++)
        {
            var a = yz[index]; var b = yz[(index + 1) % yz.Count];
            var ey = b.X - a.X; var ez = b.Y - a.Y;
            // Repeated points would give a zero axis, so their edge is skipped.
            if (Math.Sqrt((ey * ey) + (ez * ez)) < 1e-12) continue;
            normals.Add(new CadVector3(0, ez, -ey));
            edges.Add(new CadVector3(0, ey, ez));
        }
        normals.Add(new CadVector3(1, 0, 0));
        edges.Add(new CadVector3(1, 0, 0));
        return new(vertices, normals.ToArray(), edges.ToArray());
    }

    /// <summary>
    /// Same as XPrism for an XY outline extruded along Z; edge (0,0)→(0,1) gives normal (1,0,0).
    /// </summary>
    public static DeviceStandSolid ZPrism(IReadOnlyList<CadVector2> xy, double z0, double z1)
    {
        var vertices = new CadVector3[xy.Count * 2];
        for (var index = 0; index < xy.Count; index++)
        {
            vertices[index] = new CadVector3(xy[index].X, xy[index].Y, z0);
            vertices[xy.Count + index] = new CadVector3(xy[index].X, xy[index].Y, z1);
        }

        var normals = new List<CadVector3>();
        var edges = new List<CadVector3>();
        for (var index = 0; index < xy.Count; index++)
        {
            var a = xy[index]; var b = xy[(index + 1) % xy.Count];
            var ex = b.X - a.X; var ey = b.Y - a.Y;
            if (Math.Sqrt((ex * ex) + (ey * ey)) < 1e-12) continue;
            normals.Add(new CadVector3(ey, -ex, 0));
            edges.Add(new CadVector3(ex, ey, 0));
        }
        normals.Add(new CadVector3(0, 0, 1));
        edges.Add(new CadVector3(0, 0, 1));
        return new(vertices, normals.ToArray(), edges.ToArray());
    }

    /// <summary>
    /// Box axes serve both as face normals and as edge directions.
    /// </summary>
    public static DeviceStandSolid FromBox(DeviceStandBox box) => new(box.Vertices(), box.Axes.ToArray(), box.Axes.ToArray());
}

public static class DeviceStandConvex
{
    /// <summary>
    /// Projects both vertex sets onto every face normal and every edge-pair cross product, keeping
    /// the smallest interval overlap in best. It returns as soon as best reaches zero or below,
    /// meaning separated or just touching. Otherwise the positive result is the least overlap over
    /// the tested axes, or PositiveInfinity if every axis was near zero.
    /// </summary>
    public static double Penetration(DeviceStandSolid a, DeviceStandSolid b)
    {
        var best = double.PositiveInfinity;
        bool Axis(CadVector3 axis)
        {
            var length = Math.Sqrt((axis.X * axis.X) + (axis.Y * axis.Y) + (axis.Z * axis.Z));
            // Parallel edges give a zero cross product; such axes are ignored and leave best
            // unchanged.
            if (length < 1e-9) return false;
            var nx = axis.X/length; var ny = axis.Y/length; var nz = axis.Z/length;
            var aMin=double.PositiveInfinity;var aMax=double.NegativeInfinity;var bMin=double.PositiveInfinity;var bMax=double.NegativeInfinity;
            foreach(var v in a.Vertices){var p=v.X*nx+v.Y*ny+v.Z*nz;aMin=Math.Min(aMin,p);aMax=Math.Max(aMax,p);}
            foreach(var v in b.Vertices){var p=v.X*nx+v.Y*ny+v.Z*nz;bMin=Math.Min(bMin,p);bMax=Math.Max(bMax,p);}
            // For example, a spanning [0,2] and b spanning [1.5,4] give 0.5, while b on [3,4]
            // gives -1 and ends the test.
            var overlap=Math.Min(aMax,bMax)-Math.Max(aMin,bMin);if(overlap<best)best=overlap;
            return best<=0;
        }
        foreach(var axis in a.Normals) if(Axis(axis)) return best;
        foreach(var axis in b.Normals) if(Axis(axis)) return best;
        foreach(var ea in a.Edges)foreach(var eb in b.Edges)
            if(Axis(new CadVector3(ea.Y*eb.Z-ea.Z*eb.Y,ea.Z*eb.X-ea.X*eb.Z,ea.X*eb.Y-ea.Y*eb.X)))return best;
        return best;
    }

    /// <summary>
    /// Even-odd ray casting: each edge crossing the rightward horizontal ray from point flips
    /// inside. Points lying exactly on an edge can go either way.
    /// </summary>
    public static bool Contains(IReadOnlyList<CadVector2> polygon, CadVector2 point)
    {
        var inside=false;
        for(int i=0,j=polygon.Count-1;i<polygon.Count;j=i++)
        {
            var pi=polygon[i];var pj=polygon[j];
            // The straddle test excludes horizontal edges, so the division never has pj.Y equal to
            // pi.Y.
            if((pi.Y>point.Y)!=(pj.Y>point.Y)&&point.X<(pj.X-pi.X)*(point.Y-pi.Y)/(pj.Y-pi.Y)+pi.X)inside=!inside;
        }
        return inside;
    }

    /// <summary>
    /// One Sutherland–Hodgman step that keeps the side where nx*x + ny*y &lt;= c. Kept vertices are
    /// copied, and a crossing edge adds the point at t = da/(da-db); with da = -1 and db = 3, t =
    /// 0.25.
    /// </summary>
    public static CadVector2[] ClipHalfPlane(IReadOnlyList<CadVector2> polygon,double nx,double ny,double c)
    {
        var result=new List<CadVector2>(polygon.Count+2);
        for(int i=0;i<polygon.Count;i++)
        {
            var a=polygon[i];var b=polygon[(i+1)%polygon.Count];
            var da=nx*a.X+ny*a.Y-c;var db=nx*b.X+ny*b.Y-c;
            if(da<=0)result.Add(a);
            if((da<0&&db>0)||(da>0&&db<0))
            {
                var t=da/(da-db);result.Add(new CadVector2(a.X+(b.X-a.X)*t,a.Y+(b.Y-a.Y)*t));
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Shoelace sum, halved; positive for counter-clockwise order with Y up and negative for
    /// clockwise.
    /// </summary>
    public static double Area(IReadOnlyList<CadVector2> polygon)
    {
        double area=0;
        for(int i=0;i<polygon.Count;i++){var a=polygon[i];var b=polygon[(i+1)%polygon.Count];area+=a.X*b.Y-b.X*a.Y;}
        return area/2;
    }

    public static (double X0,double X1,double Y0,double Y1) Bounds(IReadOnlyList<CadVector2> polygon)
    {
        // Starting at ±1e9 makes an empty polygon return (1e9, -1e9, 1e9, -1e9).
        var x0=1e9;var x1=-1e9;var y0=1e9;var y1=-1e9;
        foreach(var p in polygon){x0=Math.Min(x0,p.X);x1=Math.Max(x1,p.X);y0=Math.Min(y0,p.Y);y1=Math.Max(y1,p.Y);}
        return(x0,x1,y0,y1);
    }

    /// <summary>
    /// Drops consecutive points within 1e-9, then trailing points equal to the first, so a closing
    /// duplicate vanishes; a single point survives.
    /// </summary>
    public static CadVector2[] Clean(IReadOnlyList<CadVector2> polygon)
    {
        var result=new List<CadVector2>(polygon.Count);
        foreach(var p in polygon) if(result.Count==0 || Distance(p,result[^1])>1e-9) result.Add(p);
        while(result.Count>1 && Distance(result[0],result[^1])<=1e-9) result.RemoveAt(result.Count-1);
        return result.ToArray();
    }

    public static CadVector2[] ClipConvex(IReadOnlyList<CadVector2> polygon,IReadOnlyList<CadVector2> convex)
    {
        // The edge direction is flipped for clockwise clip polygons, so the kept half-plane is
        // always the interior side.
        var sign=Area(convex)>=0?1.0:-1.0;
        IReadOnlyList<CadVector2> current=polygon;
        for(var index=0;index<convex.Count && current.Count>0;index++)
        {
            var a=convex[index];var b=convex[(index+1)%convex.Count];
            var edgeX=(b.X-a.X)*sign;var edgeY=(b.Y-a.Y)*sign;
            // The half-plane normal (edgeY, -edgeX) points right of the edge, outward for
            // counter-clockwise order, and c is that normal dotted with a.
            current=ClipHalfPlane(current,edgeY,-edgeX,edgeY*a.X-edgeX*a.Y);
        }
        return Clean(current);
    }

    public static double DistanceToBoundary(CadVector2 point,IReadOnlyList<CadVector2> polygon)
    {
        var result=double.PositiveInfinity;
        for(int index=0;index<polygon.Count;index++)
            result=Math.Min(result,DistanceToSegment(point,polygon[index],polygon[(index+1)%polygon.Count]));
        return result;
    }

    public static double DistanceToSegment(CadVector2 p,CadVector2 a,CadVector2 b)
    {
        var dx=b.X-a.X;var dy=b.Y-a.Y;var lengthSquared=(dx*dx)+(dy*dy);
        // The projection is clamped to [0,1] so the nearest point stays on the segment; a
        // zero-length segment measures to a.
        var t=lengthSquared>0?Math.Clamp(((p.X-a.X)*dx+(p.Y-a.Y)*dy)/lengthSquared,0,1):0;
        var ex=p.X-(a.X+t*dx);var ey=p.Y-(a.Y+t*dy);
        return Math.Sqrt((ex*ex)+(ey*ey));
    }

    /// <summary>
    /// b is the clip region passed to ClipConvex; fewer than three points on either side counts as
    /// no overlap.
    /// </summary>
    public static double OverlapArea(IReadOnlyList<CadVector2> a,IReadOnlyList<CadVector2> b)
    {
        if(a.Count<3||b.Count<3) return 0;
        var clipped=ClipConvex(a,b);
        return clipped.Length<3?0:Math.Abs(Area(clipped));
    }

    public static bool Touching(IReadOnlyList<CadVector2> a,IReadOnlyList<CadVector2> b,double tolerance=0.0001)
    {
        if(OverlapArea(a,b)>1e-9) return true;
        // Besides positive overlap area, any vertex within tolerance of the other outline's edges
        // counts as touching.
        foreach(var p in a)for(int i=0;i<b.Count;i++)if(DistanceToSegment(p,b[i],b[(i+1)%b.Count])<=tolerance)return true;
        foreach(var p in b)for(int i=0;i<a.Count;i++)if(DistanceToSegment(p,a[i],a[(i+1)%a.Count])<=tolerance)return true;
        return false;
    }

    public static CadVector2[] RoundedRect(double x0,double x1,double y0,double y1,double r)
    {
        // The radius is clamped to [0, just under half the width or height]; below 1e-6 a plain
        // four-corner rectangle is returned.
        r=Math.Max(0,Math.Min(r,Math.Min((x1-x0)/2-1e-6,(y1-y0)/2-1e-6)));
        if(r<1e-6) return new[]{new CadVector2(x0,y0),new CadVector2(x1,y0),new CadVector2(x1,y1),new CadVector2(x0,y1)};
        var points=new List<CadVector2>();
        // Arc centres and start angles run counter-clockwise from the bottom-right corner, giving
        // four quarter arcs of 11 points each.
        var centers=new[]{(x1-r,y0+r,-Math.PI/2),(x1-r,y1-r,0),(x0+r,y1-r,Math.PI/2),(x0+r,y0+r,Math.PI)};
        const int segments=10;
        foreach(var (cx,cy,start) in centers)
            for(int index=0;index<=segments;index++)
            {
                var angle=start+(Math.PI/2)*index/segments;
                points.Add(new CadVector2(cx+r*Math.Cos(angle),cy+r*Math.Sin(angle)));
            }
        return Clean(points);
    }

    /// <summary>
    /// Andrew's monotone chain over points sorted by X then Y, returning a counter-clockwise hull
    /// without a repeated start. Turns with cross product &lt;= collinear are dropped, so the
    /// default removes collinear and duplicate points and a positive value also drops shallow
    /// turns. Fewer than three points come back sorted, unchanged.
    /// </summary>
    public static CadVector2[] Hull(IEnumerable<CadVector2> points,double collinear=0)
    {
        var sorted=points.OrderBy(p=>p.X).ThenBy(p=>p.Y).ToList();static double Cross(CadVector2 o,CadVector2 a,CadVector2 b)=>(a.X-o.X)*(b.Y-o.Y)-(a.Y-o.Y)*(b.X-o.X);
        if(sorted.Count<3) return sorted.ToArray();
        var lower=new List<CadVector2>();var upper=new List<CadVector2>();
        foreach(var point in sorted){while(lower.Count>=2&&Cross(lower[^2],lower[^1],point)<=collinear)lower.RemoveAt(lower.Count-1);lower.Add(point);}
        for(int index=sorted.Count-1;index>=0;index--){var point=sorted[index];while(upper.Count>=2&&Cross(upper[^2],upper[^1],point)<=collinear)upper.RemoveAt(upper.Count-1);upper.Add(point);}
        // Each chain ends where the other starts, so the last point of each is omitted.
        var result=new List<CadVector2>();result.AddRange(lower.Take(lower.Count-1));result.AddRange(upper.Take(upper.Count-1));
        return result.ToArray();
    }

    public static double Distance(CadVector2 a,CadVector2 b)=>Math.Sqrt((a.X-b.X)*(a.X-b.X)+(a.Y-b.Y)*(a.Y-b.Y));
}
