/*
 * Describes a versioned B-rep construction program as a list of operator nodes, and checks that
 * the program is well formed before any geometry is built. Validate walks the nodes in list order.
 * For each node it checks identity, the version and kind pair, input references and the parameters
 * for that kind. Many kinds go to separate parameter validators, while circle sketches, revolves
 * and external solids use the private helpers here. A node's inputs must name nodes already
 * accepted, so the list has to be in dependency order; the last checks are the output id and the
 * weighted size from CountLogicalBodies.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Procedural;

/// <summary>
/// Deserialization rejects JSON members that match no record parameter, so a stray top-level key
/// fails instead of being silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBrepProgram(int Version
    ,Guid Project
    ,Guid Item
    ,long Revision
    ,double Tolerance
    ,IReadOnlyList<CadBrepNode> Nodes
    ,string Output
){
    /// <summary>
    /// Caps both the raw node count and the weighted total from CountLogicalBodies, so a program
    /// under 256 nodes can still fail once costly kinds add their weight.
    /// </summary>
    public const int MaximumNodes=256;
    /// <summary>
    /// Upper bound, in characters, on the programSource string of an externalSolid node.
    /// </summary>
    public const int MaximumProgramSourceChars=1024*1024;
    /// <summary>
    /// These name lists must stay in ordinal sorted order, because each validator sorts a node's
    /// property names ordinally and compares whole sequences; an entry out of order would reject
    /// every node of that kind.
    /// </summary>
    static readonly string[] CircleFields=["origin","radius","segment","xAxis","yAxis"];
    static readonly string[] RevolveFields=["angle","axisDirection","axisOrigin"];
    /// <summary>
    /// Version 1 circle lofts compare axes with these by exact equality, so an xAxis of [1,0,1e-7]
    /// fails there even though it passes the unit-frame tolerance check.
    /// </summary>
    static readonly double[] UnitX=[1,0,0];
    static readonly double[] UnitY=[0,1,0];
    static readonly string[] ExternalSolidFields=["data","faceTable","format","outputId","programParams","programSource","sha256"];
    /// <summary>
    /// Reads a required 3-vector: the property must be an array of exactly three finite JSON
    /// numbers, otherwise BREP_PARAMETERS_INVALID; each call builds a fresh double[].
    /// </summary>
    static double[] Read(
        JsonElement parameters
        ,string name
    ){
        if(!parameters.TryGetProperty(name,out var value)||value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=3||value.EnumerateArray().Any(v=>v.ValueKind!=JsonValueKind.Number||!double.IsFinite(v.GetDouble())))throw new InvalidDataException("BREP_PARAMETERS_INVALID");
        return value.EnumerateArray().Select(v=>v.GetDouble()).ToArray();
    }
    /// <summary>
    /// Reads a required finite number and checks it against an inclusive range, so the minimum and
    /// maximum values themselves are accepted.
    /// </summary>
    static double Number(
        JsonElement parameters
        ,string name
        ,double minimum
        ,double maximum
    ){
        if(!parameters.TryGetProperty(name,out var value)||value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out var number)||!double.IsFinite(number)||number<minimum||number>maximum)throw new InvalidDataException("BREP_PARAMETERS_INVALID");
        return number;
    }
    /// <summary>
    /// A circle sketch takes no inputs, only version 1, and exactly the five CircleFields; a
    /// missing, extra or repeated name fails the sequence comparison before any value is read.
    /// </summary>
    static void ValidateCircleSketch(CadBrepNode node){
        if(node.Version!=1||node.Inputs.Count!=0)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
        var parameters=node.Parameters;
        if(!parameters.EnumerateObject().Select(x=>x.Name).Order(StringComparer.Ordinal)
            .SequenceEqual(CircleFields))
            throw new InvalidDataException("BREP_PARAMETERS_INVALID");
        var xAxis=Read(parameters,"xAxis");
        var yAxis=Read(parameters,"yAxis");
        // Origin is only checked for shape here; version 1 lofts read its z value later.
        Read(parameters,"origin");
        // Both axes must be unit length and perpendicular within 1e-9; xAxis [0.6,0.8,0] with
        // yAxis [-0.8,0.6,0] passes, with lengths 1 and dot product -0.48+0.48=0.
        if(Math.Abs(Math.Sqrt(xAxis.Sum(v=>v*v))-1)>1e-9
            ||Math.Abs(Math.Sqrt(yAxis.Sum(v=>v*v))-1)>1e-9
            ||Math.Abs(xAxis.Zip(yAxis).Sum(t=>t.First*t.Second))>1e-9
        )throw new InvalidDataException("SKETCH_FRAME_INVALID");
        Number(parameters,"radius",.01,1000);
        // The field is known to exist after the name check; its string must parse as a GUID other
        // than the all-zero one.
        if(!parameters.GetProperty("segment").TryGetGuid(out Guid segment)||segment==Guid.Empty)
            throw new InvalidDataException("BREP_PARAMETERS_INVALID");
    }
    /// <summary>
    /// Instance method because it searches Nodes: a revolve has exactly one input, and that input
    /// must be a planarProfile node.
    /// </summary>
    void ValidateRevolve(CadBrepNode node){
        if(node.Version!=1||node.Inputs.Count!=1||!Nodes.Any(n=>n.Id==node.Inputs[0]&&n.Kind=="planarProfile"))throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
        var parameters=node.Parameters;
        if(!parameters.EnumerateObject().Select(x=>x.Name).Order(StringComparer.Ordinal)
            .SequenceEqual(RevolveFields))
            throw new InvalidDataException("BREP_PARAMETERS_INVALID");
        Read(parameters,"axisOrigin");
        // Rejects a degenerate axis: the squared length must reach 1e-18, meaning a length of at
        // least 1e-9; the direction need not be normalized.
        if(Read(parameters,"axisDirection").Sum(v=>v*v)<1e-18)throw new InvalidDataException("BREP_PARAMETERS_INVALID");
        // Sweep angle in degrees-style range from .001 to 360 inclusive, so a full turn is allowed
        // but zero is not.
        Number(parameters,"angle",.001,360);
    }
    /// <summary>
    /// An external solid has no inputs and must carry exactly the seven ExternalSolidFields;
    /// environment, programGroup and programParamMeta are optional, are left out of the name
    /// comparison and are checked on their own.
    /// </summary>
    static void ValidateExternalSolid(CadBrepNode node){
        if(node.Inputs?.Count!=0)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
        var properties=node.Parameters;
        // Environment must be an object of at most 1024 raw characters and programGroup a string
        // of 1 to 64 characters; programParamMeta must be an object whose entries are objects,
        // each with optional unit, label, type, finite min and max, and min not above max. Format
        // must equal the fixed occt-brep-zlib-base64 string. Data is either empty or 16 to
        // 67108864 characters, and sha256 is empty exactly when data is empty, else 64 characters.
        // OutputId and programSource must be non-empty and bounded, programParams an object and
        // faceTable a non-empty array.
        if(!properties.EnumerateObject().Select(x=>x.Name).Where(n=>n is not "environment"and not "programParamMeta"and not "programGroup")
            .Order(StringComparer.Ordinal).SequenceEqual(ExternalSolidFields)
            ||(properties.TryGetProperty("environment",out var environment)
                &&(environment.ValueKind!=JsonValueKind.Object||environment.GetRawText().Length>1024))
            ||(properties.TryGetProperty("programGroup",out var programGroup)
                &&(programGroup.ValueKind!=JsonValueKind.String
                    ||programGroup.GetString() is not{ Length:>0 and<=64}))
            ||(properties.TryGetProperty("programParamMeta",out var meta)
                &&(meta.ValueKind!=JsonValueKind.Object
                    ||meta.GetRawText().Length>32*1024
                    ||meta.EnumerateObject().Any(m=>
                        m.Value.ValueKind!=JsonValueKind.Object
                        ||(m.Value.TryGetProperty("unit",out var unit)&&unit.GetString() is not("mm"or"deg"or"none"))
                        ||(m.Value.TryGetProperty("label",out var label)
                            &&label.GetString() is not{ Length:>0 and<=64})
                        ||(m.Value.TryGetProperty("type",out var type)
                            &&type.GetString() is not("number"or"int"or"bool"))
                        ||(m.Value.TryGetProperty("min",out var minimum)
                            &&(minimum.ValueKind!=JsonValueKind.Number||!double.IsFinite(minimum.GetDouble())))
                        ||(m.Value.TryGetProperty("max",out var maximum)
                            &&(maximum.ValueKind!=JsonValueKind.Number||!double.IsFinite(maximum.GetDouble())))
                        ||(m.Value.TryGetProperty("min",out minimum)
                            &&m.Value.TryGetProperty("max",out maximum)
                            &&minimum.ValueKind==JsonValueKind.Number
                            &&maximum.ValueKind==JsonValueKind.Number
                            &&minimum.GetDouble()>maximum.GetDouble()))))
            ||properties.GetProperty("format").GetString()!="occt-brep-zlib-base64"
            ||properties.GetProperty("data").ValueKind!=JsonValueKind.String
            ||properties.GetProperty("data").GetString()!.Length is not((>=16 and<=67108864)or 0)
            ||properties.GetProperty("sha256").GetString() is not{} sha
            ||sha.Length is not(64 or 0)
            ||sha.Length==0!=(properties.GetProperty("data").GetString()!.Length==0)
            ||properties.GetProperty("outputId").GetString() is not{ Length:>0 and<=64}
            ||properties.GetProperty("programSource").GetString() is not{ Length:>0 and<=MaximumProgramSourceChars}
            ||properties.GetProperty("programParams").ValueKind!=JsonValueKind.Object
            ||properties.GetProperty("faceTable").ValueKind!=JsonValueKind.Array
            ||properties.GetProperty("faceTable").GetArrayLength()<1)throw new InvalidDataException("BREP_PARAMETERS_INVALID");
    }
    /// <summary>
    /// Every node counts one, and some kinds add weight: faceFillet, fullRound and cornerSetback
    /// add 3 each, cutPattern adds what its parameter validator returns, and controlledFillet and
    /// version 2 sewFaces or thicken add their reported cost minus one, so their total equals that
    /// cost. Ten nodes including one faceFillet and one cornerSetback weigh 10+3+3=16. The sum is
    /// checked, so overflow throws OverflowException instead of wrapping.
    /// </summary>
    public int CountLogicalBodies(){
        // This method is public and can run before Validate, so it guards against a null list or
        // null entries itself, using the node-limit code.
        if(Nodes==null||Nodes.Any(n=>n==null))throw new InvalidDataException("BREP_NODE_LIMIT");
        return checked(Nodes.Count
            +Nodes.Where(n=>n.Kind=="cutPattern").Sum(n=>CadCutPatternParameters.Validate(n.Parameters))
            +Nodes.Where(n=>n.Kind=="controlledFillet").Sum(n=>CadControlledFilletParameters.Cost(n.Version)-1)
            +Nodes.Count(n=>n.Kind is"faceFillet"or"fullRound")*3
            +Nodes.Count(n=>n.Kind=="cornerSetback")*3
            +Nodes.Where(n=>n.Version==2&&n.Kind is"sewFaces"or"thicken")
                .Sum(n=>CadSurfaceAssemblyParameters.LogicalCost(n)-1)
        );
    }
    public void Validate(){
        // Header rules: version 1 only, non-empty project and item GUIDs, a non-negative revision,
        // and a tolerance from 1e-9 to 1e-4 inclusive; a NaN or infinite tolerance fails IsFinite
        // first.
        if(Version!=1||Project==Guid.Empty||Item==Guid.Empty||Revision<0||!double.IsFinite(Tolerance)||Tolerance<1e-9||Tolerance>1e-4)throw new InvalidDataException("BREP_SOURCE_IDENTITY_OR_VERSION");
        if(Nodes==null||Nodes.Count is<1 or>MaximumNodes)throw new InvalidDataException("BREP_NODE_LIMIT");
        // Ids holds only nodes already accepted, so the same set serves for duplicate detection
        // and for the rule that inputs point backwards.
        var ids=new HashSet<string>(StringComparer.Ordinal);
        var instances=new HashSet<Guid>();
        foreach(var node in Nodes){
            // A node needs a non-blank id of at most 64 characters not used by an earlier node,
            // and an Instance GUID that is non-empty and unique across the program.
            if(node==null||string.IsNullOrWhiteSpace(node.Id)||node.Id.Length>64||ids.Contains(node.Id)||node.Instance==Guid.Empty||!instances.Add(node.Instance))throw new InvalidDataException("BREP_NODE_IDENTITY");
            // Every kind accepts version 1, version 2 only the listed kinds, and version 3 only
            // controlledFillet and loftGuide; the kind must also be in the supported list, and
            // either failure throws NotSupportedException rather than InvalidDataException.
            if(!(node.Version==1
                ||(node.Version==2&&node.Kind is"constrainedSketch"or"guidedSketchLoft"
                    or"loftGuide"
                    or"arcRectSweep"
                    or"controlledFillet"
                    or"cornerSetback"
                    or"fillBoundary"
                    or"localRegionPatch"
                    or"sketchLoft"
                    or"sewFaces"
                    or"fillet"
                    or"chamfer"
                    or"thicken"
                    or"variableFillet"
                )
                ||(node.Version==3&&node.Kind is"controlledFillet"or"loftGuide")
            )||node.Kind is not("datumPlane"or"bezierFace"or"nurbsCurve"or"extendFace"or"sketchLoft"or"cutPattern"or"faceFillet"or"mirrorFace"or"box"or"cut"or"cylinder"or"trimFace"or"sewFaces"or"guidedRectLoft"or"intersectFaces"or"localTrimPatch"or"extrudeProfile"or"revolveProfile"or"variableFillet"or"union"or"shell"or"fillet"or"chamfer"or"thicken"or"nurbsFace"or"ruledFace"or"splitFace"or"loftGuide"or"fullRound"or"fillBoundary"or"arcRectSweep"or"circleSketch"or"sketchFillet"or"boundaryPatch"or"pathRectSweep"or"planarProfile"or"sketchChamfer"or"cornerSetback"or"externalSolid"or"faceRegionPatch"or"localRegionPatch"or"guidedSketchLoft"or"controlledFillet"or"constrainedSketch"or"projectTrim"or"mirrorSolid"))throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED");
            // Input caps: sewFaces 16 but only at version 2 (version 1 falls to the default),
            // sketchLoft and fillBoundary 8, guidedSketchLoft 6, loftGuide 4, and 2 for all
            // others; kind checks below may tighten this further.
            var maxInputs=node.Kind switch{
                ("sewFaces")when node.Version==2=>16,
                ("sketchLoft"or"fillBoundary")=>8,
                ("guidedSketchLoft")=>6,
                ("loftGuide")=>4,
                _=>2
            };
            // Each input must name a node accepted earlier in this loop, which rules out forward
            // references, self-references and cycles; repeated inputs pass here unless a kind
            // check rejects them.
            if(node.Inputs==null||node.Inputs.Count>maxInputs||node.Inputs.Any(input=>input==null||!ids.Contains(input)))throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
            // All per-kind checks below read Parameters as a JSON object, so anything else is
            // rejected first.
            if(node.Parameters.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("BREP_PARAMETERS_INVALID");
            if(node.Version==2&&node.Kind is"sewFaces"or"thicken")
                CadSurfaceAssemblyParameters.Validate(node,Tolerance);
            if(node.Kind is"loftGuide"or"guidedSketchLoft")CadGuidedSketchLoftDefinition.Validate(node,Nodes);
            if(node.Kind is"mirrorFace"or"mirrorSolid"){
                if(node.Inputs.Count!=1)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                CadMirrorParameters.Validate(node.Parameters);
            }
            if(node.Kind=="nurbsFace")CadNurbsSurfaceParameters.Validate(node.Parameters);
            if(node.Kind=="nurbsCurve"){
                if(node.Inputs.Count!=0)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                CadNurbsCurveParameters.Validate(node.Parameters);
            }
            if(node.Kind=="ruledFace"){
                // A ruled face joins two different nurbsCurve nodes and takes an empty parameter
                // object.
                if(node.Inputs.Count!=2||node.Inputs.Distinct(StringComparer.Ordinal).Count()!=2||node.Inputs.Any(input=>!Nodes.Any(n=>n.Id==input&&n.Kind=="nurbsCurve")))throw new InvalidDataException("RULED_CURVE_INPUTS");
                if(node.Parameters.EnumerateObject().Any())throw new InvalidDataException("BREP_PARAMETERS_INVALID");
            }
            if(node.Kind is"faceRegionPatch"or"localRegionPatch")CadFaceRegionParameters.Validate(node,Nodes);
            if(node.Kind=="extendFace")CadSurfaceExtensionParameters.Validate(node,Nodes);
            if(node.Kind=="fillBoundary")CadClosedBoundaryParameters.Validate(node,Nodes);
            if(node.Kind is"intersectFaces"or"splitFace")CadSurfaceIntersectionParameters.Validate(node,Nodes);
            if(node.Kind=="trimFace")CadSurfaceTrimParameters.Validate(node,Nodes);
            if(node.Kind=="localTrimPatch")CadLocalTrimPatchParameters.Validate(node,Nodes);
            if(node.Kind=="boundaryPatch"){
                if(node.Inputs.Count!=0)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                CadBoundaryPatchParameters.Validate(node.Parameters);
            }
            if(node.Kind=="arcRectSweep"){
                if(node.Inputs.Count!=0)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                CadArcSweepParameters.Validate(node.Parameters,node.Version);
            }
            if(node.Kind=="pathRectSweep"){
                if(node.Inputs.Count!=0)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                CadPathSweepParameters.Validate(node.Parameters);
            }
            if(node.Kind=="controlledFillet"){
                if(node.Inputs.Count!=1)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                CadControlledFilletParameters.Validate(node.Parameters,node.Version);
            }
            if(node.Kind=="variableFillet"){
                if(node.Inputs.Count!=1)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                CadVariableFilletParameters.Validate(node.Parameters);
            }
            if(node.Kind is"faceFillet"or"fullRound"){
                if(node.Inputs.Count!=1)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                CadFaceRoundParameters.Validate(node.Parameters,node.Kind=="fullRound");
            }
            if(node.Kind=="cornerSetback"){
                if(node.Inputs.Count!=1)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                CadCornerSetbackParameters.Validate(node.Parameters);
            }
            if(node.Kind=="cutPattern"){
                // The second input, the pattern tool, must be a box or cylinder; the first input's
                // kind is not restricted here.
                if(node.Inputs.Count!=2
                    ||!Nodes.Any(n=>n.Id==node.Inputs[1]&&n.Kind is"box"or"cylinder"))
                    throw new InvalidDataException("PATTERN_PRIMITIVE_TOOL_REQUIRED");
                CadCutPatternParameters.Validate(node.Parameters);
            }
            if(node.Kind=="projectTrim"){
                if(node.Inputs.Count!=2
                    ||!Nodes.Any(n=>n.Id==node.Inputs[0]&&n.Kind is"bezierFace"or"nurbsFace")
                    ||!Nodes.Any(n=>n.Id==node.Inputs[1]&&n.Kind=="constrainedSketch"))
                    throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                // Single finds exactly one node because ids are unique, and the referenced
                // constrained sketch must be closed for projection trimming.
                if(!CadConstrainedSketchDefinition.Read(Nodes.Single(n=>n.Id==node.Inputs[1])
                    .Parameters).Closed)
                    throw new InvalidDataException("CLOSED_SKETCH_REQUIRED");
                CadProjectionTrimParameters.Validate(node.Parameters);
            }
            if(node.Kind=="datumPlane"){
                if(node.Inputs.Count!=0)throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                CadDatumPlaneDefinition.Read(node.Parameters);
            }
            if(node.Kind=="constrainedSketch")
                CadDatumSketchResolver.Read(node,Nodes);
            if(node.Kind=="externalSolid")ValidateExternalSolid(node);
            // Any node consuming an externalSolid must be one of these seven kinds; every other
            // consumer throws NotSupportedException.
            if(node.Kind is not("fillet"or"chamfer"or"shell"or"union"or"cut"or"cutPattern"or"mirrorSolid")
                &&node.Inputs.Any(input=>Nodes.Any(n=>n.Id==input
                    &&n.Kind=="externalSolid")))
                throw new NotSupportedException("EXTERNAL_SOLID_DOWNSTREAM_UNSUPPORTED");
            if(node.Kind=="circleSketch")ValidateCircleSketch(node);
            if(node.Kind=="revolveProfile")ValidateRevolve(node);
            // The circle path is taken only when a sketchLoft has at least two inputs and every
            // one is a circle sketch.
            if(node.Kind=="sketchLoft"
                &&node.Inputs is{Count:>=2}circles
                &&circles.All(input=>Nodes.Any(n=>n.Id==input&&n.Kind=="circleSketch"))
            ){
                // Circle stations must be distinct, at most eight, and the loft itself takes no
                // parameters.
                if(circles.Distinct(StringComparer.Ordinal).Count()!=circles.Count
                    ||circles.Count>8
                    ||node.Parameters.EnumerateObject().Any())
                    throw new InvalidDataException("BREP_PARAMETERS_INVALID");
                var parameters=circles.Select(input=>Nodes.Single(n=>n.Id==input)
                    .Parameters).ToArray();
                // Version 1 circle lofts need every station in the world XY frame, with origins
                // moving strictly one way in z by at least .001 per step; version 2 skips both
                // rules.
                if(node.Version==1){
                    if(parameters.Any(p=>!Read(p,"xAxis").SequenceEqual(UnitX)
                        ||!Read(p,"yAxis").SequenceEqual(UnitY)))
                        throw new InvalidDataException("LOFT_PARALLEL_XY_REQUIRED");
                    // Direction comes from the first two stations: z values 0,5,10 give +1 and
                    // steps of 5 pass; 0,5,3 gives a product of -2 and fails; equal first z values
                    // give direction 0, so every product is 0 and the check fails.
                    var direction=Math.Sign(Read(parameters[1],"origin")[2]-Read(parameters[0],"origin")[2]);
                    for(var i=1;i<parameters.Length;i++)
                        if(direction*(Read(parameters[i],"origin")[2]-Read(parameters[i-1],"origin")[2])<.001)
                            throw new InvalidDataException("LOFT_STATIONS_NOT_MONOTONIC");
                }
            }else{
                // This branch runs for every node that missed the circle path, so each check is
                // guarded by kind; a sketchLoft with only one circle input, or circles mixed with
                // other kinds, fails here.
                if(node.Kind=="sketchLoft"
                    &&node.Inputs is{}references
                    &&references.Any(input=>Nodes.Any(n=>n.Id==input&&n.Kind=="circleSketch")))
                    throw new InvalidDataException("LOFT_SEGMENT_CORRESPONDENCE_REQUIRED");
                // Otherwise a sketchLoft needs at least two distinct constrainedSketch inputs and
                // no parameters, and the resolved sketches are validated together for that
                // version.
                if(node.Kind=="sketchLoft"
                    &&(node.Inputs.Count<2||node.Inputs.Distinct(StringComparer.Ordinal).Count()!=node.Inputs.Count
                      ||node.Inputs.Any(input=>!Nodes.Any(n=>n.Id==input&&n.Kind=="constrainedSketch"))))
                    throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                if(node.Kind=="sketchLoft"&&node.Parameters.EnumerateObject().Any())
                    throw new InvalidDataException("BREP_PARAMETERS_INVALID");
                if(node.Kind=="sketchLoft")
                    CadSketchLoftDefinition.Validate(
                        node.Inputs.Select(input=>CadDatumSketchResolver.Read(
                            Nodes.Single(n=>n.Id==input),Nodes)).ToArray(),
                        node.Version);
            }
            if(node.Kind is"sketchFillet"or"sketchChamfer")
                CadSketchCornerParameters.Validate(node,Nodes);
            // A planarProfile wraps one constrainedSketch or circleSketch; an extrudeProfile wraps
            // one planarProfile, sketchFillet or sketchChamfer.
            if(node.Kind is"planarProfile"or"extrudeProfile"){
                var required=node.Kind=="planarProfile"?"constrainedSketch":"planarProfile";
                if(node.Inputs.Count!=1
                    ||!Nodes.Any(n=>n.Id==node.Inputs[0]&&(n.Kind==required
                        ||(node.Kind=="planarProfile"&&n.Kind=="circleSketch")
                        ||(node.Kind=="extrudeProfile"&&n.Kind is"sketchFillet"or"sketchChamfer"))))
                    throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
                var properties=node.Parameters.EnumerateObject().ToArray();
                // Since && binds tighter than ||, this reads as two alternatives: a planarProfile
                // must have no parameters, and an extrudeProfile must have only a distance whose
                // magnitude is from .0001 to 1000, so -5 is accepted.
                if(node.Kind=="planarProfile"&&properties.Length!=0
                    ||node.Kind=="extrudeProfile"
                    &&(properties.Length!=1||properties[0].Name!="distance"
                        ||properties[0].Value.ValueKind!=JsonValueKind.Number
                        ||!properties[0].Value.TryGetDouble(out var distance)
                        ||!double.IsFinite(distance)
                        ||Math.Abs(distance) is<.0001 or>1000))
                    throw new InvalidDataException("BREP_PARAMETERS_INVALID");
            }
            // The id is added only after every check passes, so later nodes can reference this
            // one, but it can never reference itself.
            ids.Add(node.Id);
        }
        // The output must name an accepted node, of any kind.
        if(Output==null||!ids.Contains(Output))throw new InvalidDataException("BREP_OUTPUT_INVALID");
        // The weighted limit comes last, after the loop has ruled out null nodes and checked each
        // cutPattern's parameters, which CountLogicalBodies validates again to get their weight.
        if(CountLogicalBodies()>MaximumNodes)throw new InvalidDataException("BREP_NODE_LIMIT");
    }
}
