using TorviNia.Core.Models; using TorviNia.Core.Templates;
namespace TorviNia.Geometry.Templates.SoapDish;
public sealed record SoapDishPoseCandidate(string Id,double Area,CadRigidPose Frame,IReadOnlyList<string> Parts)
{
    /// <summary>True once the overhang area reaches 5 mm².</summary>
    public bool NeedsSupport=>Area>=5;
}
public static class SoapDishPrintPose
{
    /// <summary>Triangles smaller than this (mm²) are dropped as numeric
    /// noise when measuring overhang; also the containment tolerance of
    /// the part bounds.</summary>
    public const double NoiseArea=.01;
    /// <summary>Triangles whose centroid lies within this distance of the bed
    /// are treated as resting on it.</summary>
    public const double BedDistance=.05;
    static bool Contains(double[] b,CadVector3 p)=>p.X>=b[0]-NoiseArea && p.X<=b[1]+NoiseArea && p.Y>=b[2]-NoiseArea && p.Y<=b[3]+NoiseArea && p.Z>=b[4]-NoiseArea && p.Z<=b[5]+NoiseArea;
    /// <summary>
    /// "top-down" flips the part, mirroring Y and Z, so "down" becomes +Z. Every other id prints as
    /// modelled.
    /// </summary>
    public static (CadVector3 Down,CadRigidPose Frame) Pose(string id)=>id=="top-down"
        ? (new CadVector3(0,0,1),new CadRigidPose(CadVector3.Zero,new CadVector3(1,0,0),new CadVector3(0,-1,0),new CadVector3(0,0,-1)))
        : (new CadVector3(0,0,-1),CadRigidPose.Identity);
    /// <summary>Each of the role's fixed pose candidates, with its overhang
    /// area and the parts contributing it.</summary>
    public static IReadOnlyList<SoapDishPoseCandidate> Candidates(SoapDishModel model,string role,CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(model);ArgumentNullException.ThrowIfNull(mesh);
        var result=new List<SoapDishPoseCandidate>();
        foreach(var id in SoapDishTemplateDefinition.PoseCandidates(role))
        {
            var (down,frame)=Pose(id);
            var (area,parts)=Overhang(model,role,mesh,down);
            result.Add(new(id,area,frame,parts));
        }
        return result;
    }
    /// <summary>The first candidate needing no supports wins; otherwise the
    /// minimum-area candidate, ties kept in their fixed order.</summary>
    public static SoapDishPoseCandidate Choose(SoapDishModel model,string role,CadMeshData mesh)
    {
        var candidates=Candidates(model,role,mesh);
        // The first support-free pose in fixed order wins, even if a later pose has a smaller
        // area.
        var walkable=candidates.FirstOrDefault(c=>!c.NeedsSupport);
        if(walkable!=null)return walkable;
        var best=candidates[0];
        // Needs an improvement greater than 1e-9, so near-equal areas keep the earlier candidate.
        foreach(var c in candidates.Skip(1))if(c.Area<best.Area-1e-9)best=c;
        return best;
    }
    /// <summary>Overhang area under a pose, and the tags of the parts that
    /// contribute it, largest first.</summary>
    public static (double Area,IReadOnlyList<string> Parts) Overhang(SoapDishModel model,string role,CadMeshData mesh,CadVector3 down)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        // Signed distance along the down direction. The largest value is the bed plane.
        double height(CadVector3 p)=>p.X*down.X+p.Y*down.Y+p.Z*down.Z;
        double bed=mesh.Vertices.Max(v=>height(v.Position));
        // cos 45°: only faces tilted more than 45° past vertical toward the bed count as overhang.
        double threshold=Math.Sqrt(.5);
        double total=0;
        var byTag=new Dictionary<string,double>(StringComparer.Ordinal);
        var owners=model.MemberParts(role).Select(p=>{
            var bounds=SoapDishSolid.BoundsOf(p.Pieces);
            var lo=model.ToUse(new CadVector3(bounds[0],bounds[2],0));
            var hi=model.ToUse(new CadVector3(bounds[1],bounds[3],0));
            // The XY bounds are mapped into the mesh frame. Z (bounds[4], bounds[5]) is used
            // untransformed.
            return(Tag: p.Tag,Box: new[]{Math.Min(lo.X,hi.X),Math.Max(lo.X,hi.X),Math.Min(lo.Y,hi.Y),Math.Max(lo.Y,hi.Y),bounds[4],bounds[5]});
        }).ToList();
        var vertices=mesh.Vertices;
        var indices=mesh.TriangleIndices;
        for(int t=0;t<indices.Length;t+=3)
        {
            var p=vertices[indices[t]].Position;var q=vertices[indices[t+1]].Position;var r=vertices[indices[t+2]].Position;
            double ux=q.X-p.X,uy=q.Y-p.Y,uz=q.Z-p.Z,vx=r.X-p.X,vy=r.Y-p.Y,vz=r.Z-p.Z;
            double nx=uy*vz-uz*vy,ny=uz*vx-ux*vz,nz=ux*vy-uy*vx;
            double length=Math.Sqrt(nx*nx+ny*ny+nz*nz);
            // Skips degenerate triangles before dividing by their normal length.
            if(length<1e-12 || (nx*down.X+ny*down.Y+nz*down.Z)/length<=threshold+1e-9)continue;
            double area=length/2;
            if(area<NoiseArea)continue;
            var c=new CadVector3((p.X+q.X+r.X)/3,(p.Y+q.Y+r.Y)/3,(p.Z+q.Z+r.Z)/3);
            // Faces lying on the bed are supported by the bed itself.
            if(height(c)>=bed-BedDistance)continue;
            total+=area;
            // The first part box containing the centroid claims the area. Anything unclaimed is
            // tallied as "body".
            string label=owners.FirstOrDefault(o=>Contains(o.Box,c)).Tag ?? "body";
            byTag[label]=byTag.GetValueOrDefault(label)+area;
        }
        return(total,[..byTag.OrderByDescending(p=>p.Value).Select(p=>p.Key)]);
    }
}
