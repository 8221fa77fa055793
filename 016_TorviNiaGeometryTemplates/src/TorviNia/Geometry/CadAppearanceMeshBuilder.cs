/*
 * Builds a closed, flat-shaded triangle mesh for a rectangular slab whose lower surface is a
 * height field and whose upper surface is that field raised by LayerDistance. Build samples both
 * surfaces on one grid, then nested local functions emit top, bottom and four walls into shared
 * arrays through a running offset, and the finished mesh is validated.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
namespace TorviNia.Geometry;
public static class CadAppearanceMeshBuilder
{
    public static CadMeshData Build(CadAppearanceMeshDefinition definition, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        cancellationToken.ThrowIfCancellationRequested(); definition.Validate();
        // Each cell gives two top and two bottom triangles (4uv), and each boundary edge gives a
        // two-triangle wall (4(u+v)); for u=2, v=1 that is 8+12=20 triangles, or 60 unshared
        // vertices and indices.
        int u = definition.USegments, v = definition.VSegments; int triangles = checked(4 * u * v + 4 * (u + v)); if (checked(triangles*3) > CadMeshLimits.Default.MaximumVertices || checked(triangles*3) > CadMeshLimits.Default.MaximumIndices) throw new System.IO.InvalidDataException("CAD_APPEARANCE_MESH_BUDGET");
        var vertices = new CadMeshVertex[triangles*3]; var indices = new int[vertices.Length];
        var lower = new CadVector3[(u+1)*(v+1)]; var upper = new CadVector3[lower.Length];
        // x and y span -1..1 and are scaled by half Width and Depth, so the slab is centred on the
        // origin; lobes only apply when Version is 2.
        for (int j=0;j<=v;j++){cancellationToken.ThrowIfCancellationRequested(); double y=2.0*j/v-1.0; for(int i=0;i<=u;i++){double x=2.0*i/u-1.0; double z=definition.RiseX*x*x+definition.RiseY*y*y; if(definition.Version==2)z+=LobeHeight(definition.Lobe1,x*definition.Width/2,y*definition.Depth/2)+LobeHeight(definition.Lobe2,x*definition.Width/2,y*definition.Depth/2); int index=j*(u+1)+i; lower[index]=new CadVector3(x*definition.Width/2,y*definition.Depth/2,z); upper[index]=lower[index] with {Z=z+definition.LayerDistance};}}
        int offset=0;
        void Side(int a,int b){Quad(lower[a],lower[b],upper[b],upper[a]);}
        void Quad(CadVector3 a,CadVector3 b,CadVector3 c,CadVector3 d){Triangle(a,b,c);Triangle(a,c,d);}
        // The normal is ab×ac, so winding decides facing; collinear or non-finite points throw
        // instead of yielding a zero normal.
        void Triangle(CadVector3 a,CadVector3 b,CadVector3 c){cancellationToken.ThrowIfCancellationRequested();var ab=new CadVector3(b.X-a.X,b.Y-a.Y,b.Z-a.Z);var ac=new CadVector3(c.X-a.X,c.Y-a.Y,c.Z-a.Z);var n=new CadVector3(ab.Y*ac.Z-ab.Z*ac.Y,ab.Z*ac.X-ab.X*ac.Z,ab.X*ac.Y-ab.Y*ac.X);var l=System.Math.Sqrt(n.X*n.X+n.Y*n.Y+n.Z*n.Z); if(!double.IsFinite(l)||l<=1e-16)throw new System.IO.InvalidDataException("CAD_APPEARANCE_MESH_DEGENERATE"); var normal=new CadVector3(n.X/l,n.Y/l,n.Z/l);void Add(CadVector3 p){indices[offset]=offset;vertices[offset++]=new CadMeshVertex(p,normal,default);}Add(a);Add(b);Add(c);}
        // Bottom quads use reversed winding so their normals point opposite to the top.
        for(int j=0;j<v;j++)for(int i=0;i<u;i++){int a=j*(u+1)+i,b=a+1,c=a+u+1,d=c+1; Quad(upper[a],upper[b],upper[d],upper[c]); Quad(lower[a],lower[c],lower[d],lower[b]);}
        // Wall endpoints are swapped on the far edge so both walls wind the same way relative to
        // the slab.
        for(int i=0;i<u;i++){Side(i,i+1);int a=v*(u+1)+i;Side(a+1,a);}
        for(int j=0;j<v;j++){int a=j*(u+1);Side(a+u+1,a);Side(a+u,a+2*u+1);}
        // Confirms every preallocated slot was filled.
        if(offset!=vertices.Length)throw new System.IO.InvalidDataException("CAD_APPEARANCE_MESH_INCOMPLETE");
        var r=new CadMeshData(vertices,indices);r.Validate(cancellationToken);return r;
    }
    /// <summary>
    /// Rotates the offset into the lobe frame and scales by the radii; the (1-r)³ falloff reaches
    /// zero at the ellipse rim, e.g. r=0.25 gives about 0.42·Amplitude before skew.
    /// </summary>
    internal static double LobeHeight(CadAppearanceLobeDefinition l,double x,double y){double a=l.RotationDegrees*System.Math.PI/180;double c=System.Math.Cos(a);double s=System.Math.Sin(a);double dx=x-l.CenterX;double dy=y-l.CenterY;double xr=(c*dx+s*dy)/l.RadiusX;double yr=(-s*dx+c*dy)/l.RadiusY;double r=xr*xr+yr*yr;if(r>=1)return 0;double q=1-r;return l.Amplitude*(1+l.SkewX*xr+l.SkewY*yr)*q*q*q;}
}
