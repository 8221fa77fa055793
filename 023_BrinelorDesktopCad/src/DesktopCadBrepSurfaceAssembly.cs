/*
 * Edits a B-rep program held as JSON text by changing one sewFaces node's ordered inputs or one
 * thicken node's two-sided distances. Each public method deserializes and validates the whole
 * program, finds the target node by id and kind, and validates the candidate node before comparing
 * it. An edit that changes nothing returns the original text untouched. Any other edit goes
 * through Finish, which bumps Revision, checks the graph budget and reserializes.
 */
using System.Text.Json;
using TorviNia.Core.Procedural;
namespace Brinelor.Desktop.Cad;
public static class DesktopCadBrepSurfaceAssembly
{
    /// <summary>
    /// Web defaults serve both reading and writing, so property naming survives a round trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Node kinds whose output may feed a sew; matching is ordinal, so case must match exactly.
    /// </summary>
    private static readonly HashSet<string> SurfaceKinds=new([
        "bezierFace","nurbsFace","boundaryPatch","faceRegionPatch","localRegionPatch","localTrimPatch",
        "planarProfile","projectTrim","mirrorFace","ruledFace","extendFace","fillBoundary","splitFace","trimFace","sewFaces",
        "sketchFillet","sketchChamfer"],StringComparer.Ordinal);
    /// <summary>
    /// Only surface nodes placed before the sew count; for nodes [bezierFace a, sewFaces s,
    /// nurbsFace b] and node s the result is [a].
    /// </summary>
    public static IReadOnlyList<string> EligibleInputs(string source,string node)
    {
        CadBrepProgram p=Read(source);int i=Index(p,node,"sewFaces");
        return p.Nodes.Take(i).Where(n=>SurfaceKinds.Contains(n.Kind)).Select(n=>n.Id).ToArray();
    }
    public static string SetTwoSided(string source,string node,double positive,double negative)
    {
        // The candidate is validated before the no-op check, so invalid distances always throw.
        CadBrepProgram p=Read(source);int i=Index(p,node,"thicken");CadBrepNode[] n=[.. p.Nodes];JsonElement e=JsonSerializer.SerializeToElement(new{positiveDistance=positive,negativeDistance=negative},Json);CadSurfaceAssemblyParameters.Validate(n[i] with{Version=2,Parameters=e},p.Tolerance);
        // A version 2 node with exactly equal distances returns the source unchanged, with no
        // revision bump; a version 1 node is always rewritten.
        if(n[i].Version==2&&n[i].Parameters.GetProperty("positiveDistance").GetDouble()==positive&&n[i].Parameters.GetProperty("negativeDistance").GetDouble()==negative)return source;
        // The copied array is changed, so p.Nodes itself stays as read.
        n[i]=n[i] with{Version=2,Parameters=e};return Finish(p,n);
    }
    public static string SetOrderedInputs(string source,string node,IReadOnlyList<string> orderedInputs)
    {
        ArgumentNullException.ThrowIfNull(orderedInputs);
        CadBrepProgram p=Read(source);int i=Index(p,node,"sewFaces");HashSet<string> allowed=p.Nodes.Take(i).Where(n=>SurfaceKinds.Contains(n.Kind)).Select(n=>n.Id).ToHashSet(StringComparer.Ordinal);
        // Any id outside the allowed set, such as a later node, another kind or an unknown id,
        // rejects the whole list.
        if(orderedInputs.Any(id=>!allowed.Contains(id)))throw new InvalidDataException("BREP_SURFACE_PROGRAM_INPUT_TYPE");
        CadBrepNode[] n=[.. p.Nodes];CadBrepNode e=n[i] with{Version=2,Inputs=orderedInputs.ToArray()};CadSurfaceAssemblyParameters.Validate(e,p.Tolerance);
        // Order matters: the same ids in a different order count as a change.
        if(n[i].Inputs.SequenceEqual(orderedInputs,StringComparer.Ordinal))return source;
        // A version 1 node keeps version 1 only when exactly two inputs are given; otherwise it
        // becomes version 2.
        n[i]=n[i].Version==1&&orderedInputs.Count==2?e with{Version=1}:e;return Finish(p,n);
    }
    private static CadBrepProgram Read(string source)
    {
        // A JSON null body becomes an error, and program-level validation runs before any node
        // lookup.
        CadBrepProgram p=JsonSerializer.Deserialize<CadBrepProgram>(source,Json)??throw new InvalidDataException("BREP_SOURCE_EMPTY");
        p.Validate();return p;
    }
    private static int Index(CadBrepProgram p,string node,string kind)
    {
        // Both id and kind must match, so an id that belongs to a node of another kind is
        // rejected.
        for(int i=0;i<p.Nodes.Count;i++)if(p.Nodes[i].Id==node&&p.Nodes[i].Kind==kind)return i;
        throw new InvalidDataException("SURFACE_ASSEMBLY_NODE_REQUIRED");
    }
    /// <summary>
    /// Revision is incremented in a checked context, so overflow throws instead of wrapping; an
    /// over-budget program throws before any text is returned.
    /// </summary>
    private static string Finish(CadBrepProgram p,CadBrepNode[] n)
    {var next=p with{Nodes=n,Revision=checked(p.Revision+1)};DesktopCadBrepGraphBudget.Validate(next);return JsonSerializer.Serialize(next,Json);}
}
