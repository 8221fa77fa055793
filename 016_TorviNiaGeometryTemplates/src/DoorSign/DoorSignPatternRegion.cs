/*
 * Turns an imported door-sign pattern into a stored vector region. Regions sorts paths by role and
 * group into solid and hole faces, and Build subtracts the holes, offsets the result and attaches
 * a hash. A group uses nested containment when one of its solids starts inside one of its holes.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System.Numerics;

namespace TorviNia.Geometry.Templates.DoorSign;
public static class DoorSignPatternRegion
{
    public static TemplateVectorRegion Build(DoorSignPatternSource source,string resourceId)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.Validate();
        var (solid,hole)=Regions(source);
        var faces=NameplatePlanarGeometry.Difference(solid,hole);
        if(faces.Length==0)throw new DoorSignGenerationException("import","C-IMPORT-EMPTY",$"导入图案「{source.Name}」没有参与生成的实体区域：请至少把一条子路径设为实体或线宽转面。");
        // The faces are offset by 0.0005 before conversion, and the hash is built from the
        // resource id, revision, stored faces and a 0.001 tolerance.
        var off=NameplatePlanarGeometry.Offset(faces,0.0005);var stored=NameplatePlanarGeometry.ToDomain(off);var r=new TemplateVectorRegion(resourceId,source.Revision,stored,TemplateVectorRegion.Hash(resourceId,source.Revision,stored,.001));r.Validate();return r;
    }
    public static(Vector2[][],Vector2[][])Regions(DoorSignPatternSource source){
        // With no groups at all, solids and holes are each merged, and Build subtracts one from
        // the other.
        if(source.Paths.All(p=>p.Group is null)){var(solid,hole)=Collect(source.Paths);return(NameplatePlanarGeometry.Union(solid),NameplatePlanarGeometry.Union(hole));}
        // Holes on ungrouped paths also cut every grouped solid.
        var sharedHoles=Collect(source.Paths.Where(p=>p.Group is null)).Item2;var holes=new List<Vector2[]>();
        foreach(var group in source.Paths.GroupBy(p=>p.Group)){
            if(HasIsland(group))
            {
                var layered=Layered(group);
                holes.AddRange(group.Key.HasValue&&sharedHoles.Count>0&&layered.Length!=0?NameplatePlanarGeometry.Difference(layered,NameplatePlanarGeometry.Union(sharedHoles)):layered);
                continue;
            }
            var(gs,gh)=Collect(group);
            if(gs.Count==0)continue;
            // The ungrouped bucket's own holes already are the shared holes, so only keyed groups
            // add them.
            var local=group.Key.HasValue?gh.Concat(sharedHoles).ToList():gh;
            holes.AddRange(local.Count==0?NameplatePlanarGeometry.Union(gs):NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Union(gs),NameplatePlanarGeometry.Union(local)));
        }
        // Each group's holes are already cut, so the merged faces go out as solid with an empty
        // hole set, leaving Build nothing to subtract.
        return(NameplatePlanarGeometry.Union(holes),Array.Empty<Vector2[]>());
    }
    /// <summary>
    /// Paths with other roles are ignored, and strokes become an area of their stroke width,
    /// whether open or closed.
    /// </summary>
    private static(List<Vector2[]>Solid,List<Vector2[]>Holes)Collect(IEnumerable<DoorSignSourcePath>paths){var solid=new List<Vector2[]>();var holes=new List<Vector2[]>();foreach(var p in paths){var pts=Points(p);switch(p.Role){case"solid":solid.AddRange(NameplatePlanarGeometry.Union([pts]));break;case"hole":holes.AddRange(NameplatePlanarGeometry.Union([pts]));break;case"stroke":solid.AddRange(DoorSignGeometry.Stroke(pts.Select(q=>((double)q.X,(double)q.Y)).ToArray(),p.StrokeWidth,p.Closed));break;}}return(solid,holes);}
    /// <summary>
    /// A group has an island when a solid or stroke starts inside a closed hole of at least three
    /// points (six coordinates).
    /// </summary>
    private static bool HasIsland(IEnumerable<DoorSignSourcePath>paths){var all=paths.ToArray();var holes=all.Where(p=>p.Role=="hole"&&p.Closed&&p.Points.Length>=6).Select(Points).ToArray();return holes.Length!=0&&all.Where(p=>p.Role is"solid"or"stroke"&&p.Points.Length>=2).Any(p=>{var start=new Vector2((float)p.Points[0],(float)p.Points[1]);return holes.Any(h=>Inside(h,start));});}
    private static Vector2[][]Layered(IEnumerable<DoorSignSourcePath>paths){
        var all=paths.Where(p=>p.Role is"solid"or"hole"or"stroke"&&p.Points.Length>=2).ToArray();
        var containers=all.Where(p=>p.Role is"solid"or"hole"&&p.Closed&&p.Points.Length>=6).Select(p=>(p,Points(p))).ToArray();
        // Depth counts the closed containers, other than the path itself, that hold its first
        // point.
        int depth(DoorSignSourcePath path)
        {
            var start=new Vector2((float)path.Points[0],(float)path.Points[1]);
            return containers.Count(c=>!ReferenceEquals(c.p,path)&&Inside(c.Item2,start));
        }
        var shape=Array.Empty<Vector2[]>();
        // Levels run shallowest first: solids merge in and holes cut. For example, an outer solid
        // at depth 0, a hole at depth 1 and a solid inside that hole at depth 2 give a ring with
        // an island.
        foreach(var level in all.GroupBy(depth).OrderBy(g=>g.Key))
        {
            var(solid,hole)=Collect(level);
            if(solid.Count>0)shape=NameplatePlanarGeometry.Union([..shape,..solid]);
            if(hole.Count>0&&shape.Length!=0)shape=NameplatePlanarGeometry.Difference(shape,NameplatePlanarGeometry.Union(hole));
        }
        return shape;
    }
    /// <summary>
    /// This is an even-odd ray cast: each edge that crosses a horizontal ray to the right flips the
    /// result.
    /// </summary>
    private static bool Inside(Vector2[]ring,Vector2 point){var inside=false;for(int i=0,j=ring.Length-1;i<ring.Length;j=i++)if(ring[i].Y>point.Y!=ring[j].Y>point.Y&&point.X<(ring[j].X-ring[i].X)*(point.Y-ring[i].Y)/(ring[j].Y-ring[i].Y)+ring[i].X)inside=!inside;return inside;}
    /// <summary>
    /// Coordinates are flat x,y pairs, and an odd trailing value is dropped.
    /// </summary>
    public static Vector2[]Points(DoorSignSourcePath path)=>Enumerable.Range(0,path.Points.Length/2).Select(i=>new Vector2((float)path.Points[2*i],(float)path.Points[2*i+1])).ToArray();
}
