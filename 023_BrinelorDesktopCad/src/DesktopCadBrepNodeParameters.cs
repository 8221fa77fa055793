/*
 * Gives each B-rep node kind and version a record type for its parameters, then uses that one
 * table both to publish a parameter schema catalog and to check a node's parameters. Describe
 * walks the table, drops two kinds for older catalog names, and asks
 * DesktopCadBrepToolWorkspace.ParameterSchema for each record's schema; nurbsFace alone gets a
 * two-way oneOf. Validate looks up the same table with the node's kind and version and
 * deserializes the chosen JSON into that record under the shared strict options. Any JSON failure
 * comes back as InvalidDataException with a fixed code. Deserialization here checks property
 * names, JSON types and presence; the numeric ranges and counts in the Description texts are not
 * checked by these records.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepNodeParameters
{
    /// <summary>
    /// Web defaults give camelCase names, but case-insensitive matching is turned back off, so
    /// "Origin" will not bind to origin. Strict number handling replaces the Web default of reading
    /// numbers from strings, so "1.5" in quotes fails. Disallow makes any extra property an error.
    /// RespectRequiredConstructorParameters makes a missing constructor argument fail instead of
    /// taking a default, so a box with only origin is rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 32
    };
    /// <summary>
    /// Keyed by (Kind, Version), so a version absent from the table has no contract even when its
    /// kind exists. Several keys share one record, such as fillet 1 and 2 or sewFaces 1 and 2, so a
    /// version bump need not change the accepted shape. Entries mapped to Empty accept only an
    /// object with no properties.
    /// </summary>
    private static readonly IReadOnlyDictionary<(string Kind, int Version), Type> Contracts =
        new Dictionary<(string Kind, int Version), Type>
        {
            [("box", 1)] = typeof(Box), [("cylinder", 1)] = typeof(Cylinder),
            [("cut", 1)] = typeof(Empty), [("union", 1)] = typeof(Empty),
            [("bezierFace", 1)] = typeof(BezierFace), [("nurbsFace", 1)] = typeof(DesktopCadBrepAuthorParameters.NurbsSurface),
            [("pathRectSweep", 1)] = typeof(DesktopCadBrepAuthorParameters.PathSweep),
            [("nurbsCurve", 1)] = typeof(NurbsCurve), [("arcRectSweep", 1)] = typeof(ArcSweep),
            [("arcRectSweep", 2)] = typeof(VariableArcSweep),
            [("mirrorFace", 1)] = typeof(Mirror), [("mirrorSolid", 1)] = typeof(Mirror),
            [("ruledFace", 1)] = typeof(Empty),
            [("planarProfile", 1)] = typeof(Empty), [("extrudeProfile", 1)] = typeof(Extrude),
            [("sketchLoft", 1)] = typeof(Empty), [("sketchLoft", 2)] = typeof(Empty),
            [("constrainedSketch", 1)] = typeof(CadConstrainedSketchDefinition),
            [("constrainedSketch", 2)] = typeof(CadConstrainedSketchDefinition),
            [("datumPlane", 1)] = typeof(CadDatumPlaneDefinition),
            [("boundaryPatch", 1)] = typeof(CadBoundaryPatchDefinition),
            [("sewFaces", 1)] = typeof(Sew), [("sewFaces", 2)] = typeof(Sew),
            [("thicken", 1)] = typeof(Thicken), [("thicken", 2)] = typeof(TwoSidedThicken),
            [("guidedRectLoft", 1)] = typeof(GuidedRectangle),
            [("extendFace", 1)] = typeof(ExtendFace), [("intersectFaces", 1)] = typeof(Empty),
            [("splitFace", 1)] = typeof(SplitFace), [("fillBoundary", 1)] = typeof(FillBoundary),
            [("fillBoundary", 2)] = typeof(QuadraticFillBoundary),
            [("trimFace", 1)] = typeof(TrimFace), [("projectTrim", 1)] = typeof(ProjectTrim),
            [("loftGuide", 1)] = typeof(LoftGuide), [("loftGuide", 2)] = typeof(IndependentLoftGuide),
            [("loftGuide", 3)] = typeof(SpatialLoftGuide), [("guidedSketchLoft", 1)] = typeof(Empty),
            [("guidedSketchLoft", 2)] = typeof(SpatialGuidedLoft), [("shell", 1)] = typeof(Shell),
            [("fillet", 1)] = typeof(Fillet), [("fillet", 2)] = typeof(Fillet),
            [("chamfer", 1)] = typeof(Chamfer), [("chamfer", 2)] = typeof(Chamfer),
            [("controlledFillet", 1)] = typeof(ControlledFillet),
            [("controlledFillet", 2)] = typeof(CurvedControlledFillet),
            [("controlledFillet", 3)] = typeof(CurvedControlledFillet),
            [("cutPattern", 1)] = typeof(CutPattern),
            [("circleSketch", 1)] = typeof(CircleSketch), [("revolveProfile", 1)] = typeof(Revolve)
        };

    /// <summary>
    /// The only catalog filter: for "desktop-brep-tools-v45" or "-v44" every entry is kept; for any
    /// other string, known or not, circleSketch and revolveProfile are left out. Each entry becomes
    /// {kind, version, parameters}, camelCased by the Web defaults.
    /// </summary>
    public static JsonElement Describe(string catalog = "desktop-brep-tools-v45") =>
        JsonSerializer.SerializeToElement(Contracts.Where(entry => catalog is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" ||
                (entry.Key.Kind != "circleSketch" && entry.Key.Kind != "revolveProfile")).Select(entry =>
            new { entry.Key.Kind, entry.Key.Version, Parameters = DescribeParameters(entry.Key.Kind, entry.Value) }).ToArray(), Json);

    /// <summary>
    /// Every kind returns the workspace schema unchanged except nurbsFace, whose parameters may be
    /// either a full surface or a reference to a registered asset.
    /// </summary>
    private static JsonElement DescribeParameters(string kind, Type type)
    {
        JsonElement schema = DesktopCadBrepToolWorkspace.ParameterSchema(type, true);
        if (kind != "nurbsFace")
            return schema;

        // Each schema's raw text is parsed into a new JsonNode so that both can become children of
        // the new array, giving {"oneOf":[surfaceSchema, assetReferenceSchema]}.
        JsonObject oneOf = new()
        {
            ["oneOf"] = new JsonArray(
                JsonNode.Parse(schema.GetRawText())!,
                JsonNode.Parse(DesktopCadBrepToolWorkspace.ParameterSchema(typeof(AssetReference), true).GetRawText())!)
        };
        return JsonSerializer.SerializeToElement(oneOf, Json);
    }

    /// <summary>
    /// The missing-contract error is raised before the try block, so it never carries the
    /// BREP_NODE_PARAMETERS_INVALID code.
    /// </summary>
    internal static void Validate(CadBrepNode node, JsonElement authoredParameters)
    {
        if (!Contracts.TryGetValue((node.Kind, node.Version), out Type? type))
            throw new InvalidDataException("BREP_NODE_PARAMETER_CONTRACT_MISSING");
        try
        {
            // authoredParameters must be a JSON object, since TryGetProperty throws
            // InvalidOperationException for other kinds and that is not caught below. When it
            // names assetSha256, the node's stored Parameters are checked instead, and the
            // authored reference itself is not deserialized here.
            JsonElement value = authoredParameters.TryGetProperty("assetSha256", out _)
                ? node.Parameters
                : authoredParameters;
            // A null result only comes from a JSON null literal; throwing JsonException sends it
            // to the same catch, so null and malformed input get one error code.
            if (JsonSerializer.Deserialize(value, type, Json) is null)
                throw new JsonException("Node parameters are null.");
        }
        catch (JsonException exception)
        {
            // The JsonException is kept as the inner exception, so its path and message stay
            // available.
            throw new InvalidDataException("BREP_NODE_PARAMETERS_INVALID", exception);
        }
    }

    /// <summary>
    /// "Exactly [x,y,z]" is not checked by the double[] type; [1,2] still binds here.
    /// </summary>
    public sealed record Box(
        [property: Description("Exactly [x,y,z] minimum corner, finite mm.")] double[] Origin,
        [property: Description("Exactly [dx,dy,dz], positive dimensions >=0.0001 mm.")] double[] Size);

    public sealed record Cylinder(
        [property: Description("Exactly [x,y,z] bottom center, finite mm.")] double[] Origin,
        [property: Description("Radius >=0.0001 mm.")] double Radius,
        [property: Description("Height >=0.0001 mm along world +Z.")] double Height);

    /// <summary>
    /// Jagged arrays accept ragged rows, so the rectangular grid rule is not checked by this type.
    /// </summary>
    public sealed record BezierFace(
        [property: Description("Rectangular U by V grid of [x,y,z] control points in mm; native degree and validity checks still apply.")] double[][][] Poles);

    /// <summary>
    /// Multiplicities pair with Knots by index. Example: 4 poles, degree 3, knots [0,1] and
    /// multiplicities [4,4] give a sum of 8 = 4+3+1.
    /// </summary>
    public sealed record NurbsCurve(
        [property: Description("2..64 [x,y,z] controls, each coordinate -10000..10000 mm.")] double[][] Poles,
        [property: Description("One positive weight 1e-6..1e6 per control point.")] double[] Weights,
        [property: Description("Degree 1..8, less than pole count.")] int Degree,
        [property: Description("Strictly increasing distinct normalized knots, first 0 and last 1.")] double[] Knots,
        [property: Description("One per knot; endpoints degree+1, interior 1..degree; sum=poleCount+degree+1.")] int[] Multiplicities);

    /// <summary>
    /// Radius example from its rule: widths 10 and 20 with height 10 give a maximum diagonal of
    /// about 22.36, half is 11.18, so the radius must exceed 11.28 mm.
    /// </summary>
    public sealed record ArcSweep(
        [property: Description("Centerline radius 1..1000 mm, greater than half maximum section diagonal plus 0.1 mm.")] double Radius,
        [property: Description("Arc angle 5..170 degrees.")] double Angle,
        [property: Description("Initial section width 0.1..100 mm.")] double StartWidth,
        [property: Description("Final section width 0.1..100 mm.")] double EndWidth,
        [property: Description("Constant section height 0.1..100 mm.")] double Height,
        [property: Description("Final twist -90..90 degrees.")] double Twist);

    /// <summary>
    /// Version 2 of arcRectSweep: scalar start/end values become four cubic Bernstein controls
    /// each, and a control list replaces the single twist.
    /// </summary>
    public sealed record VariableArcSweep(
        [property: Description("Centerline radius 1..1000 mm, greater than half maximum section diagonal plus 0.1 mm.")] double Radius,
        [property: Description("Arc angle 5..170 degrees.")] double Angle,
        [property: Description("Exactly four cubic Bernstein width controls, each 0.1..100 mm.")] double[] Widths,
        [property: Description("Exactly four cubic Bernstein height controls, each 0.1..100 mm.")] double[] Heights,
        [property: Description("Exactly four cubic Bernstein twist controls, each -90..90 degrees.")] double[] Twists);

    /// <summary>
    /// Guid binds from a JSON string, not from an object. By the naming rule, a segment 1b2c…-…
    /// names side faces Side- followed by the 32 hex digits without dashes.
    /// </summary>
    public sealed record CircleSketch(
        [property: Description("Exactly [x,y,z] circle center in mm.")] double[] Origin,
        [property: Description("Unit in-plane X axis [x,y,z].")] double[] XAxis,
        [property: Description("Unit in-plane Y axis [x,y,z], perpendicular to xAxis; the circle normal is xAxis x yAxis.")] double[] YAxis,
        [property: Description("Exact radius 0.01..1000 mm.")] double Radius,
        [property: Description("Stable lowercase GUID of the single circular segment; side faces of downstream extrude/loft/revolve are named Side-<segment without dashes>.")] Guid Segment);

    /// <summary>
    /// An Angle of exactly 360 is the only value that yields a closed ring without caps.
    /// </summary>
    public sealed record Revolve(
        [property: Description("A point [x,y,z] on the axis, lying in the profile plane.")] double[] AxisOrigin,
        [property: Description("Axis direction [x,y,z] lying in the profile plane; not zero.")] double[] AxisDirection,
        [property: Description("Revolution angle in degrees, 0.001..360; 360 makes a full ring without end caps.")] double Angle);

    /// <summary>
    /// Shared by mirrorFace and mirrorSolid. Axis accepts any string at this level.
    /// </summary>
    public sealed record Mirror(
        [property: Description("Exactly x, y or z, the mirror plane normal axis.")] string Axis,
        [property: Description("Plane coordinate -10000..10000 mm.")] double Offset);

    public sealed record Extrude(
        [property: Description("Signed nonzero extrusion in mm; absolute value 0.0001..1000.")] double Distance);

    /// <summary>
    /// With camelCase naming this property is written assetSha256, the same name Validate probes
    /// for in the authored parameters.
    /// </summary>
    public sealed record AssetReference(
        [property: Description("SHA256 of an existing NURBS asset registered in this workspace; no paths, URLs or unregistered digests.")] string AssetSha256);

    /// <summary>
    /// No members, so with unmapped members disallowed only {} binds.
    /// </summary>
    public sealed record Empty;

    /// <summary>
    /// v1 and v2 share this record; the narrower v2 range lives only in the description text.
    /// </summary>
    public sealed record Sew(
        [property: Description("Finite tolerance in mm; v2 requires 1e-9 <= tolerance <= source tolerance (1e-6). Connectivity is checked natively.")] double Tolerance);

    public sealed record Thicken(
        [property: Description("Signed nonzero offset thickness in mm; native offset and validity checks apply.")] double Thickness);

    /// <summary>
    /// Example of the combined limit: 600 and 400 sum to exactly 1000 and fit; 600 and 500 do not.
    /// </summary>
    public sealed record TwoSidedThicken(
        [property: Description("Positive side distance 0.0001..1000 mm; sum of both distances <=1000.")] double PositiveDistance,
        [property: Description("Negative side distance as positive magnitude 0.0001..1000 mm; sum <=1000.")] double NegativeDistance);

    /// <summary>
    /// Half-width example: width 10 with offset 1 gives 5+1 = 6 mm at that station, and station
    /// index 2 also adds Bulge.
    /// </summary>
    public sealed record GuidedRectangle(
        [property: Description("Positive base width in mm; half-width=w/2+offset at each station.")] double Width,
        [property: Description("Positive section height in mm; Y range [-h/2,h/2].")] double Height,
        [property: Description("Exactly four increasing Z stations [0,z1,z2,z3], mm.")] double[] Stations,
        [property: Description("Exactly four half-width offsets, mm; interpolated Bernstein controls must stay positive.")] double[] HalfWidthOffsets,
        [property: Description("Additional half-width offset in mm applied only to station index 2.")] double Bulge);

    /// <summary>
    /// Used by Shell directly and, as inner pair arrays, by the fillet and chamfer records; the
    /// pair length of two is not fixed by the FaceReference[][] type.
    /// </summary>
    public sealed record FaceReference(
        [property: Description("Alias of an earlier producer in this graph; never a UUID or external item.")] string Node,
        [property: Description("Actual semantic face role from that producer. Query after topology changes; do not invent generated roles.")] string Role);

    public sealed record Shell(
        [property: Description("1..64 actual faces to remove; each must resolve uniquely on the input solid.")] FaceReference[] Remove,
        [property: Description("Signed offset thickness in mm, absolute value 0.0001..1000; native validity is required.")] double Thickness);

    public sealed record Fillet(
        [property: Description("1..64 ordered pairs of distinct actual adjacent faces; each pair must resolve to one unique edge.")] FaceReference[][] Edges,
        [property: Description("Radius 0.0001..1000 mm. Native support and validity checks apply.")] double Radius);

    /// <summary>
    /// Second is nullable but still required by the constructor option, so equal mode needs an
    /// explicit "second": null rather than leaving the property out.
    /// </summary>
    public sealed record Chamfer(
        [property: Description("1..64 ordered pairs of adjacent faces; reference face order matters.")] FaceReference[][] Edges,
        [property: Description("Exactly equal, distances or distanceAngle.")] string Mode,
        [property: Description("First distance 0.0001..1000 mm.")] double First,
        [property: Description("Explicit null for equal; second distance 0.0001..1000 mm for distances; angle 0.01..89.99 degrees for distanceAngle.")] double? Second);

    public sealed record ControlledFillet(
        [property: Description("Exactly one adjacent-face pair, the seed edge.")] FaceReference[][] Edges,
        [property: Description("1..64 adjacent-face pairs describing the complete measured tangent chain; must contain seed.")] FaceReference[][] ChainEdges,
        [property: Description("0..64 adjacent-face pairs; a subset of chainEdges excluding seed.")] FaceReference[][] StopEdges,
        [property: Description("Radius 0.0001..1000 mm.")] double Radius,
        [property: Description("Explicit propagation choice; actual chain support is independently checked.")] bool Propagate);

    /// <summary>
    /// Used for controlledFillet versions 2 and 3; it is version 1's shape plus Closed.
    /// </summary>
    public sealed record CurvedControlledFillet(
        [property: Description("Exactly one adjacent-face pair, the seed edge.")] FaceReference[][] Edges,
        [property: Description("Complete measured tangent chain, 1..64 face pairs, containing seed.")] FaceReference[][] ChainEdges,
        [property: Description("Explicit stop subset excluding seed, 0..64 face pairs.")] FaceReference[][] StopEdges,
        [property: Description("Radius 0.0001..1000 mm.")] double Radius,
        [property: Description("Explicit tangent-chain propagation.")] bool Propagate,
        [property: Description("Explicit closed chain declaration; native support proof remains required.")] bool Closed);

    public sealed record CutPattern(
        [property: Description("Explicit unique member IDs and translations; no implicit count or spacing expansion. Native and total graph resource limits apply.")] PatternMember[] Members);

    /// <summary>
    /// Id uniqueness across Members is a rule of the description, not of this type.
    /// </summary>
    public sealed record PatternMember(
        [property: Description("Unique 1..64 ASCII letters/digits/hyphen/underscore member alias; not a host instance.")] string Id,
        [property: Description("Exactly [dx,dy,dz] translation in mm.")] double[] Translation);

    /// <summary>
    /// Example: UStart -0.2 with UEnd 1, VStart 0 and VEnd 1 extends only the U start, which meets
    /// the at-least-one rule.
    /// </summary>
    public sealed record ExtendFace(
        [property: Description("Normalized U start -1..0; at least one bound must extend the original [0,1] domain.")] double UStart,
        [property: Description("Normalized U end 1..2.")] double UEnd,
        [property: Description("Normalized V start -1..0.")] double VStart,
        [property: Description("Normalized V end 1..2.")] double VEnd);

    public sealed record SplitFace(
        [property: Description("Normalized U 0..1 of an unambiguous point inside the region to keep.")] double KeepU,
        [property: Description("Normalized V 0..1; input intersection curve must originate from this face.")] double KeepV);

    /// <summary>
    /// The array length sets how many input curves are expected, one flag per ordered curve.
    /// </summary>
    public sealed record FillBoundary(
        [property: Description("One boolean per ordered input curve (3..8): true traverses that curve in reverse. Exact closure and supported carrier are verified natively.")] bool[] Reversed);

    /// <summary>
    /// Version 2 of fillBoundary adds Method, which must read exactly quadraticXY.
    /// </summary>
    public sealed record QuadraticFillBoundary(
        [property: Description("Exactly quadraticXY. Requires one provable quadratic XY graph carrier and certified whole-boundary correspondence.")] string Method,
        [property: Description("One boolean direction per ordered input curve (3..8).")] bool[] Reversed);

    /// <summary>
    /// Loops[0] is the outer loop; any further entries are holes.
    /// </summary>
    public sealed record TrimFace(
        [property: Description("1 outer loop followed by at most 4 hole loops; at most 32 total vertices. Native orientation, intersection and carrier validity checks apply.")] TrimLoop[] Loops);

    public sealed record TrimLoop(
        [property: Description("Nonzero globally unique lowercase D-format UUID, stable across edits.")] Guid Id,
        [property: Description("3..16 ordered vertices; do not repeat the first vertex at the end.")] TrimVertex[] Vertices);

    /// <summary>
    /// Uv is a double[] here, so the two-value and 0..1 rules are only in the description.
    /// </summary>
    public sealed record TrimVertex(
        [property: Description("Nonzero globally unique lowercase D-format UUID, distinct from every loop and vertex identity.")] Guid Id,
        [property: Description("Exactly [u,v], each 0..1 in the original carrier domain.")] double[] Uv);

    /// <summary>
    /// Squared length example: [0,0,-10] gives 100, inside 1e-8..1e6, while [0,0,2000] would break
    /// the per-component limit.
    /// </summary>
    public sealed record ProjectTrim(
        [property: Description("Exactly inside or outside; never infer the kept region.")] string Keep,
        [property: Description("Exactly [dx,dy,dz] mm, each -1000..1000; vector squared length 1e-8..1e6. This is a finite displacement, not an infinite ray.")] double[] Displacement);

    /// <summary>
    /// loftGuide versions grow by shape: v1 four offsets, v2 six X/Y controls, v3 eight X/Y/Z
    /// controls.
    /// </summary>
    public sealed record LoftGuide(
        [property: Description("Corresponding section pole index, exactly 0 or 6; all four sections must share the registered 12-pole/4-segment correspondence.")] int Point,
        [property: Description("Exactly four deformation coefficients, each -1000..1000 mm.")] double[] Offsets);

    public sealed record IndependentLoftGuide(
        [property: Description("Corresponding section pole index, exactly 0 or 6.")] int Point,
        [property: Description("Exactly six X coordinates, each -10000..10000 mm. Z is derived from ordered section stations.")] double[] ControlX,
        [property: Description("Exactly six Y coordinates, each -10000..10000 mm.")] double[] ControlY);

    public sealed record SpatialLoftGuide(
        [property: Description("Corresponding section pole index, exactly 0 or 6.")] int Point,
        [property: Description("Exactly eight X controls, each -10000..10000 mm.")] double[] ControlX,
        [property: Description("Exactly eight Y controls, each -10000..10000 mm.")] double[] ControlY,
        [property: Description("Exactly eight Z controls, each -10000..10000 mm.")] double[] ControlZ);

    /// <summary>
    /// Tangents are derivatives, not unit directions: [0,0,0.0005] fails the norm limit even though
    /// it points along Z.
    /// </summary>
    public sealed record SpatialGuidedLoft(
        [property: Description("Exactly [dx,dy,dz] start derivative, mm over normalized span; each -10000..10000, norm >=0.001. It is not a normalized unit direction.")] double[] StartTangent,
        [property: Description("Exactly [dx,dy,dz] end derivative with the same units and range. Native guide/end compatibility and solid validity must pass.")] double[] EndTangent);
}
