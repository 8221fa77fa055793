/*
 * Appends a corner setback node to a serialized B-rep program, after checking that a saved face
 * selection still matches the source and that its three faces meet pairwise along selectable
 * edges. Append chains the new node onto the program's current output, makes it the new output and
 * raises the revision. SelectionPairs and FacesFromPairs convert between the three-face list and
 * its three pairwise combinations.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepCornerSetback
{
    /// <summary>
    /// Web defaults use camelCase names, so the serialized parameters match the lower-case keys
    /// that Append writes by hand.
    /// </summary>
    static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    static readonly double[] DefaultRadii=[1,1,1];
    static readonly double[] DefaultDistances=[6,6,6];
    public static string Append(string source,DesktopCadBrepSelection catalog,IReadOnlyList<DesktopCadBrepFaceReference>faces,double cornerRadius=3,IReadOnlyList<double>?radii=null,IReadOnlyList<double>?distances=null,bool allowProcessed=false)
    {
        var program=JsonSerializer.Deserialize<CadBrepProgram>(source,Json)!;program.Validate();
        // The selection was captured from an earlier source, so a different fingerprint, project,
        // item, revision or output means its face references may no longer apply.
        if(catalog.SourceFingerprint!=CadBrepDocumentState.Fingerprint(source)|| catalog.Project!=program.Project||catalog.Item!=program.Item||catalog.Revision!=program.Revision||catalog.Output!=program.Output)throw new InvalidOperationException("BREP_SELECTION_STALE");
        if(program.CountLogicalBodies()>252)throw new InvalidOperationException("BREP_NODE_LIMIT");
        // Repeated faces are rejected through Distinct, and each face's instance must name an
        // existing node.
        if(faces.Count!=3||faces.Distinct().Count()!=3||faces.Any(face=>!program.Nodes.Any(n=>n.Instance==face.Instance)))throw new InvalidOperationException("CORNER_SETBACK_DISTINCT_FACES");
        // For faces A, B and C, the pairs A–B, A–C and B–C are checked, and each pair needs a
        // selectable edge bounded by both of its faces.
        for(var first=0;first<3;first++)for(var second=first+1;second<3;second++)if(!catalog.Edges.Any(edge=>edge.Selectable&&edge.Faces.Contains(faces[first])&&edge.Faces.Contains(faces[second])))throw new InvalidOperationException("CORNER_SETBACK_COMMON_VERTEX_REQUIRED");
        var parameters=JsonSerializer.SerializeToNode(new{faces,cornerRadius,radii=radii??DefaultRadii,distances=distances??DefaultDistances},Json)!;
        CadCornerSetbackParameters.Validate(JsonSerializer.SerializeToElement(parameters,Json));
        // Picks the lowest free suffix: if corner-setback-1 and corner-setback-2 are taken, index
        // ends at 3.
        int index=1;while(program.Nodes.Any(n=>n.Id=="corner-setback-"+index))index++;
        var identifier="corner-setback-"+index;
        // Edits the parsed JSON tree rather than reserializing program, so the source's other
        // fields are kept as written.
        var root=JsonNode.Parse(source)!.AsObject();
        var nodes=root["nodes"]!.AsArray();
        // The new node's only input is the previous output, and version 2 is written when
        // allowProcessed is set.
        nodes.Add(new JsonObject{["id"]=identifier,["instance"]=Guid.NewGuid().ToString("D"),["kind"]="cornerSetback",["version"]=allowProcessed?2:1,["inputs"]=new JsonArray(program.Output),["parameters"]=parameters});
        // checked throws when the revision increment would overflow, instead of wrapping.
        root["output"]=identifier;root["revision"]=checked(program.Revision+1);
        // The edited text is parsed and validated again before it is returned.
        var updated=root.ToJsonString(Json);JsonSerializer.Deserialize<CadBrepProgram>(updated,Json)!.Validate();return updated;
    }
    public static JsonArray SelectionPairs(JsonNode faces)
    {
        var values=faces.AsArray();if(values.Count!=3)throw new InvalidDataException("CORNER_SETBACK_PARAMETERS");
        // The pair order is fixed as (0,1), (0,2), (1,2), and FacesFromPairs depends on this
        // order.
        return new JsonArray(new JsonArray(values[0]!.DeepClone(),values[1]!.DeepClone()),new JsonArray(values[0]!.DeepClone(),values[2]!.DeepClone()),new JsonArray(values[1]!.DeepClone(),values[2]!.DeepClone()));
    }
    public static JsonArray FacesFromPairs(JsonNode pairs)
    {
        var values=pairs.AsArray();if(values.Count!=3||values.Any(value=>value is not JsonArray{Count:2}))throw new InvalidOperationException("BREP_REBIND_UNRELATED_CHANGE");
        // For [[A,B],[A,C],[B,C]] this takes A and B from the first pair and C from the second.
        var faces=new JsonArray(values[0]![0]!.DeepClone(),values[0]![1]!.DeepClone(),values[1]![1]!.DeepClone());
        // Rebuilding pairs from the recovered faces rejects any input that is not in exact
        // SelectionPairs form, such as [[A,B],[A,C],[B,D]].
        if(!JsonNode.DeepEquals(SelectionPairs(faces),pairs))throw new InvalidOperationException("BREP_REBIND_UNRELATED_CHANGE");
        return faces;
    }
}
