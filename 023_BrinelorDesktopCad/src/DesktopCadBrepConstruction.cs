/*
 * Builds JSON Brep program text for a fixed set of starter geometry kinds, and appends modelling
 * steps (box or cylinder tools, sketch cuts, shells, mirrors) to existing program text. Create
 * either hands the kind to another builder or assembles a one-node program itself. The Append
 * methods go through Read, which validates the source, checks room under a 256 logical-body limit
 * and bumps the revision; they then add nodes with ids from NextId and repoint "output" at the
 * newest node. Every string returned from this class passes through Finish, which re-validates it,
 * and every node gets a fresh random instance GUID, so identical calls produce different text.
 */
namespace Brinelor.Desktop.Cad;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

/// <summary>Builds a complete canonical Brep program for supported geometry kinds.</summary>
public static class DesktopCadBrepConstruction
{
    /// <summary>
    /// Kinds not caught by the early branches fall to the switch below, whose default throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string Create(Guid project, Guid item, DesktopCadBrepPrimitiveKind kind)
    {
        if (kind == DesktopCadBrepPrimitiveKind.NurbsRuledShell) return DesktopCadBrepNurbsCurves.Create(project, item);
        if (kind == DesktopCadBrepPrimitiveKind.ExtendedSurfaceShell) return DesktopCadBrepNurbsCurves.CreateExtended(project, item);
        if (kind == DesktopCadBrepPrimitiveKind.ClosedBoundaryShell) return DesktopCadBrepClosedBoundary.Create(project, item);
        if (kind == DesktopCadBrepPrimitiveKind.QuadraticBoundaryShell) return DesktopCadBrepClosedBoundary.CreateQuadratic(project, item, 3);
        if (kind == DesktopCadBrepPrimitiveKind.TrimmedSurfaceShell) return DesktopCadBrepTrimLoops.Create(project, item);
        if (kind == DesktopCadBrepPrimitiveKind.IntersectedSurfaceShell) return DesktopCadBrepSurfaceIntersection.Create(project, item);
        if (kind == DesktopCadBrepPrimitiveKind.BoundaryPatch) return DesktopCadBrepBoundaryPatch.Create(project, item);
        if (kind == DesktopCadBrepPrimitiveKind.FaceRegionShell) return DesktopCadBrepFaceRegion.Create(project, item);
        if (kind is DesktopCadBrepPrimitiveKind.BezierPlate or DesktopCadBrepPrimitiveKind.NurbsPlate) return CreateSurfacePlate(project, item, kind);
        if (kind == DesktopCadBrepPrimitiveKind.ConstrainedSketchExtrusion)
            return DesktopCadBrepSketches.Create(project, item, CreateSketchDefinition(), 20);
        if (kind == DesktopCadBrepPrimitiveKind.SurfaceWithCutSketch)
        {
            // The Bezier plate text is parsed back into a mutable tree so its centre pole can be
            // raised and a sketch node added.
            var program = JsonNode.Parse(CreateSurfacePlate(project, item, DesktopCadBrepPrimitiveKind.BezierPlate))!.AsObject();
            // Index [2][2] is the centre pole (0,0,0) of the 5x5 grid, and the final [2] is its z,
            // so the plate gets a bump of height 2 in the middle.
            program["nodes"]![0]!["parameters"]!["poles"]![2]![2]![2] = 2;
            CadConstrainedSketchDefinition smallerSketch = CreateSketchDefinition();
            // The poles are scaled by 0.4, so (20,8) becomes (8,3.2), and the delta constraints at
            // index 2 (width 40) and index 5 (height 30) are set to 16 and 12 to match. The origin
            // is lifted to z=5 above the plate.
            smallerSketch = smallerSketch with { Origin = [0, 0, 5], Poles = smallerSketch.Poles.Select(p => new[] { p[0] * .4, p[1] * .4 }).ToArray(), Constraints = smallerSketch.Constraints.Select((c, i) => i == 2 ? c with { Value = 16 } : i == 5 ? c with { Value = 12 } : c).ToArray() };
            // Only the solved definition is serialized; the sketch node has no inputs, and because
            // Read is not used here the revision stays 0.
            CadConstrainedSketchDefinition solvedSketch = CadConstrainedSketchSolver.Solve(smallerSketch).Definition;
            program["nodes"]!.AsArray().Add(Node("sketch","constrainedSketch",JsonSerializer.SerializeToNode(solvedSketch,Json)!.AsObject()));
            return Finish(program);
        }
        if (kind == DesktopCadBrepPrimitiveKind.ProjectedPlate)
        {
            using JsonDocument surface = JsonDocument.Parse(CreateSurfacePlate(project, item, DesktopCadBrepPrimitiveKind.BezierPlate));
            CadConstrainedSketchDefinition sketch = CreateSketchDefinition();
            sketch = sketch with { Origin = [0,0,5], Poles = sketch.Poles.Select(p=>new[]{p[0]*.4,p[1]*.4}).ToArray(), Constraints = sketch.Constraints.Select((c,i)=>i==2?c with{Value=16}:i==5?c with{Value=12}:c).ToArray() };
            // Uses the same scaled sketch as the cut branch above, projected onto the unmodified
            // Bezier plate's parameters.
            return DesktopCadBrepProjection.Create(project,item,"bezierFace",surface.RootElement.GetProperty("nodes")[0].GetProperty("parameters"),sketch,[0,0,-10],"outside",2.5);
        }
        if (kind is DesktopCadBrepPrimitiveKind.SpatialGuidedSketchLoft or DesktopCadBrepPrimitiveKind.SpatialSketchLoft)
        {
            var sections = new List<CadConstrainedSketchDefinition>();
            // Each pose is (z offset, yaw degrees, pitch degrees). XAxis is the unit X turned
            // about Y by yaw, and YAxis stays perpendicular to it: their dot product cancels to
            // zero and its length is 1. Pose (0,5,-2) gives XAxis about (0.996,0,-0.087).
            foreach (var pose in new[] { (0d,5d,-2d),(24d,-4d,3d),(51d,6d,-4d),(80d,-3d,5d) }) { double yaw=pose.Item2*Math.PI/180, pitch=pose.Item3*Math.PI/180; sections.Add(CreateSketchDefinition() with { Origin=[0,0,pose.Item1], XAxis=[Math.Cos(yaw),0,-Math.Sin(yaw)], YAxis=[Math.Sin(yaw)*Math.Sin(pitch),Math.Cos(pitch),Math.Cos(yaw)*Math.Sin(pitch)] }); }
            // The flag is true only for the guided spatial kind; the two vectors are passed
            // through unchanged.
            return DesktopCadBrepSketches.CreateSpatialLoft(project,item,sections,kind==DesktopCadBrepPrimitiveKind.SpatialGuidedSketchLoft,[2,-1,82],[-1,2,78]);
        }
        if (kind is DesktopCadBrepPrimitiveKind.SketchLoft or DesktopCadBrepPrimitiveKind.GuidedSketchLoft or DesktopCadBrepPrimitiveKind.IndependentGuidedSketchLoft)
        {
            var sections = new List<CadConstrainedSketchDefinition>();
            // Each tuple is (x offset, z offset, width, height). Width replaces the x delta at
            // constraint index 2 and height the y delta at index 5, so the sections are 40x30,
            // 48x34, 44x32 and 40x30 at z 0, 10, 30 and 50.
            foreach (var placement in new[] { (0d,0d,40d,30d),(2d,10d,48d,34d),(-1d,30d,44d,32d),(0d,50d,40d,30d) })
            {
                CadConstrainedSketchDefinition section = CreateSketchDefinition();
                sections.Add(section with { Origin=[placement.Item1,0,placement.Item2], Constraints=section.Constraints.Select((c,i)=>i==2?c with{Value=placement.Item3}:i==5?c with{Value=placement.Item4}:c).ToArray() });
            }
            // Guided is true for both guided kinds, and the last flag is true only for the
            // independent guided loft.
            return DesktopCadBrepSketches.CreateLoft(project,item,sections,default,kind!=DesktopCadBrepPrimitiveKind.SketchLoft,kind==DesktopCadBrepPrimitiveKind.IndependentGuidedSketchLoft);
        }
        (string root, JsonObject parameters) = kind switch
        {
            DesktopCadBrepPrimitiveKind.Box => ("box", new JsonObject { ["origin"] = new JsonArray(0, 0, 0), ["size"] = new JsonArray(40, 30, 20) }),
            DesktopCadBrepPrimitiveKind.Cylinder => ("cylinder", new JsonObject { ["origin"] = new JsonArray(0, 0, 0), ["radius"] = 10, ["height"] = 20 }),
            DesktopCadBrepPrimitiveKind.ArcRectangleSweep => ("arcRectSweep", new JsonObject { ["radius"] = 40, ["angle"] = 90, ["startWidth"] = 10, ["endWidth"] = 20, ["height"] = 8, ["twist"] = 30 }),
            DesktopCadBrepPrimitiveKind.VariableArcRectangleSweep => ("arcRectSweep", new JsonObject { ["radius"] = 48, ["angle"] = 115, ["widths"] = new JsonArray(9,18,13,11), ["heights"] = new JsonArray(5,9,7,12), ["twists"] = new JsonArray(-15,30,-25,40) }),
            DesktopCadBrepPrimitiveKind.PathRectangleSweep => ("pathRectSweep", new JsonObject { ["controlX"]=new JsonArray(0,10,-8,15), ["controlY"]=new JsonArray(0,12,-10,5), ["controlZ"]=new JsonArray(0,20,50,80), ["stations"]=new JsonArray(0,.5,1), ["widths"]=new JsonArray(6,10,5), ["heights"]=new JsonArray(4,7,3), ["twists"]=new JsonArray(0,25,-15), ["frame"]="parallelTransport", ["reference"]=new JsonArray(1,0,0) }),
            DesktopCadBrepPrimitiveKind.GuidedRectangle => ("guidedRectLoft", new JsonObject { ["width"]=100, ["height"]=120, ["stations"]=new JsonArray(0,8,24,40), ["halfWidthOffsets"]=new JsonArray(0,0,0,0), ["bulge"]=0 }),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        // The single node's id and kind are both the root name, and "output" names that same node.
        JsonObject root_object = new()
        {
            ["version"] = 1, ["project"] = project.ToString(), ["item"] = item.ToString(), ["revision"] = 0, ["tolerance"] = 1e-6,
            ["nodes"] = new JsonArray(Node(root, root, parameters)), ["output"] = root
        };
        // Only the variable sweep node is marked version 2; every other node keeps the version 1
        // that Node writes.
        if (kind == DesktopCadBrepPrimitiveKind.VariableArcRectangleSweep) root_object["nodes"]![0]!["version"]=2;
        return Finish(root_object);
    }
    /// <summary>
    /// Describes a closed 40x30 rounded rectangle from 12 poles. Its four segments of four poles
    /// share the corner-free endpoints 0, 3, 6 and 9, and the last segment ends back on pole 0.
    /// </summary>
    public static CadConstrainedSketchDefinition CreateSketchDefinition()
    {
        CadSketchSegment[] segments = [new(Guid.NewGuid(),[0,1,2,3]),new(Guid.NewGuid(),[3,4,5,6]),new(Guid.NewGuid(),[6,7,8,9]),new(Guid.NewGuid(),[9,10,11,0])];
        var constraints = new List<CadSketchConstraint> { new(Guid.NewGuid(),"symmetry",0,6,0,0,null,null) };
        constraints.Add(new(Guid.NewGuid(),"coordinate",0,null,1,0,null,null));
        // Fixes x of pole 0 minus x of pole 6 at 40 (20 minus -20); the delta at index 5 fixes the
        // 30 height the same way along y.
        constraints.Add(new(Guid.NewGuid(),"delta",6,0,0,40,null,null));
        constraints.Add(new(Guid.NewGuid(),"symmetry",3,9,1,0,null,null));
        constraints.Add(new(Guid.NewGuid(),"coordinate",3,null,0,0,null,null));
        constraints.Add(new(Guid.NewGuid(),"delta",9,3,1,30,null,null));
        // Zero deltas keep each endpoint's neighbouring handles level with it, for example pole 1
        // shares pole 0's x of 20 and pole 2 shares pole 3's y of 15.
        foreach ((int from,int to,int c) in new[]{(0,1,0),(0,11,0),(3,2,1),(3,4,1),(6,5,0),(6,7,0),(9,8,1),(9,10,1)}) constraints.Add(new(Guid.NewGuid(),"delta",from,to,c,0,null,null));
        foreach ((int p,int s,int c) in new[]{(1,5,0),(1,11,1),(5,7,1),(2,4,0),(2,10,1),(4,8,1)}) constraints.Add(new(Guid.NewGuid(),"symmetry",p,s,c,0,null,null));
        double[] angles={90,180,-90,0};
        // Each segment gets a start tangent angles[i] and an end tangent angles[i+1], wrapping
        // round: segment 0 leaves (20,0) at 90 degrees and reaches (0,15) at 180 degrees.
        for(int i=0;i<segments.Length;i++){constraints.Add(new(Guid.NewGuid(),"tangent",null,null,null,angles[i],segments[i].Id,false));constraints.Add(new(Guid.NewGuid(),"tangent",null,null,null,angles[(i+1)%segments.Length],segments[i].Id,true));}
        return new([0,0,0],[1,0,0],[0,1,0],[new double[]{20,0},new double[]{20,8},new double[]{11,15},new double[]{0,15},new double[]{-11,15},new double[]{-20,8},new double[]{-20,0},new double[]{-20,-8},new double[]{-11,-15},new double[]{0,-15},new double[]{11,-15},new double[]{20,-8}],segments,constraints,true);
    }
    /// <summary>
    /// The poles form a flat 5x5 grid from -20 to 20 in steps of 10 at z=0, so u=1, v=3 gives
    /// (-10,10,0); the plate is then thickened by 2.5.
    /// </summary>
    private static string CreateSurfacePlate(Guid project, Guid item, DesktopCadBrepPrimitiveKind kind)
    {
        var poles = new JsonArray();
        for (int u = 0; u < 5; u++)
        {
            var row = new JsonArray();
            for (int v = 0; v < 5; v++)
            {
                row.Add(new JsonArray(-20 + u * 10, -20 + v * 10, 0)
                );
            }
            poles.Add(row);
        }
        var surface = new JsonObject { ["poles"] = poles };
        if (kind == DesktopCadBrepPrimitiveKind.NurbsPlate)
        {
            // All weights are 1 except the centre, which is 2, pulling the surface toward the
            // centre pole.
            var weights = new JsonArray(); for (int u=0;u<5;u++) weights.Add(new JsonArray(Enumerable.Range(0,5).Select(v=>(JsonNode)JsonValue.Create(u==2&&v==2?2:1)).ToArray()));
            // Degree 4 with knots [0,1] of multiplicity 5 gives one clamped span, and 5+5-4-1 = 5
            // poles in each direction, matching the grid.
            surface["weights"]=weights; foreach (string d in new[]{"u","v"}){surface[d+"Degree"]=4;surface[d+"Knots"]=new JsonArray(0,1);surface[d+"Multiplicities"]=new JsonArray(5,5);}
        }
        JsonObject root=new(){["version"]=1,["project"]=project.ToString(),["item"]=item.ToString(),["revision"]=0,["tolerance"]=1e-6,
            ["nodes"]=new JsonArray(Node("surface",kind==DesktopCadBrepPrimitiveKind.NurbsPlate?"nurbsFace":"bezierFace",surface),Node("thicken","thicken",new JsonObject{["thickness"]=2.5},"surface")),["output"]="thicken"};
        DesktopCadBrepControlPoints.List(root,true,true); return Finish(root);
    }
    public static string AppendBox(string source, bool unite, CadVector3 origin, CadVector3 size)
    {
        // Origin components may be any finite value within ±10000; each size component must lie in
        // [0.0001, 10000].
        CheckVector(origin, false); CheckVector(size, true);
        return AppendTool(source,unite?"union":"cut","box",new JsonObject{["origin"]=Vector(origin),["size"]=Vector(size)});
    }
    public static string AppendCylinderCut(string source, CadVector3 origin, double radius, double height)
    {
        CheckVector(origin,false); CheckLength(radius); CheckLength(height);
        return AppendTool(source,"cut","cylinder",new JsonObject{["origin"]=Vector(origin),["radius"]=radius,["height"]=height});
    }
    public static string AppendSketchCut(string source, string sketch, double distance)
    {
        // Negative distances are allowed; only the magnitude is limited to [0.0001, 1000].
        if (!double.IsFinite(distance) || Math.Abs(distance) < 1e-4 || Math.Abs(distance) > 1000) throw new InvalidDataException("BREP_SKETCH_CUT_DISTANCE_RANGE");
        // Read reserves room for three new nodes. The sketch must be listed under exactly that
        // node id; SingleOrDefault throws if more than one listed sketch matches.
        JsonObject root = Read(source,3); DesktopCadBrepSketch loaded = DesktopCadBrepSketches.List(source).SingleOrDefault(s => s.Node == sketch) ?? throw new InvalidDataException("SKETCH_NOT_LISTED");
        if (!loaded.Definition.Closed) throw new InvalidDataException("CLOSED_SKETCH_REQUIRED");
        string input = root["output"]!.GetValue<string>();
        // The chain runs sketch to planar profile to extrusion to cut, and the cut takes the
        // previous output first and the tool second.
        string profile = NextId(root, "profile"); root["nodes"]!.AsArray().Add(Node(profile, "planarProfile", new JsonObject(), sketch));
        string tool = NextId(root, "sketch-tool"); root["nodes"]!.AsArray().Add(Node(tool, "extrudeProfile", new JsonObject { ["distance"] = distance }, profile));
        string output = NextId(root, "cut"); root["nodes"]!.AsArray().Add(Node(output, "cut", new JsonObject(), input, tool));
        root["output"] = output; return Finish(root);
    }
    public static string AppendShell(string source, DesktopCadBrepSelection catalog, DesktopCadBrepFaceReference face, double thickness)
    {
        JsonObject root = Read(source,1); var program=JsonSerializer.Deserialize<CadBrepProgram>(source,Json)!;
        if (!double.IsFinite(thickness) || Math.Abs(thickness)<.0001 || Math.Abs(thickness)>1000) throw new InvalidDataException("BREP_SHELL_THICKNESS_RANGE");
        // The selection catalog must come from this exact source text and the same project, item,
        // revision and output, so a catalog built before any edit is rejected as stale.
        if (catalog.SourceFingerprint!=CadBrepDocumentState.Fingerprint(source) || catalog.Project!=program.Project || catalog.Item!=program.Item || catalog.Revision!=program.Revision || catalog.Output!=program.Output) throw new InvalidOperationException("BREP_SELECTION_STALE");
        // The face's instance must belong to a current node, and at least one selectable edge must
        // border that face.
        if (!program.Nodes.Any(n=>n.Instance==face.Instance) || !catalog.Edges.Any(e=>e.Selectable && e.Faces.Contains(face))) throw new InvalidOperationException("BREP_SELECTION_UNAVAILABLE");
        string id=NextId(root,"shell");
        // The removed face is recorded by instance GUID and role, and the shell takes the previous
        // output as its input.
        root["nodes"]!.AsArray().Add(Node(id,"shell",new JsonObject{["thickness"]=thickness,["remove"]=new JsonArray(new JsonObject{["instance"]=face.Instance.ToString(),["role"]=face.Role})},program.Output));
        root["output"]=id; return Finish(root);
    }
    public static string AppendMirror(string source, string axis, double offset, bool keepOriginal)
    {
        // Only lowercase "x", "y" or "z" pass this check.
        if (axis is not ("x"or"y"or"z")) throw new InvalidDataException("MIRROR_PLANE_INVALID");
        if (!double.IsFinite(offset) || Math.Abs(offset)>10000) throw new InvalidDataException("MIRROR_PLANE_INVALID");
        // Room is reserved for two bodies when the original is kept (mirror plus union), otherwise
        // for one.
        JsonObject root = Read(source,keepOriginal?2:1); string input=root["output"]!.GetValue<string>();
        string mirror=NextId(root,"mirror"); root["nodes"]!.AsArray().Add(Node(mirror,"mirrorSolid",new JsonObject{["axis"]=axis,["offset"]=offset},input));
        if(keepOriginal){string u=NextId(root,"union");root["nodes"]!.AsArray().Add(Node(u,"union",new JsonObject(),input,mirror));root["output"]=u;}
        else root["output"]=mirror;
        return Finish(root);
    }
    private static string AppendTool(string source, string operation, string primitive, JsonObject parameters)
    {
        // Reserves two bodies: the tool node, which has no inputs, and the boolean node that
        // combines the previous output with it.
        JsonObject root=Read(source,2); string input=root["output"]!.GetValue<string>();
        string tool=NextId(root,primitive); root["nodes"]!.AsArray().Add(Node(tool,primitive,parameters));
        string output=NextId(root,operation); root["nodes"]!.AsArray().Add(Node(output,operation,new JsonObject(),input,tool));
        root["output"]=output; return Finish(root);
    }
    /// <summary>
    /// Extra is the number of bodies the caller is about to add, so with extra 2 a source already
    /// holding more than 254 logical bodies is refused. Edits are applied to the raw parsed tree,
    /// so fields the typed model ignores stay in the output.
    /// </summary>
    private static JsonObject Read(string source, int extra)
    {
        // A source of JSON null deserializes to null and is reported as empty.
        var program=JsonSerializer.Deserialize<CadBrepProgram>(source,Json)??throw new InvalidDataException("BREP_SOURCE_EMPTY");
        program.Validate();
        if (program.CountLogicalBodies()>256-extra) throw new InvalidOperationException("BREP_NODE_LIMIT");
        JsonObject root=JsonNode.Parse(source)!.AsObject();
        // Checked arithmetic throws on overflow instead of wrapping the revision negative.
        root["revision"]=checked(program.Revision+1L);
        return root;
    }
    private static string Finish(JsonObject root)
    {
        string text=root.ToJsonString(Json);
        // The produced text is deserialized and validated again, so an edit that breaks the
        // program throws here instead of being returned.
        JsonSerializer.Deserialize<CadBrepProgram>(text,Json)!.Validate();
        return text;
    }
    /// <summary>
    /// Each call mints a new instance GUID, and inputs keep the order given, which the boolean
    /// nodes rely on.
    /// </summary>
    private static JsonObject Node(string id,string kind,JsonObject parameters,params string[] inputs) =>
        new(){["id"]=id,["instance"]=Guid.NewGuid().ToString(),["kind"]=kind,["version"]=1,["parameters"]=parameters,["inputs"]=new JsonArray(inputs.Select(x=>(JsonNode)JsonValue.Create(x)!).ToArray())};
    private static string NextId(JsonObject root, string prefix)
    {
        var used=root["nodes"]!.AsArray().Select(n=>n!["id"]!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
        // Returns the smallest free suffix: with "cut-1" and "cut-3" present this yields "cut-2".
        // The comparison is ordinal, so ids differing only in case count as distinct.
        for(int i=1;;i++){string id=prefix+"-"+i;if(!used.Contains(id))return id;}
    }
    private static JsonArray Vector(CadVector3 value)=>new(value.X,value.Y,value.Z);
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching on read, for both
    /// Read and Finish.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Accepts only finite lengths within [0.0001, 10000].
    /// </summary>
    private static void CheckLength(double value){if(!double.IsFinite(value)||value<.0001||value>10000)throw new InvalidDataException("BREP_PRIMITIVE_RANGE");}
    /// <summary>
    /// Positive vectors use the length range per component; others only need to be finite and
    /// within ±10000.
    /// </summary>
    private static void CheckVector(CadVector3 value,bool positive){foreach(double v in new[]{value.X,value.Y,value.Z}){if(positive)CheckLength(v);else if(!double.IsFinite(v)||Math.Abs(v)>10000)throw new InvalidDataException("BREP_PRIMITIVE_RANGE");}}
}
