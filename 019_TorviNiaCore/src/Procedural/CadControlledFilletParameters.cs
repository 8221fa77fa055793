/*
 * Checks JSON parameter objects for a fixed set of CAD preview operations and turns datum-bound
 * sketches into world coordinates. Fillet, corner-setback and cut-pattern parameters are only
 * checked: their validators either return or throw an InvalidDataException whose message is a
 * fixed code. Datum planes are deserialized strictly and checked before use. The resolver finds a
 * sketch's single datum dependency in a node list, reads both definitions, and maps the sketch's
 * origin and axes from the datum's local frame into world space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorviNia.Core.Procedural;

/// <summary>Version-bound fixed-vocabulary parameters for the browser CAD preview subset.</summary>
public static class CadControlledFilletParameters
{
    /// <summary>v1 fillet body.</summary>
    public const int LogicalBodyCost = 6;
    /// <summary>v2/v3 controlled curved-edge fillet body.</summary>
    public const int CurvedLogicalBodyCost = 8;
    /// <summary>Maps a fillet operator version to its browser executor logical cost.</summary>
    public static int Cost(int version) => version switch { 1 => LogicalBodyCost, 2 or 3 => CurvedLogicalBodyCost, _ => throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED") };

    /// <summary>Throws when cad.fillet parameters are outside the accepted subset.</summary>
    public static void Validate(JsonElement parameters, int version = 1)
    {
        // The result is discarded; the call only makes versions other than 1, 2 and 3 throw before
        // any parameter is inspected.
        Cost(version);
        // Version 1 needs exactly five keys (radius, propagate, edges, chainEdges, stopEdges);
        // versions 2 and 3 also need a boolean "closed", so six keys. The radius must be a finite
        // number from 0.0001 to 1000 inclusive.
        if (parameters.ValueKind != JsonValueKind.Object || parameters.EnumerateObject().Count() != (version >= 2 ? 6 : 5) || (version >= 2 && (!parameters.TryGetProperty("closed", out var closed) || closed.ValueKind is not (JsonValueKind.True or JsonValueKind.False))) || !parameters.TryGetProperty("radius", out var radius) || radius.ValueKind != JsonValueKind.Number || !radius.TryGetDouble(out var value) || !double.IsFinite(value) || value is < .0001 or > 1000 || !parameters.TryGetProperty("propagate", out var propagate) || propagate.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new InvalidDataException("FILLET_CONTROL_PARAMETERS");
        // There must be exactly one selected edge, 1 to 64 chain edges and up to 64 stop edges,
        // each read as a set of canonical edge keys.
        var edges = Read(parameters, "edges", 1, 1); var chain = Read(parameters, "chainEdges", 1, 64); var stop = Read(parameters, "stopEdges", 0, 64);
        // The selected edge must be in the chain, every stop edge must be in the chain, and the
        // selected edge cannot also be a stop edge.
        if (!chain.Contains(edges.Single()) || !stop.IsSubsetOf(chain) || stop.Overlaps(edges)) throw new InvalidDataException("FILLET_STOP_SELECTION_INVALID");
    }
    /// <summary>
    /// Reads an array of edges, each given as a pair of face references, into ordinal-compared keys
    /// so the same edge written twice is caught.
    /// </summary>
    private static HashSet<string> Read(JsonElement parameters, string name, int minimum, int maximum)
    {
        // Any missing, non-array or out-of-range list fails with one shared code, whatever the
        // reason.
        if (!parameters.TryGetProperty(name, out var values) || values.ValueKind != JsonValueKind.Array || values.GetArrayLength() < minimum || values.GetArrayLength() > maximum) throw new InvalidDataException("FILLET_CHAIN_LIMIT");
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in values.EnumerateArray())
        {
            // Each edge must be a two-element array naming the two faces it lies between.
            if (pair.ValueKind != JsonValueKind.Array || pair.GetArrayLength() != 2) throw new InvalidDataException("EDGE_REFERENCE_INVALID");
            var references = new List<string>();
            foreach (var reference in pair.EnumerateArray())
            {
                // A face reference needs exactly two properties: a non-empty GUID in hyphenated
                // "D" form and a role of 1 to 64 characters. The role may not contain '|' or '/',
                // which are the separators in the key.
                if (reference.ValueKind != JsonValueKind.Object || reference.EnumerateObject().Count() != 2 || !reference.TryGetProperty("instance", out var instance) || instance.ValueKind != JsonValueKind.String || !Guid.TryParseExact(instance.GetString(), "D", out var id) || id == Guid.Empty || !reference.TryGetProperty("role", out var role) || role.ValueKind != JsonValueKind.String || role.GetString() is not { Length: >= 1 and <= 64 } text || text.Contains('|') || text.Contains('/')) throw new InvalidDataException("FACE_REFERENCE_INVALID");
                // Reformatting the GUID gives one lowercase spelling, so upper- and lowercase
                // input produce the same key.
                references.Add(id.ToString("D")+"/"+text);
            }
            // Sorting makes the edge independent of face order, so [A,B] and [B,A] both become
            // "A|B". An edge whose two faces are the same, or a repeated edge, throws.
            references.Sort(StringComparer.Ordinal); if (references[0] == references[1] || !result.Add(string.Join('|', references))) throw new InvalidDataException("DUPLICATE_EDGE");
        }
        return result;
    }
}

/// <summary>Version-bound three-member corner setback preview parameters.</summary>
public static class CadCornerSetbackParameters
{
    /// <summary>One creation plus three terminal projections.</summary>
    public const int LogicalBodyCost = 4;
    /// <summary>Validates numeric setback preview parameters without self-intersection fallback.</summary>
    public static void Validate(JsonElement parameters)
    {
        // Exactly four keys are needed: three faces, a cornerRadius, three radii and three
        // distances. The corner radius is kept as rmax for the ordering checks below.
        if (parameters.ValueKind != JsonValueKind.Object || parameters.EnumerateObject().Count() != 4 || !parameters.TryGetProperty("faces", out var faces) || faces.ValueKind != JsonValueKind.Array || faces.GetArrayLength() != 3 || !parameters.TryGetProperty("cornerRadius", out var corner) || !ValidNumber(corner, out var rmax) || !parameters.TryGetProperty("radii", out var radii) || radii.ValueKind != JsonValueKind.Array || radii.GetArrayLength() != 3 || !parameters.TryGetProperty("distances", out var distances) || distances.ValueKind != JsonValueKind.Array || distances.GetArrayLength() != 3) throw new InvalidDataException("CORNER_SETBACK_PARAMETERS");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var face in faces.EnumerateArray())
        {
            // Uses the same face-reference rules as the fillet edge reader.
            if (face.ValueKind != JsonValueKind.Object || face.EnumerateObject().Count() != 2 || !face.TryGetProperty("instance", out var instance) || instance.ValueKind != JsonValueKind.String || !Guid.TryParseExact(instance.GetString(), "D", out var id) || id == Guid.Empty || !face.TryGetProperty("role", out var role) || role.ValueKind != JsonValueKind.String || role.GetString() is not { Length: >= 1 and <= 64 } text || text.Contains('|') || text.Contains('/')) throw new InvalidDataException("FACE_REFERENCE_INVALID");
            // The key is the normalized GUID plus role, so the three faces must be distinct.
            if (!seen.Add(id.ToString("D") + "/" + text)) throw new InvalidDataException("CORNER_SETBACK_DISTINCT_FACES");
        }
        // Each radius must be strictly below the corner radius; with cornerRadius 2, a radius of 2
        // fails and 1.5 passes.
        foreach (var item in radii.EnumerateArray()) if (!ValidNumber(item, out var r) || r >= rmax) throw new InvalidDataException("CORNER_SETBACK_RADIUS_ORDER");
        // Each distance must be at least twice the corner radius; with cornerRadius 2, distances
        // must be 4 or more.
        foreach (var item in distances.EnumerateArray()) if (!ValidNumber(item, out var distance) || distance < 2 * rmax) throw new InvalidDataException("CORNER_SETBACK_DISTANCE_RANGE");
    }
    /// <summary>
    /// Accepts only finite JSON numbers from 0.0001 to 1000 inclusive. The out value is zero on
    /// failure, and callers throw before reading it.
    /// </summary>
    private static bool ValidNumber(JsonElement value, out double number) { number = 0; return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out number) && double.IsFinite(number) && number is >= .0001 and <= 1000; }
}

/// <summary>Version-bound fixed cut patterns.</summary>
public static class CadCutPatternParameters
{
    /// <summary>Maximum repeated pattern members.</summary>
    public const int MaximumMembers = 16;
    /// <summary>Throws unless members carry distinct instance identities and bounded finite translations; returns the member count.</summary>
    public static int Validate(JsonElement parameters)
    {
        // The object may hold only "members", with 1 to 16 entries.
        if (parameters.ValueKind != JsonValueKind.Object || parameters.EnumerateObject().Count() != 1 || !parameters.TryGetProperty("members", out var members) || members.ValueKind != JsonValueKind.Array || members.GetArrayLength() is < 1 or > MaximumMembers) throw new InvalidDataException("PATTERN_MEMBER_LIMIT");
        // Each member needs exactly two properties. The instance must be a non-empty GUID already
        // written in lowercase "D" form, because the string is compared with its reformatted
        // value. Instances must not repeat. The translation must be three finite numbers, each no
        // larger than 10000 in magnitude.
        var ids = new HashSet<Guid>(); foreach (var item in members.EnumerateArray()) { if (item.ValueKind != JsonValueKind.Object || item.EnumerateObject().Count() != 2 || !item.TryGetProperty("instance", out var i) || i.ValueKind != JsonValueKind.String || !Guid.TryParseExact(i.GetString(), "D", out var id) || id == Guid.Empty || i.GetString() != id.ToString("D") || !ids.Add(id)) throw new InvalidDataException("PATTERN_MEMBER_IDENTITY"); if (item.TryGetProperty("translation", out var t) && t.ValueKind == JsonValueKind.Array && t.GetArrayLength() == 3 && !t.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var value) || !double.IsFinite(value) || Math.Abs(value) > 10000)) continue; throw new InvalidDataException("PATTERN_MEMBER_TRANSLATION"); }
        return members.GetArrayLength();
    }
}

/// <summary>Immutable local XY datum-plane placement.</summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record CadDatumPlaneDefinition(string Name, IReadOnlyList<double> Origin, IReadOnlyList<double> XAxis, IReadOnlyList<double> YAxis)
{
    /// <summary>
    /// Web defaults expect camelCase names (name, origin, xAxis, yAxis); with case-insensitive
    /// matching off, other casings are unmapped and rejected by the Disallow attribute. Missing
    /// constructor parameters also throw.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=false,RespectRequiredConstructorParameters=true};
    /// <summary>Strictly reads exactly four datum fields.</summary>
    public static CadDatumPlaneDefinition Read(JsonElement parameters)
    {
        // Serializer JsonExceptions, such as unknown or missing members, are rethrown as the same
        // InvalidDataException code.
        try
        {
            // Requiring four distinct names rejects duplicate keys before deserialization.
            if (parameters.ValueKind!=JsonValueKind.Object||parameters.EnumerateObject().Count()!=4||parameters.EnumerateObject().Select(p=>p.Name).Distinct(StringComparer.Ordinal).Count()!=4) throw new InvalidDataException("DATUM_PARAMETERS_INVALID");
            var definition=JsonSerializer.Deserialize<CadDatumPlaneDefinition>(parameters,Json)??throw new InvalidDataException("DATUM_PARAMETERS_INVALID"); definition.Validate(); return definition;
        }
        catch(JsonException ex){throw new InvalidDataException("DATUM_PARAMETERS_INVALID",ex);}
    }
    /// <summary>Validates a bounded orthonormal XY frame; the normal component defines no topology on its own.</summary>
    public void Validate()
    {
        if(string.IsNullOrWhiteSpace(Name)||Name.Length>64||Name.Any(char.IsControl)) throw new InvalidDataException("DATUM_NAME_INVALID");
        // Origin and both axes must each have three finite components of at most 10000 in
        // magnitude.
        Vector(Origin);Vector(XAxis);Vector(YAxis);
        // Both axes must be unit length and perpendicular, each within 1e-9. This makes the frame
        // orthonormal, so LocalizeSketch undoes ResolveSketch up to rounding.
        if(Math.Abs(Dot(XAxis,XAxis)-1)>1e-9||Math.Abs(Dot(YAxis,YAxis)-1)>1e-9||Math.Abs(Dot(XAxis,YAxis))>1e-9) throw new InvalidDataException("DATUM_FRAME_INVALID");
    }
    /// <summary>Maps a local orthonormal sketch into its owning world datum.</summary>
    public CadConstrainedSketchDefinition ResolveSketch(CadConstrainedSketchDefinition local)
    {
        ArgumentNullException.ThrowIfNull(local);Validate();local.Validate();
        // The normal is the cross product X × Y; it is computed here rather than stored. For
        // X=(0,1,0) and Y=(0,0,1) it is (1,0,0).
        var normal=new[]{XAxis[1]*YAxis[2]-XAxis[2]*YAxis[1],XAxis[2]*YAxis[0]-XAxis[0]*YAxis[2],XAxis[0]*YAxis[1]-XAxis[1]*YAxis[0]};
        // Only the origin is offset by the datum origin; axes are directions. With datum origin
        // (1,2,3), X=(0,1,0), Y=(0,0,1), a local origin (5,0,0) maps to (1,7,3).
        var world=local with{Origin=Map(local.Origin,true,normal),XAxis=Map(local.XAxis,false,normal),YAxis=Map(local.YAxis,false,normal)};
        // The mapped sketch is checked again before it is returned.
        world.Validate();return world;
    }
    /// <summary>Transforms world in-plane points and direction vectors into this datum's independent coordinates.</summary>
    public CadConstrainedSketchDefinition LocalizeSketch(CadConstrainedSketchDefinition world)
    {
        ArgumentNullException.ThrowIfNull(world);Validate();world.Validate();
        var normal=new[]{XAxis[1]*YAxis[2]-XAxis[2]*YAxis[1],XAxis[2]*YAxis[0]-XAxis[0]*YAxis[2],XAxis[0]*YAxis[1]-XAxis[1]*YAxis[0]};
        // Reverses ResolveSketch: subtracts the datum origin from positions, then projects onto X,
        // Y and the normal. World (1,7,3) in the example above becomes (5,0,0).
        var local=world with{Origin=Local(world.Origin,true,normal),XAxis=Local(world.XAxis,false,normal),YAxis=Local(world.YAxis,false,normal)};
        local.Validate();return local;
    }
    /// <summary>
    /// Computes Origin (for positions only) + XAxis·v0 + YAxis·v1 + normal·v2, one component at a
    /// time.
    /// </summary>
    private double[] Map(IReadOnlyList<double> vector,bool position,double[] normal) => Enumerable.Range(0,3).Select(i=>(position?Origin[i]:0)+XAxis[i]*vector[0]+YAxis[i]*vector[1]+normal[i]*vector[2]).ToArray();
    /// <summary>
    /// Dot products give the local coordinates because the axes and normal are orthonormal.
    /// </summary>
    private double[] Local(IReadOnlyList<double> vector,bool position,double[] normal) { var d=Enumerable.Range(0,3).Select(i=>vector[i]-(position?Origin[i]:0)).ToArray(); return [Dot(d,XAxis),Dot(d,YAxis),Dot(d,normal)]; }
    private static double Dot(IReadOnlyList<double> first,IReadOnlyList<double> second)=>first.Select((value,index)=>value*second[index]).Sum();
    private static void Vector(IReadOnlyList<double> value){if(value==null||value.Count!=3||value.Any(x=>!double.IsFinite(x)||Math.Abs(x)>10000))throw new InvalidDataException("DATUM_COORDINATE_RANGE");}
}

/// <summary>Resolves a viewed feature's local sketch against its graph-owned datum dependency.</summary>
public static class CadDatumSketchResolver
{
    /// <summary>Reads only an exact active sketch whose positive index follows one datum dependency.</summary>
    public static CadConstrainedSketchDefinition Read(CadBrepNode sketch, IReadOnlyList<CadBrepNode> nodes)
    {
        ArgumentNullException.ThrowIfNull(sketch);ArgumentNullException.ThrowIfNull(nodes);
        // Only constrainedSketch versions 1 and 2 with a non-null input list are accepted.
        if(sketch.Kind!="constrainedSketch"||sketch.Version is not(1 or 2)||sketch.Inputs==null) throw new InvalidDataException("DATUM_SKETCH_VERSION_OR_INPUTS");
        var local=CadConstrainedSketchDefinition.Read(sketch.Parameters);
        // A version 1 sketch must have no inputs and is returned in its own coordinates without
        // any datum mapping.
        if(sketch.Version==1){if(sketch.Inputs.Count!=0)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");return local;}
        if(sketch.Inputs.Count!=1)throw new InvalidDataException("DATUM_SKETCH_REFERENCE_REQUIRED");
        // Locates the sketch and its input by Id. A second match of either, or a matching sketch
        // node whose Instance differs, throws.
        int owner=-1,reference=-1;for(var i=0;i<nodes.Count;i++){if(nodes[i].Id==sketch.Id){if(owner!=-1||nodes[i].Instance!=sketch.Instance)throw new InvalidDataException("BREP_NODE_IDENTITY");owner=i;}if(nodes[i].Id==sketch.Inputs[0]){if(reference!=-1)throw new InvalidDataException("BREP_NODE_IDENTITY");reference=i;}}
        // The datum must appear strictly earlier than the sketch. This also rejects a sketch
        // missing from the list (owner -1) and a sketch that lists itself as its input.
        if(reference<0||owner<=reference)throw new InvalidDataException("DATUM_SKETCH_REFERENCE_REQUIRED");
        // The dependency must be a version 1 datumPlane with no inputs of its own.
        var datum=nodes[reference];if(datum.Kind!="datumPlane"||datum.Version!=1||datum.Inputs==null||datum.Inputs.Count!=0)throw new InvalidDataException("DATUM_SKETCH_REFERENCE_REQUIRED");
        return CadDatumPlaneDefinition.Read(datum.Parameters).ResolveSketch(local);
    }
}
