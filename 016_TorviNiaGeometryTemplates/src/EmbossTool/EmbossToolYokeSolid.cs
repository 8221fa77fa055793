/*
 * Builds a yoke as five prism layers stacked across X: a mirrored pair of arms with a round hole
 * through them, two beam strips, and a middle handle section. Each layer's profile is a quantized
 * Clipper polygon in the Y–Z plane. Build extrudes the layers, rotates the axes of the resulting
 * mesh, and records a problem when the mesh fails export validation. Boxes returns an axis-aligned
 * box summary of the same X, Y and Z extents.
 */
namespace TorviNia.Geometry.Templates.EmbossTool;

public static class EmbossToolYokeSolid
{
    /// <summary>
    /// Largest allowed gap between a hole segment and the true circle, in the same units as the
    /// radius.
    /// </summary>
    private const double HoleChord = .005;
    public static IReadOnlyList<EmbossToolYokeBox> Boxes(EmbossToolYokeInput d) { ArgumentNullException.ThrowIfNull(d); return [ new(Core.Templates.EmbossToolParameterResolver.Phrase("yoke.armL"),-d.OuterWidth/2,-d.InnerGap/2,-d.Front,d.BeamBack,-d.HalfHeight,d.HalfHeight,true),new(Core.Templates.EmbossToolParameterResolver.Phrase("yoke.armR"),d.InnerGap/2,d.OuterWidth/2,-d.Front,d.BeamBack,-d.HalfHeight,d.HalfHeight,true),new(Core.Templates.EmbossToolParameterResolver.Phrase("yoke.beam"),-d.InnerGap/2,d.InnerGap/2,d.BeamFront,d.BeamBack,-d.HalfHeight,d.HalfHeight,false),new(Core.Templates.EmbossToolParameterResolver.Phrase("yoke.handle"),-d.HandleHalfWidth,d.HandleHalfWidth,d.HandleStart,d.HandleEnd,-d.HalfHeight,d.HalfHeight,false) ]; }
    /// <summary>
    /// Both arms use one profile, the full-length rectangle minus a hole centred on the origin.
    /// Across X the layers follow -OuterWidth/2, -InnerGap/2, -HandleHalfWidth, HandleHalfWidth,
    /// InnerGap/2, OuterWidth/2.
    /// </summary>
    public static IReadOnlyList<Planter.PlanterLayer> Layers(EmbossToolYokeInput d) { Clipper2Lib.Paths64 Rect(double y0,double y1){var p=new Clipper2Lib.Paths64();p.Add([ new(CookieCutter.CookieCutterPlanar.Q(y0),CookieCutter.CookieCutterPlanar.Q(-d.HalfHeight)),new(CookieCutter.CookieCutterPlanar.Q(y1),CookieCutter.CookieCutterPlanar.Q(-d.HalfHeight)),new(CookieCutter.CookieCutterPlanar.Q(y1),CookieCutter.CookieCutterPlanar.Q(d.HalfHeight)),new(CookieCutter.CookieCutterPlanar.Q(y0),CookieCutter.CookieCutterPlanar.Q(d.HalfHeight)) ]);return p;}ArgumentNullException.ThrowIfNull(d);var outer=Rect(-d.Front,d.BeamBack);var hole=new Clipper2Lib.Paths64{Hole(d.HoleDiameter/2)};var left=Clipper2Lib.Clipper.Difference(outer,hole,Clipper2Lib.FillRule.NonZero);var beam=Rect(d.BeamFront,d.BeamBack);var middle=Clipper2Lib.Clipper.Union(beam,Rect(d.HandleStart,d.HandleEnd),Clipper2Lib.FillRule.NonZero);return [Planter.PlanterLayer.Prism(Core.Templates.EmbossToolParameterResolver.Phrase("yoke.armL"),"arm",-d.OuterWidth/2,-d.InnerGap/2,left),Planter.PlanterLayer.Prism(Core.Templates.EmbossToolParameterResolver.Phrase("yoke.beamL"),"beam",-d.InnerGap/2,-d.HandleHalfWidth,beam),Planter.PlanterLayer.Prism(Core.Templates.EmbossToolParameterResolver.Phrase("yoke.middle"),"handle",-d.HandleHalfWidth,d.HandleHalfWidth,middle),Planter.PlanterLayer.Prism(Core.Templates.EmbossToolParameterResolver.Phrase("yoke.beamR"),"beam",d.HandleHalfWidth,d.InnerGap/2,beam),Planter.PlanterLayer.Prism(Core.Templates.EmbossToolParameterResolver.Phrase("yoke.armR"),"arm",d.InnerGap/2,d.OuterWidth/2,left)]; }
    /// <summary>
    /// Each position and normal (x,y,z) becomes (z,x,y), so the profile's Y and Z become the mesh's
    /// Z and X.
    /// </summary>
    public static Planter.PlanterSolid Build(EmbossToolYokeInput d, CancellationToken token=default) { var s=Planter.PlanterSolid.Build(Layers(d),true,token); var v=new Core.Models.CadMeshVertex[s.Mesh.Vertices.Length];for(int i=0;i<v.Length;i++){var old=s.Mesh.Vertices[i];v[i]=new(new(old.Position.Z,old.Position.X,old.Position.Y),new(old.Normal.Z,old.Normal.X,old.Normal.Y),default);}return Checked(With(s,new(v,s.Mesh.TriangleIndices),s.Problems)); }
    internal static Planter.PlanterSolid Checked(Planter.PlanterSolid solid)
    {
        // A validation failure keeps the mesh and adds "mesh.export" to the existing problems.
        try { Core.Exporting.StlMeshValidator.Validate(solid.Mesh); return solid; }
        catch (InvalidDataException) { return With(solid,solid.Mesh,[..solid.Problems,"mesh.export"]); }
    }
    /// <summary>
    /// Copies every solid property except Mesh and Problems, which come from the arguments.
    /// </summary>
    private static Planter.PlanterSolid With(Planter.PlanterSolid solid,Core.Models.CadMeshData mesh,IReadOnlyList<string> problems)=> new(){Layers=solid.Layers,Walls=solid.Walls,Caps=solid.Caps,Mesh=mesh,OpenEdges=solid.OpenEdges,DuplicateEdges=solid.DuplicateEdges,Components=solid.Components,Volume=solid.Volume,Problems=problems};
    /// <summary>
    /// The segment count makes each segment's sagitta at most HoleChord, rounded up to a multiple
    /// of 4 with at least 24; for r=1, acos(0.995)≈0.1 gives 31.4, then 32. Half-step angles keep
    /// vertices off the axes.
    /// </summary>
    private static Clipper2Lib.Path64 Hole(double r){var n=Math.Max(24,4*(int)Math.Ceiling(Math.PI/Math.Acos(Math.Max(-1,1-HoleChord/r))/4));var p=new Clipper2Lib.Path64(n);for(int i=0;i<n;i++){var z=(i+.5)*2*Math.PI/n;p.Add(new(CookieCutter.CookieCutterPlanar.Q(r*Math.Cos(z)),CookieCutter.CookieCutterPlanar.Q(r*Math.Sin(z))));}return p;}
}
