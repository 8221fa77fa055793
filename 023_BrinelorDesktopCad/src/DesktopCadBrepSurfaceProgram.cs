/*
 * Compiles a JSON surface-program definition into the serialized source of a CadBrepProgram.
 * Compile and CompileCreatedRevision both run CompileCore; CompileCreatedRevision also passes a
 * parsed previous program, so instance GUIDs, tolerance and an incremented revision carry over.
 * CompileCore walks the nodes in order and checks each node's id, kind, version and inputs against
 * the catalog and against nodes already accepted. It then rewrites the node's parameters by asset
 * lookup, pattern expansion or reference resolution, and ValidateTypes gives the node an output
 * type that later inputs are checked against. The finished graph must end in a solid and pass
 * budget and size checks before it is serialized.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>Desktop-owned surface command source compiler; never consumes Cloud files or wire toolIds.</summary>
public static class DesktopCadBrepSurfaceProgram
{
    /// <summary>
    /// Web defaults give camelCase names. Disallowing unmapped members makes any unknown property
    /// in a definition or previous source fail deserialization. MaxDepth 32 bounds nesting.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        MaxDepth         = 32, RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Kinds admitted by every catalog from v22 on; the ordinal comparison makes kind tokens
    /// case-sensitive.
    /// </summary>
    static readonly HashSet<string> Kinds = new(StringComparer.Ordinal) { "box", "cylinder", "cut", "union",
        "shell", "fillet", "chamfer", "bezierFace", "nurbsFace", "boundaryPatch", "sewFaces", "thicken",
        "arcRectSweep", "pathRectSweep", "constrainedSketch", "planarProfile", "extrudeProfile", "sketchLoft", "loftGuide", "guidedSketchLoft",
        "projectTrim", "cutPattern", "controlledFillet" };
    /// <summary>
    /// Kinds added in later catalogs, each mapped to the first catalog that admits it;
    /// SupportedNodeKinds compares only the numeric suffix of each value.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> AdditionalKinds = new Dictionary<string, string>(StringComparer.Ordinal)
    { ["datumPlane"]="desktop-brep-tools-v42", ["guidedRectLoft"]="desktop-brep-tools-v42", ["mirrorFace"]="desktop-brep-tools-v23", ["mirrorSolid"]="desktop-brep-tools-v23", ["nurbsCurve"]="desktop-brep-tools-v24", ["ruledFace"]="desktop-brep-tools-v24", ["extendFace"]="desktop-brep-tools-v25", ["fillBoundary"]="desktop-brep-tools-v26", ["intersectFaces"]="desktop-brep-tools-v27", ["splitFace"]="desktop-brep-tools-v27", ["trimFace"]="desktop-brep-tools-v30",["revolveProfile"]="desktop-brep-tools-v44", ["circleSketch"]="desktop-brep-tools-v44" };

    /// <summary>
    /// Returns the exact persisted create-node token set admitted by the internal catalog.
    /// </summary>
    public static IReadOnlyList<string> SupportedNodeKinds(
        string catalog="desktop-brep-tools-v45")
    {
        if(!DesktopCadBrepToolCatalog.IsSupported(catalog))
            throw new NotSupportedException("BREP_TOOL_VERSION");
        // Example: for v27 the result is every base kind plus mirrorFace and mirrorSolid (v23),
        // nurbsCurve and ruledFace (v24), extendFace (v25), fillBoundary (v26), and intersectFaces
        // and splitFace (v27). trimFace (v30), datumPlane (v42) and revolveProfile (v44) stay out,
        // and the result is sorted ordinally.
        int version = CatalogVersion(catalog);
        // Catalogs before v22 admit no kinds, so every node under them would be rejected as
        // unsupported.
        if(version<CatalogVersion("desktop-brep-tools-v22")) return Array.Empty<string>();
        return Kinds.Concat(AdditionalKinds.Where(pair=>version>=CatalogVersion(pair.Value))
            .Select(pair=>pair.Key)).Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Creates revision 0 with fresh instance GUIDs and the default 1e-6 tolerance; catalogs v22
    /// through v45 are accepted.
    /// </summary>
    public static string Compile(Guid project,Guid item,Guid workspace,JsonElement definition,
        IReadOnlyList<DesktopCadBrepSurfaceAsset> assets,string catalog="desktop-brep-tools-v45")
        => CompileCore(project,item,workspace,definition,assets,catalog,null);

    /// <summary>Creation alone; existing revisions use preservation.</summary>
    public static string CompileCreatedRevision(Guid project,Guid item,Guid workspace,
        JsonElement definition,IReadOnlyList<DesktopCadBrepSurfaceAsset> assets,string previousSource,string catalog)
    {
        // Revision-based creation admits only catalogs v43 to v45, a narrower range than
        // CompileCore's v22 to v45.
        if(catalog is not "desktop-brep-tools-v45" and not "desktop-brep-tools-v44" and not "desktop-brep-tools-v43")
            throw new NotSupportedException("BREP_TOOL_VERSION");
        // A null result counts as an identity failure; malformed JSON or unknown properties throw
        // from the serializer instead.
        var previous=JsonSerializer.Deserialize<CadBrepProgram>(previousSource,Json)
            ??throw new InvalidDataException("BREP_CREATION_IDENTITY");
        previous.Validate();
        // The previous program must belong to the same project and item. The workspace is not
        // compared; in CompileCore it is used for the empty check and for freezing and resolving
        // assets.
        if(previous.Project!=project||previous.Item!=item)throw new InvalidDataException("BREP_CREATION_IDENTITY");
        return CompileCore(project,item,workspace,definition,assets,catalog,previous);
    }

    static string CompileCore(Guid project,Guid item,Guid workspace,JsonElement definition,
        IReadOnlyList<DesktopCadBrepSurfaceAsset> assets,string catalog,CadBrepProgram? previous)
    {
        // Admits exactly catalogs v22 through v45; finer per-kind version gates follow inside the
        // node loop.
        if(catalog is not "desktop-brep-tools-v45" and not "desktop-brep-tools-v44" and not "desktop-brep-tools-v43" and not "desktop-brep-tools-v42"
           and not "desktop-brep-tools-v41" and not "desktop-brep-tools-v40" and not "desktop-brep-tools-v39" and not "desktop-brep-tools-v38"
           and not "desktop-brep-tools-v37" and not "desktop-brep-tools-v36" and not "desktop-brep-tools-v35" and not "desktop-brep-tools-v34"
           and not "desktop-brep-tools-v33" and not "desktop-brep-tools-v32" and not "desktop-brep-tools-v31" and not "desktop-brep-tools-v30"
           and not "desktop-brep-tools-v29" and not "desktop-brep-tools-v28" and not "desktop-brep-tools-v27" and not "desktop-brep-tools-v26"
           and not "desktop-brep-tools-v25" and not "desktop-brep-tools-v24" and not "desktop-brep-tools-v23" and not "desktop-brep-tools-v22")
            throw new NotSupportedException("BREP_TOOL_VERSION");
        if(project==Guid.Empty||item==Guid.Empty||workspace==Guid.Empty)
            throw new InvalidDataException("BREP_CREATION_IDENTITY");
        // The definition must be a JSON object whose raw text is at most 64 KiB of UTF-8; this is
        // checked before the model is built.
        if(definition.ValueKind!=JsonValueKind.Object||Encoding.UTF8.GetByteCount(definition.GetRawText())>65536)
            throw new InvalidDataException("BREP_SURFACE_PROGRAM_LIMIT");
        // Runs before deserialization, so repeated property names and any caller-supplied instance
        // key are rejected at any depth, parameters included. As a result, instance keys in the
        // output are only those written by this compiler.
        CheckProperties(definition);
        var model=JsonSerializer.Deserialize<DesktopCadBrepSurfaceProgramDefinition>(definition,Json)
            ??throw new InvalidDataException("BREP_SURFACE_PROGRAM_SCHEMA");
        // Definitions must declare version 1 and hold 1 to 256 nodes.
        if(model.Version!=1||model.Nodes is null||model.Nodes.Count<1||model.Nodes.Count>256)
            throw new InvalidDataException("BREP_SURFACE_PROGRAM_VERSION_OR_LIMIT");
        // Assets are frozen once, before the loop, and every nurbsFace asset reference resolves
        // against this frozen set.
        var frozen=DesktopCadBrepSurfaceAssets.Freeze(workspace,assets);
        var nodes=new List<CadBrepNode>();
        // ids maps accepted node ids to instance GUIDs, and types maps them to output types. Both
        // grow only after a node passes, so inputs and references can name only earlier nodes;
        // this rules out cycles and self-references.
        var ids=new Dictionary<string,Guid>(StringComparer.Ordinal);
        var types=new Dictionary<string,string>(StringComparer.Ordinal);
        foreach(var node in model.Nodes)
        {
            // Ids are 1 to 64 ASCII letters, digits, hyphens or underscores, compared ordinally,
            // and must not repeat an earlier node's id.
            if(node is null||node.Id is null||node.Id.Length<1||node.Id.Length>64||node.Id.Any(c=>!char.IsAsciiLetterOrDigit(c)
               &&c is not ('-'or'_'))||ids.ContainsKey(node.Id))throw new InvalidDataException("BREP_NODE_IDENTITY");
            if(!SupportedNodeKinds(catalog).Contains(node.Kind,StringComparer.Ordinal))
                throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED");
            // Inputs may be empty, but each must name an earlier node exactly once; a repeated
            // input such as [a, a] fails the Distinct count.
            if(node.Inputs is null||node.Inputs.Any(id=>id is null||!ids.ContainsKey(id))||node.Inputs.Distinct(StringComparer.Ordinal).Count()!=node.Inputs.Count)
                throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
            // constrainedSketch version 2 needs catalog v42 or later.
            if(node.Kind=="constrainedSketch"&&node.Version==2&&catalog is not "desktop-brep-tools-v45" and not "desktop-brep-tools-v44" and not "desktop-brep-tools-v43" and not "desktop-brep-tools-v42")
                throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED");
            // sewFaces and thicken version 2 need catalog v40 or later.
            if(node.Version==2&&node.Kind is "sewFaces" or "thicken"&&catalog is not "desktop-brep-tools-v45" and not "desktop-brep-tools-v44" and not "desktop-brep-tools-v43" and not "desktop-brep-tools-v42" and not "desktop-brep-tools-v41" and not "desktop-brep-tools-v40") throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED");
            // arcRectSweep allows version 1 under every catalog and version 2 from v36; any other
            // version is rejected.
            if(node.Kind=="arcRectSweep"&&node.Version!=1&&!(node.Version==2&&catalog is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36"))throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED");
            // Version 2 of sketchLoft and guidedSketchLoft, and version 3 of loftGuide, need
            // catalog v37 or later.
            if(((node.Kind=="sketchLoft"||node.Kind=="guidedSketchLoft")&&node.Version==2||node.Kind=="loftGuide"&&node.Version==3)&&catalog is not "desktop-brep-tools-v45" and not "desktop-brep-tools-v44" and not "desktop-brep-tools-v43" and not "desktop-brep-tools-v42" and not "desktop-brep-tools-v41" and not "desktop-brep-tools-v40" and not "desktop-brep-tools-v39" and not "desktop-brep-tools-v38" and not "desktop-brep-tools-v37")throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED");
            // fillBoundary allows version 1 anywhere and version 2 only under catalogs v29 through
            // v45.
            if(node.Kind=="fillBoundary"&&node.Version!=1&&!(node.Version==2&&catalog is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36"))throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED");
            if(node.Parameters.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("BREP_PARAMETERS_INVALID");
            // expanded holds the parameters stored in the compiled node. They are the resolved
            // asset, or the expanded pattern for cutPattern under v23 to v45. In every other case,
            // including cutPattern under v22, they are the parameters with node references swapped
            // for instance GUIDs.
            JsonElement expanded;
            // A parameters object holding assetSha256 is a whole-asset reference. Only nurbsFace
            // may use it, it must be the sole property, and the node then stores the resolved
            // asset instead of the reference.
            if(node.Parameters.TryGetProperty("assetSha256",out var assetProperty))
            {
                if(node.Kind!="nurbsFace"||node.Parameters.EnumerateObject().Count()!=1||assetProperty.ValueKind!=JsonValueKind.String)
                    throw new InvalidDataException("BREP_SURFACE_PROGRAM_ASSET");
                var asset=JsonSerializer.Deserialize<DesktopCadBrepNodeParameters.AssetReference>(node.Parameters,Json)!;
                expanded=DesktopCadBrepSurfaceAssets.Resolve(workspace,frozen,asset.AssetSha256);
            }
            else expanded=node.Kind=="cutPattern"&&(catalog is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26")
                ? ExpandPattern(node.Parameters)
                : JsonSerializer.SerializeToElement(ResolveReferences(node.Parameters,ids),Json);
            // Type checking sees only earlier nodes' types; this node's type is recorded after it
            // is added.
            var outputType=ValidateTypes(node,types);
            // An instance GUID is reused only when the previous program has a node with the same
            // id, kind and version; changing any of these yields a new GUID. SingleOrDefault
            // throws if more than one previous node matches.
            var instance=previous?.Nodes.SingleOrDefault(old=>old.Id==node.Id&&old.Kind==node.Kind&&old.Version==node.Version)?.Instance??Guid.NewGuid();
            nodes.Add(new CadBrepNode(node.Id,instance,node.Kind,node.Version,node.Inputs.ToArray(),expanded));ids.Add(node.Id,instance);types.Add(node.Id,outputType);
        }
        // Output must name an accepted node of type solid; for example, a program ending in a
        // sewFaces shell fails here.
        if(model.Output is null||!types.TryGetValue(model.Output,out var resultType)||resultType!="solid")
            throw new InvalidDataException("BREP_SURFACE_PROGRAM_SOLID_REQUIRED");
        // Revision is 0 for creation and the previous revision plus one otherwise, with checked
        // arithmetic making overflow throw. Tolerance carries over from the previous program or
        // defaults to 1e-6.
        var program=new CadBrepProgram(1,project,item,previous is null?0:checked(previous.Revision+1),
            previous?.Tolerance??1e-6,nodes,model.Output);
        DesktopCadBrepGraphBudget.Validate(program);
        // From v42, each node is validated against the definition's raw parameters rather than the
        // expanded form; Single cannot fail because ids are unique.
        if(catalog is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42")
            foreach(var node in program.Nodes)DesktopCadBrepNodeParameters.Validate(node,model.Nodes.Single(n=>n.Id==node.Id).Parameters);
        var source=JsonSerializer.Serialize(program,Json);
        // The serialized source is capped at 64 MiB of UTF-8.
        if(Encoding.UTF8.GetByteCount(source)>64*1024*1024)throw new InvalidDataException("BREP_SOURCE_LIMIT");
        return source;
    }

    /// <summary>
    /// Checks the count and types of a node's inputs against its kind, then returns the output type
    /// that later nodes see; unknown kinds throw as unsupported.
    /// </summary>
    static string ValidateTypes(DesktopCadBrepSurfaceProgramNode node,IReadOnlyDictionary<string,string> types)
    {
        // Input types keep the node's input order, so an ordered pattern such as splitFace's
        // [face, intersection-curve] rejects swapped inputs. Indexing types cannot miss, because
        // every input was already checked against ids.
        var t=node.Inputs.Select(id=>types[id]).ToArray();
        // Count ranges apply to fillBoundary (3 to 8 nurbs curves), sewFaces (exactly 2, or 2 to
        // 16 for version 2, faces or shells) and sketchLoft (2 to 8 wires). Example:
        // guidedSketchLoft needs four wires then two curves, and a curve comes only from
        // loftGuide, which itself consumes four wires.
        var valid=node.Kind switch
        {
            "bezierFace" or "nurbsFace" or "boundaryPatch"=>t.Length==0,
            "pathRectSweep" or "box" or "cylinder"=>t.Length==0,
            "arcRectSweep" or "guidedRectLoft"=>t.Length==0,
            "datumPlane"=>t.Length==0,
            "constrainedSketch"=>node.Version==2?t is [string datumType]&&datumType=="datum":t.Length==0,
            "nurbsCurve"=>t.Length==0,
            "ruledFace"=>t is ["nurbs-curve","nurbs-curve"],
            "extendFace"=>t is ["face"],
            "intersectFaces"=>t is ["face","face"],
            "splitFace"=>t is ["face","intersection-curve"],
            "trimFace"=>t is ["face"],
            "fillBoundary"=>t.Length is >=3 and <=8&&t.All(type=>type=="nurbs-curve"),
            "planarProfile"=>t is ["wire"],
            "circleSketch"=>t.Length==0,
            "revolveProfile"=>t is ["face"],
            "extrudeProfile"=>t is ["face"],
            "sewFaces"=>(node.Version==2?t.Length is >=2 and <=16:t.Length==2)&&t.All(type=>type is "face" or "shell"),
            "thicken"=>t.Length==1&&t[0] is "face" or "shell",
            "projectTrim"=>t is ["face","wire"],
            "mirrorFace"=>t is ["face"],
            "mirrorSolid"=>t is ["solid"],
            "cutPattern" or "cut" or "union"=>t is ["solid","solid"],
            "chamfer" or "shell" or "fillet" or "controlledFillet"=>t is ["solid"],
            "sketchLoft"=>t.Length is >=2 and <=8&&t.All(type=>type=="wire"),
            "loftGuide"=>t.Length==4&&t.All(type=>type=="wire"),
            "guidedSketchLoft"=>t is ["wire","wire","wire","wire","curve","curve"],
            _=>throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED")
        };
        if(!valid)throw new InvalidDataException("BREP_SURFACE_PROGRAM_INPUT_TYPE");
        // A wire comes from constrainedSketch or circleSketch, a shell only from sewFaces, a curve
        // only from loftGuide, and a datum only from datumPlane. Any solid-producing kind may
        // serve as the program output.
        return node.Kind switch { "bezierFace" or "nurbsFace" or "boundaryPatch"=>"face","pathRectSweep" or "box" or "cylinder"=>"solid","arcRectSweep" or "guidedRectLoft"=>"solid", "datumPlane"=>"datum",
            "constrainedSketch"=>"wire","nurbsCurve"=>"nurbs-curve","ruledFace"=>"face","extendFace"=>"face","intersectFaces"=>"intersection-curve","splitFace"=>"face","trimFace"=>"face",
            "fillBoundary"=>"face",
            "planarProfile"=>"face","circleSketch"=>"wire","revolveProfile"=>"solid","extrudeProfile"=>"solid",
            "sewFaces"=>"shell","thicken"=>"solid","projectTrim"=>"face","mirrorFace"=>"face","mirrorSolid"=>"solid","cutPattern" or "cut" or "union"=>"solid",
            "chamfer" or "shell" or "fillet" or "controlledFillet"=>"solid",
            "sketchLoft"=>"solid","loftGuide"=>"curve","guidedSketchLoft"=>"solid",_=>throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED") };
    }

    /// <summary>
    /// Rebuilds a parameter tree as a JsonNode, copying scalars and recursing into arrays and
    /// objects. An object holding node or role is a reference and must be exactly {node, role}:
    /// node names any earlier id, listed in inputs or not, and role is a 1 to 128 character string
    /// without control characters. Example: {edge: {node: base, role: top}} becomes {edge:
    /// {instance: base's GUID, role: top}}.
    /// </summary>
    static JsonNode ResolveReferences(JsonElement value,IReadOnlyDictionary<string,Guid> ids)
    {
        if(value.ValueKind==JsonValueKind.Array)
            return new JsonArray(value.EnumerateArray().Select(child=>ResolveReferences(child,ids)).ToArray());
        if(value.ValueKind!=JsonValueKind.Object)return JsonNode.Parse(value.GetRawText())!;
        // When only role is present, node stays an undefined element and fails the string check,
        // so a half-formed reference throws too.
        if(value.TryGetProperty("node",out var node)||value.TryGetProperty("role",out _))
        {
            if(value.EnumerateObject().Count()!=2||node.ValueKind!=JsonValueKind.String||!ids.TryGetValue(node.GetString()!,out var instance)||
               !value.TryGetProperty("role",out var role)||role.ValueKind!=JsonValueKind.String||role.GetString() is not {Length:>=1 and <=128} r||r.Any(char.IsControl))
                throw new InvalidDataException("BREP_SURFACE_PROGRAM_REFERENCE");
            return new JsonObject{["instance"]=instance,["role"]=r};
        }
        var result=new JsonObject();
        foreach(var property in value.EnumerateObject())result.Add(property.Name,ResolveReferences(property.Value,ids));
        return result;
    }

    /// <summary>
    /// Accepts only {members: [...]} with 1 to 16 members. Each member must hold exactly an id and
    /// a translation, and ids follow the node-id rules and must be unique within the pattern.
    /// </summary>
    static JsonElement ExpandPattern(JsonElement parameters)
    {
        if(parameters.EnumerateObject().Count()!=1||!parameters.TryGetProperty("members",out var members)||
           members.ValueKind!=JsonValueKind.Array||members.GetArrayLength() is <1 or >16)
            throw new InvalidDataException("PATTERN_MEMBER_LIMIT");
        var ids=new HashSet<string>(StringComparer.Ordinal);var expanded=new JsonArray();
        foreach(var member in members.EnumerateArray())
        {
            if(member.ValueKind!=JsonValueKind.Object||member.EnumerateObject().Count()!=2||
               !member.TryGetProperty("id",out var id)||id.ValueKind!=JsonValueKind.String||id.GetString() is not {Length:>=1 and <=64}
               identity||identity.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not ('-'or'_'))||!ids.Add(identity)||
               !member.TryGetProperty("translation",out var translation))
                throw new InvalidDataException("PATTERN_MEMBER_IDENTITY");
            // Member ids are dropped. Each member becomes a fresh GUID, new on every compile and
            // never reused from a previous program, plus a copy of its translation.
            expanded.Add(new JsonObject{["instance"]=Guid.NewGuid(),["translation"]=JsonNode.Parse(translation.GetRawText())!});
        }
        var result=JsonSerializer.SerializeToElement(new JsonObject{["members"]=expanded},Json);
        // The rebuilt members object is validated by CadCutPatternParameters before it is stored.
        CadCutPatternParameters.Validate(result);return result;
    }

    /// <summary>
    /// Walks the whole tree and rejects a repeated property name within one object, or any property
    /// named instance. Enumerating a JsonElement yields duplicate names, which is why duplicates
    /// can be detected here.
    /// </summary>
    static void CheckProperties(JsonElement value)
    {
        if(value.ValueKind==JsonValueKind.Array)foreach(var child in value.EnumerateArray())CheckProperties(child);
        if(value.ValueKind!=JsonValueKind.Object)return;var names=new HashSet<string>(StringComparer.Ordinal);
        foreach(var p in value.EnumerateObject())
        {
            if(!names.Add(p.Name)||p.Name=="instance")throw new InvalidDataException("BREP_SURFACE_PROGRAM_IDENTITY_OR_DUPLICATE");
            CheckProperties(p.Value);
        }
    }

    /// <summary>
    /// Parses the digits after the prefix length, so desktop-brep-tools-v45 gives 45. The prefix
    /// text itself is not compared, and a non-numeric suffix throws from int.Parse.
    /// </summary>
    internal static int CatalogVersion(string value)=>int.Parse(value.AsSpan("desktop-brep-tools-v".Length),
        CultureInfo.InvariantCulture);
}
