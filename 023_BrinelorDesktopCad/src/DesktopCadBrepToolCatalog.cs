/*
 * Builds the tool descriptions a host offers for B-rep editing, with one catalog per version
 * string, and derives each newer catalog from the one before it. Available first checks the
 * version against IsSupported and returns nothing when the native kernel is unavailable. Otherwise
 * it asks for the next older catalog, then appends new tools or rewrites matching ones by name
 * with record copies. At the bottom of that chain is the static All list: BezierVersion returns it
 * unchanged and the two oldest versions filter it. Get looks a tool up by exact name, and
 * ValidateEdgeParameters enforces the numeric ranges the edge-feature tools describe. Shared
 * error-code lists and schema strings are static fields reused across many tools.
 */
using System.Linq;

namespace Brinelor.Desktop.Cad;

/// <summary>Version-numbered tool catalogs.</summary>
public static class DesktopCadBrepToolCatalog
{
    /// <summary>
    /// Newest catalog, and the default for Available and Get. It resolves through EdgeQuery, which
    /// starts from the v44 catalog, so it holds everything the older catalogs contribute plus
    /// find_edges. Each constant below names a catalog one step older. A newer catalog is built by
    /// asking Available for the older one, so editing an older catalog's tools also changes every
    /// catalog above it.
    /// </summary>
    public const string Version = "desktop-brep-tools-v45";
    /// <summary>
    /// Resolves through RevolveCircle, which adds the circleSketch and revolveProfile node text to
    /// both graph-authoring tools of the v43 catalog.
    /// </summary>
    public const string RevolveVersion = "desktop-brep-tools-v44";
    /// <summary>
    /// Resolves through CreationRevision, the first catalog that offers revise_created_program.
    /// </summary>
    public const string CreationRevisionVersion = "desktop-brep-tools-v43";
    /// <summary>
    /// Resolves through Datums, which adds the datum plane tools and appends the primitive schemas
    /// in BasicGraphSchemas to create_surface_program.
    /// </summary>
    public const string DatumVersion = "desktop-brep-tools-v42";
    /// <summary>
    /// From here down to AdvancedEdgeVersion each catalog has its own private builder. The names do
    /// not always match: in Available, ExportInspectionVersion maps to ActualExport,
    /// EngineeringVersion to Engineering and CornerSetbackVersion to CornerSetback.
    /// </summary>
    public const string ProcessedEdgeVersion = "desktop-brep-tools-v41";
    public const string SurfaceAssemblyVersion = "desktop-brep-tools-v40";
    public const string CurvedTrimVersion = "desktop-brep-tools-v39";
    public const string ItemSetVersion = "desktop-brep-tools-v38";
    public const string SpatialLoftVersion = "desktop-brep-tools-v37";
    public const string VariableArcVersion = "desktop-brep-tools-v36";
    public const string ExportInspectionVersion = "desktop-brep-tools-v35";
    public const string EngineeringVersion = "desktop-brep-tools-v34";
    public const string CornerSetbackVersion = "desktop-brep-tools-v33";
    public const string AdvancedEdgeVersion = "desktop-brep-tools-v32";
    /// <summary>
    /// From this constant down to SketchVersion the derivation is written inline in Available
    /// instead of in a private method. Each branch still asks Available for the constant one line
    /// below.
    /// </summary>
    public const string RationalLocalVersion = "desktop-brep-tools-v31";
    public const string TrimLoopProgramVersion = "desktop-brep-tools-v30";
    public const string QuadraticBoundaryProgramVersion = "desktop-brep-tools-v29";
    public const string RegionStandardVersion = "desktop-brep-tools-v28";
    public const string IntersectionProgramVersion = "desktop-brep-tools-v27";
    public const string ClosedBoundaryProgramVersion = "desktop-brep-tools-v26";
    public const string ExtensionProgramVersion = "desktop-brep-tools-v25";
    public const string CurveProgramVersion = "desktop-brep-tools-v24";
    public const string MirrorProgramVersion = "desktop-brep-tools-v23";
    public const string SurfaceProgramVersion = "desktop-brep-tools-v22";
    public const string SurfaceAssetVersion = "desktop-brep-tools-v21";
    public const string NurbsDefinitionVersion = "desktop-brep-tools-v20";
    public const string PathSweepVersion = "desktop-brep-tools-v19";
    public const string LocalRegionVersion = "desktop-brep-tools-v18";
    public const string BoundaryPatchVersion = "desktop-brep-tools-v17";
    public const string SectionShapeVersion = "desktop-brep-tools-v16";
    public const string IndependentGuideVersion = "desktop-brep-tools-v15";
    public const string ContinuityVersion = "desktop-brep-tools-v14";
    public const string CreationVersion = "desktop-brep-tools-v13";
    public const string SketchCutVersion = "desktop-brep-tools-v12";
    public const string GuideVersion = "desktop-brep-tools-v11";
    public const string LoftVersion = "desktop-brep-tools-v10";
    public const string ProjectionVersion = "desktop-brep-tools-v9";
    public const string OriginVersion = "desktop-brep-tools-v8";
    public const string ConstraintVersion = "desktop-brep-tools-v7";
    public const string SketchVersion = "desktop-brep-tools-v6";
    public const string SweepVersion = "desktop-brep-tools-v5";
    /// <summary>
    /// NurbsVersion and SweepVersion share one branch in Available. Both widen the control-point
    /// tools to NURBS faces, and only SweepVersion also documents the arcRectSweep parameters.
    /// </summary>
    public const string NurbsVersion = "desktop-brep-tools-v4";
    /// <summary>
    /// Returns the static All list unchanged: 15 tools, including the control-point pair and the
    /// scalar-parameter pair.
    /// </summary>
    public const string BezierVersion = "desktop-brep-tools-v3";
    /// <summary>
    /// Drops the two control-point tools from All, which leaves 13 tools.
    /// </summary>
    public const string ParameterVersion = "desktop-brep-tools-v2";
    /// <summary>
    /// Drops both the control-point pair and list_parameters/set_parameter from All, which leaves
    /// 11 tools: the edge listing, selection, measurement, edge-feature, box, cylinder and shell
    /// entries.
    /// </summary>
    public const string LegacyVersion = "desktop-brep-tools-v1";

    /// <summary>
    /// Definition text shared by add_datum_plane and set_datum_plane, each of which prefixes it
    /// with its own field names. Datums writes the same datumPlane fields inline in the
    /// create_surface_program text instead of using this constant, so a change here does not reach
    /// that text.
    /// </summary>
    private const string DatumSchema = "{name:nonempty display name <=64 UTF16 units without controls,origin:[x,y,z],xAxis:[x,y,z],yAxis:[x,y,z]}. Coordinates are finite mm [-10000,10000]; axes must be orthonormal within 1e-9, no automatic normalization. Host owns persistent instance identity; display names are not reference keys.";
    /// <summary>
    /// Primitive and sketch node schemas that Datums appends to create_surface_program. The text
    /// starts with a space because it is joined directly after the existing parameters text and
    /// before the datumPlane text, and that space is the only separator. The straight-side rule it
    /// states works like this: for A=(0,0) and B=(9,0) the cubic controls are (3,0) and (6,0).
    /// </summary>
    private const string BasicGraphSchemas = " Complete primitive schemas: box v1 inputs:[] parameters:{origin:[x,y,z],size:[dx,dy,dz]}, positive sizes >=0.0001 mm; cylinder v1 inputs:[] parameters:{origin:[x,y,z],radius:r,height:h}, axis is world +Z, radius/height >=0.0001 mm. cut/union v1 inputs:[leftSolid,rightSolid] parameters:{}; cut subtracts right from left. Boolean operands must not share producer ancestry: SOURCE_ALIAS rejects ambiguous source histories; author independent primitive/surface producers for independent operands, never invent or reuse persistent instances. guidedRectLoft v1 inputs:[] parameters:{width:w,height:h,stations:[0,z1,z2,z3],halfWidthOffsets:[a0,a1,a2,a3],bulge:b}. All mm, 0<z1<z2<z3; width/height positive. Exact cubic interpolation of half-width w/2+ai at each Z station, with b added only at index2; Y is [-h/2,h/2]. Positive Bernstein half-width controls required. No origin field; this is the fixed symmetric rectangular section family, not arbitrary guide geometry. constrainedSketch v1 inputs:[] parameters has exactly seven fields:{origin:[3],xAxis:[3],yAxis:[3],poles:[[x,y],...],segments:[{id:nonzero unique UUID,points:[startIndex,control1Index,control2Index,endIndex]},...],constraints:[],closed:true|false}. 2..64 local poles,1..32 ordered cubic segments. Adjacent segments share endpoint index; last joins first when closed. Straight side A->B uses controls A+(B-A)/3 and A+2*(B-A)/3. Rotate a rectangle by rotating its LOCAL poles for v1 XY lofts; keep xAxis:[1,0,0],yAxis:[0,1,0]. Empty constraints are permitted and leave pole coordinates editable. Explicit constraints use stable unique UUID id and kind coordinate|delta|symmetry|coincident|tangent; query existing list_sketches before editing constraints. sketchLoft v1 inputs:[2..8 earlier closed constrainedSketch nodes] parameters:{}; ordered monotonic Z origins >=0.001mm apart, world XY axes and same segment count. Caps are generated; there are no solid/ruled/closed/smooth/rotation parameter fields. Section poles and origins remain independently editable. v2 uses the previously specified nonparallel spatial frame and projected slab restrictions, also parameters:{}. planarProfile v1 inputs:[closedSketch] parameters:{}; extrudeProfile v1 inputs:[planarProfile] parameters:{distance:signedNonzeroMm}, |distance| 0.0001..1000 along profile normal.";
    /// <summary>
    /// Text that RevolveCircle appends to both create_surface_program and revise_created_program.
    /// The leading space separates it from the text already there. Its angle range of 0.001..360
    /// degrees allows partial revolutions, and for those the described Start and End faces are
    /// added alongside the Side- faces.
    /// </summary>
    private const string RevolveCircleNodes = " v44 node kinds: circleSketch v1 (no inputs; parameters origin, xAxis, yAxis unit orthogonal, radius 0.01..1000 mm, segment GUID) makes one exact circle wire usable by planarProfile, and by sketchLoft when every section is a circleSketch (circle-to-polygon lofts are not supported). revolveProfile v1 (input one planarProfile; parameters axisOrigin, axisDirection, angle 0.001..360 degrees) revolves the closed profile about an axis lying in the profile plane that does not cross the profile interior (touching is allowed). Draw a wall cross-section (outer wall, rim, inner wall, floor, axis) and revolve it once for hollow cups, bottles, funnels, knobs and sleeves; no shell is needed. Side faces are Side-<segment without dashes>; a partial angle adds Start and End.";

    /// <summary>
    /// Builds the v33 catalog from v32. The list_parameters/set_parameter pair gains the editable
    /// cornerSetback paths, and corner_setback is appended at the end with cost 4 and the shared
    /// Errors plus six corner-transition codes. The parameter rule traces with the example:
    /// cornerRadius 3 requires radii below 3 ([1,1.2,0.8] qualifies) and distances of at least 6
    /// ([6,7,8] qualifies). The copy with a changed Parameters leaves every other field of a
    /// matched tool as it was.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> CornerSetback() => Array.AsReadOnly(Available(true, AdvancedEdgeVersion).Select(tool => tool.Name is "list_parameters" or "set_parameter" ? tool with { Parameters = tool.Parameters + "; cornerSetback.cornerRadius, radii[0..2] and distances[0..2] are editable; three face references remain read-only" } : tool).Append(new("corner_setback", 1, "current-source-and-native-topology", "solid", "faces:exactly three ordered {node,role}; cornerRadius:mm [0.0001,1000]; radii:three positive values smaller than cornerRadius; distances:three mm values >=2*cornerRadius, each <edgeLength-2*edgeRadius; pairs follow face order 01,02,12", "Current list_edges must contain all three face pairs meeting at the same original vertex; host assigns identities", "Native interpolation, four generated faces; no exact cubic transition, general G2 or manufacturing claim", "On an uncut orthogonal box choose Left,Back,Bottom, cornerRadius 3, radii [1,1.2,0.8], distances [6,7,8]", "Only a complete convex orthogonal six-face box with straight edges; no previously cut/rounded box, arbitrary corner, missing source history or implicit rebinding", [.. Errors, "CORNER_SETBACK_PARAMETERS", "CORNER_SETBACK_RADIUS_ORDER", "CORNER_SETBACK_DISTANCE_RANGE", "CORNER_SETBACK_ORTHOGONAL_BOX_REQUIRED", "CORNER_SETBACK_COMMON_VERTEX_REQUIRED", "CORNER_SETBACK_GENERATED_HISTORY"], 4)).ToArray());

    /// <summary>
    /// Builds the v32 catalog from v31. It widens the scalar-edit text of list_parameters and
    /// set_parameter, then appends seven tools made by Advanced in a fixed order, so
    /// list_variable_starts comes before variable_fillet and list_sketch_corners before the sketch
    /// corner tools. The costs passed are 0 for the two listing tools, 1 for variable_fillet and
    /// both sketch edits, and 4 for face_fillet and full_round.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> AdvancedEdges() => Array.AsReadOnly(
        Available(true, RationalLocalVersion).Select(tool => tool.Name is "list_parameters" or "set_parameter" ? tool with { Parameters = tool.Parameters + "; existing variableFillet positions/radii, faceFillet.radius, sketchFillet.radius and sketchChamfer.distances are editable only at exact listed paths; identities and face/segment selections remain read-only" } : tool)
            .Concat([
                Advanced("list_variable_starts",
                    "selection: current host edge-set token containing exactly one edge",
                    "source-bound-start-faces", "Select an open straight edge, then read its available start faces as {node,role}",
                    "No coordinate-based direction or closed/tangent chain; an empty list means unsupported", 0),
                Advanced("variable_fillet",
                    "selection; start:{node,role} from list_variable_starts; positions:2..16 strictly increasing normalized ratios, first 0 last 1; radii:same count, mm [0.0001,1000]",
                    "solid", "Use positions [0,0.5,1], radii [1,2,3] with an explicitly listed start face",
                    "Single open straight edge only; native interpolation is not an exact analytical law. No G2 claim, curved spine or closed chain", 1),
                Advanced("face_fillet",
                    "faces:exactly three ordered {node,role} references from current list_edges; radius:mm [0.0001,1000]",
                    "solid", "Select support, intermediate bevel face, support; create a radius large enough to remove the complete bevel",
                    "Convex straight prisms with planar supports only; two perpendicular supports and connected flat bevel required. No arbitrary curved supporting faces", 4),
                Advanced("full_round",
                    "faces:exactly three ordered {node,role} references from current list_edges",
                    "solid", "Select parallel support, intermediate face, opposite support; radius is half the actual support separation",
                    "Convex straight prism only; depth must accommodate the complete semicircle. Not a near-half-radius ordinary fillet", 4),
                Advanced("list_sketch_corners", "{}", "source-bound-sketch-corners", "Read first/second segment identities before inserting a separate planar corner feature", "Only an unprocessed constrainedSketch -> planarProfile -> extrudeProfile chain. Curved segments remain listed but native construction rejects them", 0),
                Advanced("sketch_fillet",
                    "first,second:exact ordered segment GUIDs from list_sketch_corners; radius:mm [0.0001,1000]",
                    "solid", "Insert a 2 mm planar contour arc; original sketch and constraints remain unchanged", "Adjacent straight segments of a closed planar contour only; no downstream feature rewrite or rebinding. Host reallocates extrusion identity", 1),
                Advanced("sketch_chamfer",
                    "first,second:exact ordered segment GUIDs from list_sketch_corners; distances:exactly two mm values [0.0001,1000]",
                    "solid", "Insert a planar line with distances [3,5] along the first and second original segments",
                    "Same simple-chain scope as sketch_fillet; this is a contour edit, not an edge chamfer on an existing solid", 1),
            ]).ToArray());

    /// <summary>
    /// Shared constructor for the seven v32 tools. Each one gets the same fixed input label,
    /// source-fingerprint text, validity text and one combined error list covering variable fillet,
    /// face round and sketch corner codes, so every tool also lists its siblings' codes. Only the
    /// name, output, parameters, example, exclusions and cost vary between them.
    /// </summary>
    private static DesktopCadBrepTool Advanced(string name, string parameters, string output, string example, string excluded, int cost) => new(name, 1, "current-source-and-native-topology", output, parameters,
        "Current source fingerprint required; host allocates every new identity. No author can confirm lost provenance",
        "Native validity and independent measurement required; no general continuity or manufacturing approval",
        example, excluded, [.. Errors, "VARIABLE_FILLET_SINGLE_EDGE_REQUIRED", "VARIABLE_FILLET_PARAMETERS", "VARIABLE_FILLET_STATION_LIMIT", "FACE_ROUND_FACE_CHAIN_REQUIRED", "FACE_ROUND_RADIUS_RANGE", "FACE_ROUND_RADIUS_TOO_SMALL", "FACE_ROUND_DEPTH_INSUFFICIENT", "FACE_ROUND_UNSUPPORTED", "SKETCH_CORNER_SELECTION_STALE", "SKETCH_CORNER_DIMENSION_RANGE", "SKETCH_CORNER_BUILD_FAILED", "SKETCH_CORNER_INPUT_UNSUPPORTED", "SKETCH_CORNER_HISTORY_LOST"], cost);

    /// <summary>
    /// Builds the v43 catalog by taking the v42 catalog and appending a revise_created_program tool
    /// cloned from create_surface_program. The clone keeps that tool's Parameters, Output and Cost,
    /// so at this version revision accepts exactly the graph schema that creation accepts. Text
    /// added in later catalogs reaches the clone only where a step names it too, as RevolveCircle
    /// does.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> CreationRevision()
    {
        // Datums rebuilds the whole older chain on every call; no catalog is cached between calls.
        IReadOnlyList<DesktopCadBrepTool> baseline = Datums();
        // Single throws InvalidOperationException if the v42 catalog holds no
        // create_surface_program or more than one. That tool first appears in v22 and every later
        // step carries it forward without removing it.
        DesktopCadBrepTool creation = baseline.Single(tool => tool.Name == "create_surface_program");
        // The copy replaces name, input, selection, example, exclusions and errors while keeping
        // everything else from creation. Distinct drops any code repeated after the two revision
        // codes are appended. The clone goes to the end of the list.
        return Array.AsReadOnly(baseline.Append(creation with
        {
            Name = "revise_created_program",
            Input = "host-authorized-unadopted-created-solid",
            Selection = "Only the single item created within this same active task. Supply a complete supported graph; preserve aliases of surviving nodes. Host preserves item and compatible node identities.",
            Example = "Complete an existing created solid by retaining its body node and adding a cutting solid and cut output. Evaluate before confirming adoption.",
            NotApplicable = "Not available for an empty workspace, existing formal objects, item sets, local-region authorizations or closed actions. No scripts, external references, identity injection, budget refund or silent adoption. Failed evaluation retains the previous complete source.",
            Errors = Array.AsReadOnly(creation.Errors.Concat(["BREP_CREATED_REVISION_NOT_AUTHORIZED", "BREP_CREATION_IDENTITY"]).Distinct().ToArray())
        }).ToArray());
    }

    /// <summary>
    /// Resolves a version string to its tool list by recursion. Each branch asks for a strictly
    /// older catalog, either directly or through a private builder, then appends tools or rewrites
    /// matching ones by name, so every chain ends at the All list. For example, AdvancedEdgeVersion
    /// asks for v31, which asks for v30, and so on down to v5 and All, before v32 adds its seven
    /// tools. Each call builds new lists from scratch, while unmatched tools pass through as the
    /// same objects.
    /// </summary>
    public static IReadOnlyList<DesktopCadBrepTool> Available(bool nativeAvailable, string catalog = Version)
    {
        // The version check runs before the availability check, so an unknown or null version
        // throws BREP_TOOL_VERSION even when the native kernel is unavailable.
        if (!IsSupported(catalog)) throw new NotSupportedException("BREP_TOOL_VERSION");
        // With no native kernel, every supported version yields an empty list. Get never reaches
        // this case because it always passes true.
        if (!nativeAvailable) return [];
        // Each test below is exact, case-sensitive string equality. Every constant is a distinct
        // string, so the order of the branches does not change which one is taken.
        if (catalog == Version) return EdgeQuery();
        if (catalog == RevolveVersion) return RevolveCircle();
        if (catalog == CreationRevisionVersion) return CreationRevision();
        if (catalog == DatumVersion) return Datums();
        if (catalog == ProcessedEdgeVersion) return ProcessedEdges();
        if (catalog == SurfaceAssemblyVersion) return SurfaceAssembly();
        if (catalog == CurvedTrimVersion) return CurvedTrim();
        if (catalog == ItemSetVersion) return ItemSet();
        if (catalog == SpatialLoftVersion) return SpatialLoft();
        if (catalog == VariableArcVersion) return VariableArc();
        if (catalog == ExportInspectionVersion) return ActualExport();
        if (catalog == EngineeringVersion) return Engineering();
        if (catalog == CornerSetbackVersion) return CornerSetback();
        if (catalog == AdvancedEdgeVersion) return AdvancedEdges();
        // v31 is the v30 catalog plus replace_local_nurbs_region at the end. That tool has its own
        // error list, which does not include the shared Errors. Its text fixes the degree at
        // count-1 with knots [0,1], so a 7-point axis is degree 6 with endpoint multiplicities of
        // 7, which makes a single span.
        if (catalog == RationalLocalVersion) return Array.AsReadOnly(Available(true, TrimLoopProgramVersion).Concat(
        [
            new("replace_local_nurbs_region", 1, "host-authorized-region-and-failed-finite-search", "solid", "definition: complete {poles,weights,uDegree,vDegree,uKnots,vKnots,uMultiplicities,vMultiplicities}. 7..9 points per axis, degree=count-1, knots [0,1], endpoint multiplicities=count; normalized fixed XY [i/(nu-1),j/(nv-1)], height mm [-16,16], positive weights [1e-6,1e6]. Outer three rows/columns require height 0 and weight 1", "Only the host-frozen single standard face and UV rectangle; new instance and all outside nodes supplied by host", "Actual physical regular XY net must have exact affine coefficients; positive-weight projection injectivity and fixed boundary jets are proved separately from downstream manufacturing checks", "Run search_local_region once, then design bounded internal weights and heights to fit every frozen target; preserve original window, holes, thickness and all other nodes", "No multispan, periodic surface, arbitrary graph, boundary edits, region expansion, free replacement after Unknown, or resetting finite-search/model budget",
                Array.AsReadOnly(["LOCAL_REGION_AUTHORIZATION_REQUIRED", "LOCAL_REGION_AUTHORIZATION_STALE", "LOCAL_REGION_STANDARD_EVIDENCE_REQUIRED", "LOCAL_REGION_LOCKED_FEATURE", "LOCAL_REGION_BOUNDARY_LOCKED", "LOCAL_REGION_BOUNDARY_WEIGHT_LOCKED", "LOCAL_REGION_GRAPH_REQUIRED", "LOCAL_REGION_GRAPH_CERTIFICATE", "LOCAL_REGION_SINGLE_SPAN_REQUIRED", "LOCAL_REGION_CONTROL_LIMIT", "LOCAL_REGION_TARGET_DEVIATION", "NURBS_WEIGHTS_INVALID", "NURBS_KNOTS_INVALID", "NURBS_DEGREE_INVALID", "NURBS_MULTIPLICITIES_INVALID", "RequiresRebinding", "OPERATOR_FAILED"])),
        ]).ToArray());

        // v30 rewrites two tools of the v29 catalog by name and passes the rest through unchanged.
        // create_surface_program gains trimFace text in four fields, and the scalar-edit pair
        // gains the rule for listed trim vertex UV paths. The stated limits allow one outer loop
        // plus up to four holes, with 3..16 vertices each and 32 in total. Five loops of 7
        // vertices (35 in all) therefore exceed the total even though each loop is in range.
        if (catalog == TrimLoopProgramVersion) return Array.AsReadOnly(Available(true, QuadraticBoundaryProgramVersion).Select(tool => tool.Name switch
        {
            "create_surface_program" => tool with
            {
                Parameters = tool.Parameters + "; trimFace v1 takes one untrimmed single-span positive-weight face and {loops:[{id:canonical GUID,vertices:[{id:canonical GUID,uv:[u,v]}]}]}. First loop is counterclockwise outer boundary; up to four clockwise holes. Each 3..16 vertices, total <=32. UV values are normalized ratios [0,1], not millimeters",
                Selection = tool.Selection + "; trimFace yields independently identified native face with role Surface; thicken before solid output",
                NotApplicable = tool.NotApplicable + "; trimFace rejects touching, crossed, nested or outside holes, multispan carriers and unproved complete boundary correspondence. Derived control points including input vertices must fit the original 256-point reservation. It does not alter carrier shape or authorize any local replacement",
                Errors = Array.AsReadOnly(tool.Errors.Concat(["TRIM_LOOP_PARAMETERS", "TRIM_LOOP_INPUT", "TRIM_LOOP_IDENTITY", "TRIM_LOOP_LIMIT", "TRIM_LOOP_DEGENERATE", "TRIM_LOOP_ORIENTATION", "TRIM_LOOP_INTERSECTION", "TRIM_LOOP_CONTAINMENT", "TRIM_LOOP_DERIVED_LIMIT", "TRIM_LOOP_CARRIER_UNSUPPORTED", "TRIM_LOOP_TOLERANCE", "TRIM_LOOP_HISTORY", "TRIM_LOOP_THICKEN_HISTORY"]).ToArray()),
            },
            "list_parameters" or "set_parameter" => tool with
            {
                Parameters = tool.Parameters + "; current trimFace vertices are listed as loops[i].vertices[j].uv[k], ratio [0,1]. Only listed coordinates may change; loop/vertex identities, counts and topology are immutable through this scalar tool",
            },
            _ => tool,
        }).ToArray());

        // v29 changes only create_surface_program of the v28 catalog, adding the fillBoundary v2
        // text and three FILL_BOUNDARY codes. The text keeps the 256 derived-point charge from
        // v26.
        if (catalog == QuadraticBoundaryProgramVersion) return Array.AsReadOnly(Available(true, RegionStandardVersion).Select(tool => tool.Name == "create_surface_program" ? tool with
        {
            Parameters = tool.Parameters + "; fillBoundary v2 explicitly uses {reversed:[bool per input],method:'quadraticXY'} for 3..8 ordered nurbsCurve boundaries representable on one quadratic XY height graph. The derived 3x3 surface is trimmed by the original ordered curves",
            NotApplicable = tool.NotApplicable + "; v1 limitations above remain unchanged. v2 adds only certified quadratic XY graphs: every complete 3D boundary must correspond to its actual pcurve within source tolerance. No arbitrary spatial fill, rank-deficient projection, approximate acceptance, budget refund or G1/G2 claim. Charges the original 256 derived points",
            Errors = Array.AsReadOnly(tool.Errors.Concat(["FILL_BOUNDARY_METHOD", "FILL_BOUNDARY_QUADRATIC_RANK", "FILL_BOUNDARY_QUADRATIC_DOMAIN"]).ToArray()),
        } : tool).ToArray());

        // v28 rewrites only search_local_region, which was added in v18. Its selection, exclusions
        // and errors are extended, and every other tool passes through as it is.
        if (catalog == RegionStandardVersion) return Array.AsReadOnly(Available(true, IntersectionProgramVersion).Select(tool => tool.Name == "search_local_region" ? tool with
        {
            Selection = tool.Selection + "; host-frozen standardCatalog declares applicable families, exact planar equivalences and reasons outside the current single-region domain; zero height must be included and actually measured",
            NotApplicable = tool.NotApplicable + "; the equivalence is for fixed straight planar boundaries only, not arbitrary curves, free interior controls or an infinite parameter search",
            Errors = Array.AsReadOnly(tool.Errors.Concat(["LOCAL_REGION_STANDARD_COVERAGE_REQUIRED", "LOCAL_REGION_STANDARD_CATALOG"]).ToArray()),
        } : tool).ToArray());

        // v27 rewrites create_surface_program with the intersectFaces and splitFace node text, and
        // the scalar-edit pair with the keepU/keepV rule. Distinct with the ordinal comparer keeps
        // the extended error list free of repeats in case a code was already present.
        if (catalog == IntersectionProgramVersion) return Array.AsReadOnly(Available(true, ClosedBoundaryProgramVersion).Select(tool => tool.Name switch
        {
            "create_surface_program" => tool with
            {
                Parameters = tool.Parameters + "; intersectFaces v1 inputs [firstSurface,secondSurface], parameters {}; splitFace v1 inputs [sourceSurface,intersection], parameters {keepU:[0,1],keepV:[0,1]}. Both actual bounded faces must be untrimmed, nonperiodic, single-span bezierFace/nurbsFace/boundaryPatch/ruledFace/extendFace/fillBoundary. The sourceSurface must be one of the intersection inputs. keepU/V are normalized source-domain ratios, not mm; choose an interior point away from the intersection",
                Selection = tool.Selection + "; intersectFaces produces one derived, read-only intersection-curve; splitFace selects one of exactly two native face descendants with role Surface. Thicken before final solid output. All producer identities and both intersection inputs participate in rebuild proof",
                NotApplicable = tool.NotApplicable + "; no infinite support-surface replacement, periodic/multispan/trimmed inputs, inferred region, point-only contact, coincident faces or multiple branches. Entire 3D curve correspondence to both pcurves must be certified within source tolerance. Charges 256 derived points per intersection, with unchanged graph budget 4096. Changing keep intent or source-boundary semantics requires rebinding",
                Errors = Array.AsReadOnly(tool.Errors.Concat(["INTERSECTION_EMPTY", "INTERSECTION_CONTACT_ONLY", "INTERSECTION_COINCIDENT", "INTERSECTION_BRANCHES_UNSUPPORTED", "INTERSECTION_FACE_UNSUPPORTED", "INTERSECTION_TRIM_UNSUPPORTED", "INTERSECTION_CERTIFICATE_UNSUPPORTED", "INTERSECTION_CERTIFICATE_BUDGET", "INTERSECTION_TOLERANCE", "INTERSECTION_KEEP_POINT", "INTERSECTION_SOURCE_MISMATCH", "INTERSECTION_SPLIT_HISTORY"]).Distinct(StringComparer.Ordinal).ToArray()),
            },
            "list_parameters" or "set_parameter" => tool with
            {
                Parameters = tool.Parameters + "; splitFace exposes only keepU/keepV dimensionless ratios. Changing keep intent cannot silently rebind existing downstream references",
            },
            _ => tool,
        }).ToArray());

        // v26 adds fillBoundary v1 to create_surface_program of the v25 catalog, together with
        // eleven codes that have repeats removed. The text accepts 3..8 boundary curves but states
        // that counts other than four are currently rejected.
        if (catalog == ClosedBoundaryProgramVersion) return Array.AsReadOnly(Available(true, ExtensionProgramVersion).Select(tool => tool.Name == "create_surface_program" ? tool with
        {
            Parameters = tool.Parameters + "; fillBoundary v1 inputs [3..8 distinct nurbsCurve ids in closed-boundary order], parameters {reversed:[bool per input]}. Explicit directions, no sorting, interpolation or tolerance increase. Charges 256 derived control points in addition to input curves; per-face maximum 256 and total 4096 remain unchanged",
            Selection = tool.Selection + "; fillBoundary yields one face with role Surface and independent producer identity; thicken for final solid output",
            NotApplicable = tool.NotApplicable + "; current executable path is four-sided; other boundary counts are rejected until a full final-surface boundary certificate is available. Open, intersecting, overlapping, over-budget or unproven boundaries rejected. Positional G0 request only, no G1/G2 claim; four-sided tensor boundary equivalence is checked over full rational spline intervals",
            Errors = Array.AsReadOnly(tool.Errors.Concat(["FILL_BOUNDARY_INPUTS", "FILL_BOUNDARY_DIRECTIONS", "FILL_BOUNDARY_OPEN", "FILL_BOUNDARY_INTERSECTION", "FILL_BOUNDARY_CONTROL_LIMIT", "FILL_BOUNDARY_TOLERANCE", "FILL_BOUNDARY_BUILD_FAILED", "FILL_BOUNDARY_INVALID", "FILL_BOUNDARY_HISTORY_LOST", "FILL_BOUNDARY_CERTIFICATE_UNSUPPORTED", "FILL_BOUNDARY_CERTIFICATE_BUDGET"]).Distinct(StringComparer.Ordinal).ToArray()),
        } : tool).ToArray());

        // v25 gives create_surface_program the extendFace text and merges in ExtensionErrors, and
        // gives the scalar-edit pair the ratio rule. A worked case from the text: uStart -0.5 with
        // uEnd 1 extends only the low-u side, by half the original domain, which meets the rule
        // that at least one side expands.
        if (catalog == ExtensionProgramVersion) return Array.AsReadOnly(Available(true, CurveProgramVersion).Select(tool => tool.Name switch
        {
            "create_surface_program" => tool with
            {
                Parameters = tool.Parameters + "; extendFace v1 inputs [oneSurface], parameters {uStart:[-1,0],uEnd:[1,2],vStart:[-1,0],vEnd:[1,2]}, at least one side expanded. Ratios of the original 0..1 domain, not mm. Input must be untrimmed single-span nonperiodic bezierFace/nurbsFace/boundaryPatch/ruledFace. Analytic homogeneous continuation; all resulting weights and coordinates must remain in range. Charges 256 derived control points against the unchanged graph limit 4096",
                Selection = tool.Selection + "; extendFace yields one face, role Surface, independent producer identity; thicken before solid output",
                NotApplicable = tool.NotApplicable + "; no trimmed, periodic, multi-span or repeatedly extended inputs; extension can fail positive-weight or geometric validity checks",
                Errors = Array.AsReadOnly(tool.Errors.Concat(ExtensionErrors).Distinct(StringComparer.Ordinal).ToArray()),
            },
            "list_parameters" or "set_parameter" => tool with
            {
                Parameters = tool.Parameters + "; extendFace exposes only the listed uStart/uEnd/vStart/vEnd dimensionless ratio parameters; never interpret as millimetres",
            },
            _ => tool,
        }).ToArray());

        // v24 adds nurbsCurve and ruledFace to create_surface_program and extends the
        // control-point pair to curves addressed as u=point index, v=0. From the stated rule, a
        // curve with 4 points and degree 3 needs multiplicities summing to 4+3+1=8, which the two
        // endpoint multiplicities of 4 supply with no interior knots.
        if (catalog == CurveProgramVersion) return Array.AsReadOnly(Available(true, MirrorProgramVersion).Select(tool => tool.Name switch
        {
            "create_surface_program" => tool with
            {
                Parameters = tool.Parameters + "; nurbsCurve v1 inputs [], parameters {poles:[[x,y,z]],weights:[positive],degree,knots,multiplicities}: 2..64 points, source mm [-10000,10000], weights [1e-6,1e6], degree 1..min(8,count-1), nonperiodic clamped knots 0..1 with exact endpoints, endpoint multiplicity degree+1, interior 1..degree, sum count+degree+1. ruledFace v1 inputs [firstCurve,secondCurve], parameters {}; two distinct nurbsCurve nodes only, original curve directions and ordered inputs retained",
                Selection = tool.Selection + "; nurbsCurve has type nurbs-curve, ruledFace yields one face with role Surface; thicken before final solid output",
                NotApplicable = tool.NotApplicable + "; no periodic curves, implicit curve reversal, interpolation or automatic continuity claims",
            },
            "list_control_points" => tool with { Selection = tool.Selection + "; also nurbsCurve with u=point index and v=0" },
            "set_control_point" => tool with { Parameters = tool.Parameters + "; also listed nurbsCurve points with u=point index and v=0" },
            _ => tool,
        }).ToArray());

        // v23 changes only create_surface_program, adding the mirrorFace, mirrorSolid and
        // cutPattern text. Per that text, a cutPattern with 16 members uses 16 further logical
        // bodies of the 64 limit.
        if (catalog == MirrorProgramVersion) return Array.AsReadOnly(Available(true, SurfaceProgramVersion).Select(tool => tool.Name switch
        {
            "create_surface_program" => tool with
            {
                Parameters = tool.Parameters + "; mirrorFace/mirrorSolid v1: inputs [oneFace]/[oneSolid], parameters {axis:x|y|z,offset:finite mm [-10000,10000]}; cutPattern parameters {members:[{id:unique local alias,translation:[x,y,z]}]}, 1..16 members, each translation component mm [-10000,10000]. Host assigns persistent member identities; each member consumes one additional logical body from the unchanged 64 limit",
                Selection = tool.Selection + "; mirrorFace outputs a face and mirrorSolid outputs a solid. Query actual mirrored face roles before selecting edges. Pattern tools must remain primitive box/cylinder",
                NotApplicable = tool.NotApplicable + "; mirror planes are source-axis planes only, not arbitrary placement or assembly transformations",
            },
            _ => tool,
        }).ToArray());

        // v22 is the first catalog with create_surface_program, appended after the v21 tools. Its
        // errors start from AssetErrors and add eight of its own, so a graph request also lists
        // asset and control-point codes. Every later step extends this entry by appending to its
        // fields; none replaces it wholesale.
        if (catalog == SurfaceProgramVersion) return Array.AsReadOnly(Available(true, SurfaceAssetVersion).Concat(
        [
            new("create_surface_program", 1, "host-authorized-empty-workspace", "solid", "definition: {version:1,nodes:[{id,kind,version,inputs,parameters}],output}. Up to 64 nodes, 4096 expanded control points, entire tool request <=64 KiB. Node aliases: 1..64 ASCII letters/digits/_/-. Inputs must name earlier nodes. Host assigns all instances. Semantic references in parameters: {node:earlierAlias,role:exactRole}. nurbsFace may use only {assetSha256:currentWorkspaceDigest} instead of its complete eight-field parameters",
                "New construction only. Allowed kinds: box,cylinder,cut,union,shell,fillet,chamfer,bezierFace,nurbsFace,boundaryPatch,sewFaces,thicken,arcRectSweep,pathRectSweep,constrainedSketch,planarProfile,extrudeProfile,sketchLoft,loftGuide,guidedSketchLoft,projectTrim,cutPattern,controlledFillet. Use existing supported operator versions and exact parameter schemas; final output must be one valid solid",
                "No inferred continuity or manufacturing acceptance. Sew two authored faces, thicken, and retain downstream semantic producers; measure actual result separately",
                "Author two neighboring bezierFace control nets, sewFaces with inputs [left,right] and tolerance 1e-6, then thicken with thickness 2.5; query roles before adding edge features",
                "No source replacement, existing identity, external reference, scripts, files, networking, local-region authorization or quota reset",
                [.. AssetErrors, "BREP_INITIAL_CREATION_ONLY", "BREP_SURFACE_PROGRAM_LIMIT", "BREP_SURFACE_PROGRAM_INPUT_TYPE", "BREP_SURFACE_PROGRAM_SOLID_REQUIRED", "BREP_DEPENDENCY_INVALID", "BREP_OPERATOR_UNSUPPORTED", "BREP_SURFACE_PROGRAM_REFERENCE", "BREP_SURFACE_PROGRAM_IDENTITY_OR_DUPLICATE"])
        ]).ToArray());

        // v21 appends the four asset tools, all sharing AssetErrors. Their examples describe a
        // flow: register_nurbs_asset, then read the returned sha256 in the next dispatch, then
        // apply it with set_nurbs_asset to a listed surface.
        if (catalog == SurfaceAssetVersion) return Array.AsReadOnly(Available(true, NurbsDefinitionVersion).Concat(
        [
            new("register_nurbs_asset", 1, "bounded-nurbs-definition", "workspace-content-digest", "parameters: complete eight-field NURBS definition, same schema as set_nurbs_surface",
                "Host assigns workspace ownership and SHA-256; one asset <=48 KiB; all assets <=16 entries, 256 KiB, 4096 control points",
                "Data validation only; no geometry or continuity assertion",
                "Register once, read the returned sha256 in the next dispatch, then apply it to a listed surface",
                "No file paths, URLs, other workspaces or quota refunds; equal digest reuses existing content",
                AssetErrors),
            new("list_nurbs_assets", 1, "workspace", "asset-metadata", "{}",
                "Only current workspace registered digests, types, bytes and point counts",
                "Read-only", "Discover content retained after checkpoint recovery",
                "Does not list external files or another action", AssetErrors),
            new("read_nurbs_asset", 1, "workspace-content-digest", "bounded-nurbs-definition",
                "sha256: 64 hexadecimal characters returned by register_nurbs_asset",
                "Only current workspace content", "Read-only", "Inspect one retained definition before editing",
                "Unknown or foreign digest is not an import path", AssetErrors),
            new("set_nurbs_asset", 1, "editable-source-and-workspace-asset", "solid",
                "node: listed nurbsFace; sha256: current workspace asset digest",
                "Expand verified content into one existing surface; keep all identities and dependencies; same local-region and native-history checks as set_nurbs_surface",
                "Rebuild and measure actual geometry; data validity is not whole-shape certification",
                "Apply an asset to the named surface after registration",
                "Cannot replace a graph, write outside the authorized region, enlarge graph quotas or reset attempts",
                AssetErrors),
        ]).ToArray());

        // v20 adds list_nurbs_surfaces and set_nurbs_surface. The stated multiplicity rule ties
        // the counts together: 4 poles at degree 3 need endpoint multiplicities of 4 and a sum of
        // 8, while 5 poles at degree 3 need one interior knot of multiplicity 1 to reach 9.
        if (catalog == NurbsDefinitionVersion) return Array.AsReadOnly(Available(true, PathSweepVersion).Concat(
        [
            new("list_nurbs_surfaces", 1, "editable-source", "bounded-nurbs-definitions", "{}",
                "Existing nurbsFace nodes only; coordinates in source mm; weights and knots dimensionless",
                "No whole-surface continuity, thickness or manufacturing assertion",
                "Read the exact definition before editing",
                "Does not expose arbitrary graph replacement, paths or external assets", ControlErrors),
            new("set_nurbs_surface", 1, "editable-source", "solid",
                "node: listed nurbsFace; parameters: exact object {poles,weights,uDegree,vDegree,uKnots,vKnots,uMultiplicities,vMultiplicities}. Rectangular 2..16 poles per axis, coordinates [-10000,10000] mm; same-size positive finite weights [1e-6,1e6]; degree 1..min(8,poleCount-1); strictly increasing unique knots in [0,1] with exact endpoints 0,1; endpoint multiplicities degree+1, interior 1..degree; multiplicity sum poleCount+degree+1. Nonperiodic clamped only; entire graph at most 4096 control points",
                "Atomic definition of one existing surface; preserve source identity, dependencies and downstream references; native history still required",
                "Shape and continuity must be measured after rebuilding; valid data alone does not establish regularity or lack of self-intersection",
                "Create a nurbsPlate when starting empty, read its definition, then author a bounded nonuniform rational control net",
                "Cannot modify another node, bypass authorized local-region boundaries, accept external paths or reset quotas",
                [.. ControlErrors, "BREP_NURBS_NOT_LISTED", "NURBS_WEIGHTS_INVALID", "NURBS_DEGREE_INVALID", "NURBS_KNOTS_INVALID", "NURBS_MULTIPLICITIES_INVALID",
                    "GRAPH_CONTROL_POINT_LIMIT", "LOCAL_REGION_LOCKED_FEATURE"]),
        ]).ToArray());

        // v19 appends the pathRectangleSweep text to create_solid and adds the two path tools.
        // set_path_sweep has its own error list instead of the shared Errors. Per its text,
        // stations [0,0.5,1] need exactly three widths, three heights and three twists.
        if (catalog == PathSweepVersion) return Array.AsReadOnly(Available(true, LocalRegionVersion).Select(tool => tool.Name == "create_solid" ? tool with { Parameters = tool.Parameters + "; pathRectangleSweep: cubic spatial Bezier path, independent section widths/heights/twists and fixed-reference or parallel-transport frame. Inspect list_path_sweeps before editing the complete definition." } : tool).Concat(
        [
            new("list_path_sweeps", 1, "editable-source", "bounded-spatial-path-definitions", "{}",
                "Existing pathRectSweep nodes only; coordinates in source mm, station parameters dimensionless, twists degrees",
                "No continuity or manufacturing assertion", "Read the complete path, section laws, frame and reference vector",
                "Does not expose arbitrary graph replacement or unlock another object", Errors),
            new("set_path_sweep", 1, "editable-source", "solid",
                "node: listed path node; parameters: exact object {controlX,controlY,controlZ,stations,widths,heights,twists,frame,reference}. control arrays: four finite mm values [-10000,10000]; stations: 3..9 strictly increasing by at least .001, endpoints exactly 0 and 1; widths/heights: one per station in [.1,100] mm; twists: one per station in [-180,180] degrees; frame: fixed|parallelTransport; reference: nonzero finite three-vector with components [-10000,10000]",
                "Atomic definition of one existing path; source instances and downstream references retained; altered frame/stations require actual native history proof",
                "Piecewise-linear target section laws with explicit native stations. Path requires one axis with strictly same-sign derivative control values; fixed reference must remain provably nonparallel. Parallel transport uses bounded convergence checks",
                "Read the definition, change the middle width/height/twist together, rebuild and measure actual sections",
                "Cannot infer unsupported loops, silently replace topology, reset quotas or claim a continuous geometry error bound from section samples",
                ["PARAMETERS_INVALID", "PARAMETER_RANGE", "SWEEP_PARAMETER_COUNT", "SWEEP_STATION_ORDER", "SWEEP_FRAME_MODE", "SWEEP_FRAME_DEGENERATE", "SWEEP_PATH_REGULARITY_UNPROVEN", "SWEEP_FIXED_FRAME_PARALLEL_UNPROVEN", "SWEEP_TRANSPORT_BUDGET_EXHAUSTED", "SWEEP_BUILD_FAILED", "SWEEP_SOLID_INVALID", "SWEEP_ROLE_AMBIGUOUS", "SWEEP_ROLE_COVERAGE", "GRAPH_CONTROL_POINT_LIMIT", "BREP_PATH_NOT_LISTED",
                    "RequiresRebinding", "OPERATOR_FAILED"]),
        ]).ToArray());

        // v18 adds search_local_region and replace_local_region. Their texts order them: the
        // search must already have run and failed before a replacement is described as allowed. In
        // a 7 by 7 pole net the u of column i is i/6, so indices 0..2 and 4..6 are the outer three
        // on each side, and only pole (3,3) may have a nonzero height.
        if (catalog == LocalRegionVersion) return Array.AsReadOnly(Available(true, BoundaryPatchVersion).Concat(
        [
            new("search_local_region", 1, "host-authorized-region", "finite-standard-search", "{}",
                "Only the host-frozen standard face region, measured targets and candidate heights in localRegion; no model-provided search verdicts",
                "Checks actual final native face points and existing downstream history; Unknown or radius conflict cannot grant replacement",
                "Run once before considering a local original surface; a StandardAccepted result must keep the standard solution",
                "Not a global impossibility proof. Interrupted search cannot be restarted by a new call id. No region expansion or budget reset",
                ["LOCAL_REGION_AUTHORIZATION_REQUIRED", "LOCAL_REGION_AUTHORIZATION_STALE", "LOCAL_REGION_SEARCH_INTERRUPTED", "SURFACE_SAMPLE_UNAVAILABLE"]),
            new("replace_local_region", 1, "host-authorized-region-and-failed-finite-search", "solid",
                "poles: rectangular 7..16 by 7..16 array of [u,v,height]; u=i/(nu-1), v=j/(nv-1), height mm [-16,16]; outer three rows/columns height exactly zero",
                "Only the host-frozen target. The host supplies the new instance, source face, UV interval and all locked window/hole nodes",
                "Bounded Bezier height graph with fixed boundary jets. Full original surface and downstream checks still required",
                "After every frozen candidate has a valid Fail measurement, design interior height controls to fit the frozen actual target points",
                "No arbitrary graph, path, weights, knots, folded XY grid, boundary edits or replacement without explicit host authorization",
                ["LOCAL_REGION_AUTHORIZATION_REQUIRED", "LOCAL_REGION_AUTHORIZATION_STALE", "LOCAL_REGION_STANDARD_EVIDENCE_REQUIRED", "LOCAL_REGION_LOCKED_FEATURE", "LOCAL_REGION_BOUNDARY_LOCKED", "LOCAL_REGION_GRAPH_REQUIRED", "LOCAL_REGION_CONTROL_LIMIT", "LOCAL_REGION_TARGET_DEVIATION",
                    "RequiresRebinding", "OPERATOR_FAILED"]),
        ]).ToArray());

        // v17 appends boundaryPatch text to create_solid and adds three patch tools that share
        // PatchErrors. Per set_patch_order, raising a side to order 1 derives its first
        // derivatives from the opposite boundary displacement.
        if (catalog == BoundaryPatchVersion) return Array.AsReadOnly(Available(true, SectionShapeVersion).Select(tool => tool.Name == "create_solid" ? tool with { Parameters = tool.Parameters + "; boundaryPatch: four explicit Bezier boundaries with position/first/second parameter derivative conditions, 7 by 7 initial net and normal thickening. Use list_patch_points before editing." } : tool).Concat(
        [
            new("list_patch_points", 1, "editable-source", "bounded-boundary-patch-addresses", "{}",
                "Existing boundaryPatch nodes only; explicit side, jet, index and interior U/V addresses",
                "No automatic continuity claim", "List the boundary derivative conditions and editable interior points",
                "Does not expose derived locked poles or authorize region replacement", PatchErrors),
            new("set_patch_points", 1, "editable-source", "solid",
                "node: listed boundaryPatch; points: 1..256 unique {side,jet,index,position:[x,y,z]}; side interior|u0|u1|v0|v1, jet position for interior or points|first|second for boundary; listed index only; finite source mm [-10000,10000]",
                "Atomic updates to listed addresses; no insertion, degree change or graph replacement",
                "All unchanged boundary conditions remain hard; conflicting corners/derivatives fail",
                "Change the listed interior position, or update both corresponding corner conditions together",
                "Cannot write locked derived poles, replace an unauthorized shoulder, or silently fit inconsistent boundary data",
                PatchErrors),
            new("set_patch_order", 1, "editable-source", "solid",
                "node: listed boundaryPatch; side: u0|u1|v0|v1; order: integer 0|1|2",
                "Explicitly changes one boundary condition order; other edges and identities retained",
                "New first derivatives use the opposite boundary displacement; new second derivatives are zero. Native compatibility must still pass",
                "Set u0 to order 1, then query actual first derivatives before editing",
                "Not an assertion that G1/G2 continuity has passed",
                PatchErrors),
        ]).ToArray());

        // v16 only adds create_solid text that separates the rectangular and curved-sketch loft
        // kinds; it adds no tool.
        if (catalog == SectionShapeVersion) return Array.AsReadOnly(Available(true, IndependentGuideVersion).Select(tool => tool.Name == "create_solid" ? tool with { Parameters = tool.Parameters + "; guidedRectangle: rectangular XY sections along Z, editable width/height/stations/halfWidthOffsets/bulge on guidedRectLoft; guidedSketchLoft: curved cubic sketch sections with dimensional and tangent constraints, not rectangular sections; independentGuidedSketchLoft: the same curved sketch sections with independent XY guide controls. Choose the section shape required by the task, then query actual parameters before editing." } : tool).ToArray());

        // v15 appends '|independentGuidedSketchLoft' directly to create_solid's parameters,
        // extending its pipe-separated kind list with no separating space. It replaces rather than
        // extends the Continuity of list_guides, and adds set_guide_coordinates with LoftErrors
        // plus four guide codes.
        if (catalog == IndependentGuideVersion) return Array.AsReadOnly(Available(true, ContinuityVersion).Select(tool => tool.Name switch
        {
            "create_solid" => tool with { Parameters = tool.Parameters + "|independentGuidedSketchLoft" },
            "list_guides" => tool with
            {
                Selection = tool.Selection + "; v2 exposes independent XY controls and linear station-axis Z",
                Continuity = "v1 null-basis guides preserve stations; v2 independent coordinates must be checked for every station intersection",
            },
            "list_parameters" or "set_parameter" => tool with { Parameters = tool.Parameters + "; loftGuide v2 controlX/controlY[0..5]: mm [-10000,10000]; use set_guide_coordinates for simultaneous edits" },
            _ => tool,
        }).Concat(
        [
            new("set_guide_coordinates", 1, "editable-source", "solid", "node: listed v2 loftGuide; controlX,controlY: exactly six finite coordinates each in source mm [-10000,10000]",
                    "Existing v2 only; preserves guide identity, point correspondence and four section dependencies",
                    "No implicit refitting; native validation rejects missed sections and unproven guide crossing",
                    "List guides then provide all six X and all six Y coordinates atomically",
                    "No v1 upgrade, arbitrary Z controls, new guide insertion or authorized-region replacement",
                    [.. LoftErrors, "INDEPENDENT_GUIDE_NOT_LISTED", "LOFT_GUIDE_PARAMETERS", "GUIDE_MISSES_SECTION", "GUIDE_CROSSING_UNPROVEN"]),
        ]).ToArray());

        // v14 adds inspect_continuity. Its text caps one request at 16 seams and 4096 native
        // samples.
        if (catalog == ContinuityVersion) return Array.AsReadOnly(Available(true, CreationVersion).Concat(
        [
            new("inspect_continuity", 1, "source-bound-edge-set", "native-D2-seam-diagnostics", "selection: host token; 1..16 selected seams; at most 4096 native samples per request",
                "Current source role pairs only; no nearest-edge substitution",
                "G0/G1/G2 sampled points; failures can disprove whole-edge continuity; no whole-edge Pass without interval proof",
                "Select the existing seam and inspect_continuity; inspect actual failed positions before editing",
                "Source mm only; arbitrary internal surface pairs, whole-edge certificates and user world transforms are unsupported",
                [.. Errors, "CONTINUITY_UNAVAILABLE", "CONTINUITY_SELECTION_LIMIT", "CONTINUITY_SAMPLE_BUDGET"]),
        ]).ToArray());

        // v13 adds create_solid with cost 7, the highest cost passed anywhere here. Later catalogs
        // extend its kind list by appending '|'-prefixed text.
        if (catalog == CreationVersion) return Array.AsReadOnly(Available(true, SketchCutVersion).Concat(
        [
            new("create_solid", 1, "host-authorized-empty-workspace", "solid", "kind: box|cylinder|guidedRectangle|bezierPlate|nurbsPlate|arcRectangleSweep|sketchExtrusion|sketchLoft|guidedSketchLoft|projectedPlate|surfaceWithCutSketch",
                "Only a host-authorized empty construction workspace; cannot replace an existing source or create another object",
                "Uses the same editable initial definitions as manual creation; query actual parameters and node names before edits",
                "{\"kind\":\"box\"}; then list_parameters and edit dimensions with standard tools",
                "One initial source only; no raw graph, arbitrary scripts, imported assets or permission to overwrite existing objects",
                [.. Errors, "BREP_INITIAL_CREATION_ONLY", "BREP_INITIAL_KIND_UNSUPPORTED", "BREP_INITIAL_SOLID_REQUIRED"], 7),
        ]).ToArray());

        // v12 adds cut_sketch with cost 3. Its errors are SketchErrors plus two codes.
        if (catalog == SketchCutVersion) return Array.AsReadOnly(Available(true, GuideVersion).Concat(
        [
            new("cut_sketch", 1, "solid-and-existing-closed-sketch", "solid", "node: existing closed constrainedSketch; distance: signed mm, abs [0.0001,1000] along sketch plane normal",
                    "Current output is cut by an explicit planarProfile/extrudeProfile tool; all three nodes receive new host identities",
                    "Existing source and curve segment identities preserved; downstream operations require native provenance",
                    "List sketches, cut with {\"node\":\"sketch\",\"distance\":-10}, then list new parameters and edges",
                    "Not projected trim then normal thickening; no automatic through-all, arbitrary new sketch or missed-tool success proof",
                    [.. SketchErrors, "CLOSED_SKETCH_REQUIRED", "BREP_SKETCH_CUT_DISTANCE_RANGE"], 3),
        ]).ToArray());

        // v11 gives the scalar-edit pair the loftGuide offset text, an extra exclusion and four
        // guide codes, then appends list_guides with LoftErrors.
        if (catalog == GuideVersion) return Array.AsReadOnly(Available(true, LoftVersion).Select(tool => tool.Name is "list_parameters" or "set_parameter" ? tool with
        {
            Parameters = tool.Parameters + "; loftGuide offsets[0..3] are X basis 1/2, Y basis 1/2 in mm [-1000,1000]; point correspondence is read-only",
            NotApplicable = tool.NotApplicable + "; four parallel XY cubic sections and two fixed degree5 guides only; no arbitrary space guides",
            Errors = Array.AsReadOnly(tool.Errors.Concat(["LOFT_GUIDE_PARAMETERS", "GUIDE_CROSSING_UNPROVEN", "GUIDE_DEGENERATE_STATIONS", "GUIDE_MISSES_SECTION"]).ToArray()),
        } : tool).Concat(
        [
            new("list_guides", 1, "editable-source", "independent-guide-definitions", "{}",
                "Existing loftGuide nodes, explicit section dependencies, fixed P0/P6 correspondence and six recomputed control points",
                "Normalized Bernstein null basis preserves all four sections; coefficients bound control displacement, not actual maximum bulge",
                "List guides, change an exact listed offsets path, rebuild and inspect downstream features",
                "No new guide creation, arbitrary input curves or silent rebinding",
                LoftErrors),
        ]).ToArray());

        // v10 adds list_lofts, set_loft_sections and copy_loft_section, and only the copy tool
        // passes a cost, 1. From its text, a loft with 3 inputs accepts insertion positions 0..3,
        // and a fourth copy fits within the 8-input cap.
        if (catalog == LoftVersion) return Array.AsReadOnly(Available(true, ProjectionVersion).Concat(
        [
            new("list_lofts", 1, "editable-source", "ordered-section-definitions", "{}",
                "Existing sketchLoft nodes and their explicit section node lists",
                "No implicit sorting or guide claim", "Read loft and section names before changing membership",
                "Does not create a loft from empty", LoftErrors),
            new("set_loft_sections", 1, "editable-source", "solid",
                "node: listed sketchLoft; sections: 2..8 unique existing closed sketch node names in explicit order",
                "All input sketches must precede the loft, have matching segment counts, parallel XY planes and monotonic Z spacing >=0.001 mm",
                "Changed membership/order invalidates prior downstream bindings; RequiresRebinding cannot be bypassed",
                "Reverse a listed order or remove one input; original sketch nodes remain available",
                "No automatic sorting, implicit deletion or arbitrary graph replacement", LoftErrors),
            new("copy_loft_section", 1, "editable-source", "solid",
                "node: listed sketchLoft; section: one current input; position: integer insertion index 0..count; origin: [x,y,z] source mm",
                "Host assigns new node, instance, segment and constraint identities; query returned createdSection or list_lofts after success",
                "Copies local curve/constraints; explicit new plane must preserve monotonic order; downstream binding may require confirmation",
                "Copy section-2 at position 2 with origin [2,0,20]",
                "At most 8 inputs; retained unused curves still count toward total source limits", LoftErrors, 1),
        ]).ToArray());

        // v9 merges ProjectionErrors into the scalar-edit pair with Distinct, because
        // ProjectionErrors starts with the same shared Errors those tools already carry. It then
        // appends two projection tools.
        if (catalog == ProjectionVersion) return Array.AsReadOnly(Available(true, OriginVersion).Select(tool => tool.Name is "list_parameters" or "set_parameter" ? tool with
        {
            Parameters = tool.Parameters + "; projectTrim.displacement[0..2]: source mm; vector length 0.0001..1000",
            NotApplicable = tool.NotApplicable + "; finite projection rejects missing/multiple hits; nonplanar curved-loop thickening may time out",
            Errors = Array.AsReadOnly(tool.Errors.Concat(ProjectionErrors).Distinct().ToArray()),
        } : tool).Concat([
            new("list_projections", 1, "editable-source", "projection-definitions", "{}", "Existing projectTrim nodes, explicit target face and closed sketch inputs", "Projection is a surface operation; thickening is a separate node", "Read node, displacement in source mm and keep=inside/outside", "No automatic nearest hit; nonplanar curved-loop thickening can exceed the worker budget", ProjectionErrors),
            new("set_projection_region", 1, "editable-source", "solid", "node: listed projectTrim; keep: inside or outside", "Explicit region only; source node identities remain unchanged", "Changing keep invalidates downstream edge semantics and may require user rebinding", "{\"node\":\"trim\",\"keep\":\"inside\"}", "Cannot bypass rebinding or create arbitrary surface/curve graphs", ProjectionErrors),
        ]).ToArray());

        // v8 adds set_sketch_origin with SketchErrors. Its text requires loft inputs to stay at
        // least 0.001 mm apart in Z after a move.
        if (catalog == OriginVersion) return Array.AsReadOnly(Available(true, ConstraintVersion).Concat(
        [
            new("set_sketch_origin", 1, "editable-source", "solid", "node: listed constrainedSketch; origin: [x,y,z] finite source mm [-10000,10000]", "Existing sketch plane only; local points, axes, constraints and node identities remain unchanged", "All sketchLoft inputs must remain parallel XY, ordered monotonically in Z with spacing at least 0.001 mm", "{\"node\":\"section-2\",\"origin\":[2,0,12]}", "No implicit sorting, guide curves, plane rotation or graph replacement", SketchErrors),
        ]).ToArray());

        // v7 adds add_sketch_constraint and remove_sketch_constraint. The add text requires every
        // key to be present, with unused keys null, as the coordinate example shows.
        if (catalog == ConstraintVersion) return Array.AsReadOnly(Available(true, SketchVersion).Concat(
        [
            new("add_sketch_constraint", 1, "editable-source", "solid", "node,kind,first,second,axis,value,segment,atEnd: all keys required; inapplicable fields null. coordinate: first/axis/value; delta or symmetry: first/second/axis/value; coincident: first/second; tangent: segment GUID/atEnd/value degrees. Points are listed integer indices; axis 0=X,1=Y; symmetry value is centre coordinate. Other values mm.", "Existing listed sketch points or segment; host assigns constraint identity", "Same hard solver and native validation as manual authoring", "{\"node\":\"sketch\",\"kind\":\"coordinate\",\"first\":1,\"second\":null,\"axis\":1,\"value\":10,\"segment\":null,\"atEnd\":null}", "Does not create points/segments or relax other constraints; max 128 constraints; conflicts retain prior source", SketchErrors),
            new("remove_sketch_constraint", 1, "editable-source", "solid", "node: listed sketch; constraint: listed GUID", "Explicitly named existing constraint only", "Removes only that constraint; preserves all current points and remaining constraints", "Remove one explicitly requested constraint, then inspect degrees of freedom", "Does not remove curve topology or confirm rebinding", SketchErrors),
        ]).ToArray());

        // v6 starts from v5, appends the extrudeProfile distance text to the scalar-edit pair, and
        // adds the three SketchTools entries, giving 18 tools.
        if (catalog == SketchVersion) return Array.AsReadOnly(Available(true, SweepVersion).Select(tool => tool.Name is "list_parameters" or "set_parameter" ? tool with { Parameters = tool.Parameters + "; extrudeProfile distance: signed mm, absolute value [0.0001,1000]; sketch structure is edited only through sketch tools" } : tool).Concat(SketchTools).ToArray());

        // v5 and v4 both map All, widening the control-point pair from Bezier to NURBS faces by
        // ordinal text replacement. String.Replace leaves a field unchanged when the searched text
        // is absent, so these literals must keep matching All. Only Output and Selection of
        // list_control_points, and Parameters of set_control_point, contain a match. The second
        // arm applies only to v5, because catalog == SweepVersion is tested before the name
        // pattern.
        if (catalog == SweepVersion || catalog == NurbsVersion) return Array.AsReadOnly(All.Select(tool =>
            tool.Name is "list_control_points" or "set_control_point" ? tool with
            {
                Output = tool.Output.Replace("bounded-bezier-control-points", "bounded-surface-control-points", StringComparison.Ordinal),
                Parameters = tool.Parameters.Replace("listed bezierFace", "listed bezierFace or nurbsFace", StringComparison.Ordinal),
                Selection = tool.Selection.Replace("Existing bezierFace nodes only", "Existing bezierFace or clamped nonperiodic nurbsFace nodes only", StringComparison.Ordinal),
                Errors = Array.AsReadOnly(tool.Errors.Concat(["NURBS_WEIGHTS_INVALID", "NURBS_DEGREE_INVALID", "NURBS_KNOTS_INVALID", "NURBS_MULTIPLICITIES_INVALID"]).ToArray()),
            } :
            catalog == SweepVersion && tool.Name is "list_parameters" or "set_parameter" ? tool with
            {
                Parameters = tool.Parameters + "; arcRectSweep: radius mm [1,1000], angle degrees [5,170], startWidth/endWidth/height mm [0.1,100], twist degrees [-90,90]",
                NotApplicable = tool.NotApplicable + "; arc sweep is a fixed XZ circle with nineteen rectangular sections; arbitrary paths unsupported; intermediate law requires measurement",
                Errors = Array.AsReadOnly(tool.Errors.Concat(["SWEEP_INNER_RADIUS", "SWEEP_BUILD_FAILED", "SWEEP_ROLE_AMBIGUOUS"]).ToArray()),
            } :
            tool).ToArray());

        // v3 returns the shared static All instance itself, not a copy.
        if (catalog == BezierVersion) return All;
        // Only v2 and v1 reach this line, because every other supported version returned above.
        // The control-point pair is always dropped, and the scalar-edit pair survives only for v2.
        // Where keeps All's order.
        return Array.AsReadOnly(All.Where(tool => tool.Name is not ("list_control_points" or "set_control_point") && (catalog == ParameterVersion || tool.Name is not ("list_parameters" or "set_parameter"))).ToArray());
    }

    /// <summary>
    /// Accepts exactly the 45 version constants declared above, matching them exactly and
    /// case-sensitively; null or any other text returns false. A supported version without a branch
    /// of its own in Available falls through to the final filter and receives the v1 tool set.
    /// </summary>
    public static bool IsSupported(string catalog) => catalog is Version or ExportInspectionVersion or ExtensionProgramVersion or IndependentGuideVersion or RevolveVersion or EngineeringVersion or CurveProgramVersion or ContinuityVersion or CreationRevisionVersion or CornerSetbackVersion or MirrorProgramVersion or CreationVersion or DatumVersion or AdvancedEdgeVersion or SurfaceProgramVersion or SketchCutVersion or ProcessedEdgeVersion or RationalLocalVersion or SurfaceAssetVersion or GuideVersion or SurfaceAssemblyVersion or TrimLoopProgramVersion or NurbsDefinitionVersion or LoftVersion or CurvedTrimVersion or QuadraticBoundaryProgramVersion or PathSweepVersion or ItemSetVersion or RegionStandardVersion or LocalRegionVersion or SpatialLoftVersion or IntersectionProgramVersion or BoundaryPatchVersion or VariableArcVersion or ClosedBoundaryProgramVersion or SectionShapeVersion or ProjectionVersion or OriginVersion or ConstraintVersion or SketchVersion or SweepVersion or NurbsVersion or BezierVersion or ParameterVersion or LegacyVersion;

    /// <summary>
    /// Builds the whole catalog as if the native kernel were present, then finds the tool by exact
    /// name. An unsupported version throws BREP_TOOL_VERSION first, and an absent name throws
    /// BREP_TOOL_UNAVAILABLE. If two tools shared a name, SingleOrDefault would throw
    /// InvalidOperationException. For example, asking DatumVersion for revise_created_program
    /// fails, because that tool first appears in v43.
    /// </summary>
    public static DesktopCadBrepTool Get(string name, string catalog = Version) => Available(true, catalog).SingleOrDefault(x => x.Name == name) ?? throw new NotSupportedException("BREP_TOOL_UNAVAILABLE");

    /// <summary>
    /// Checks the numeric arguments of an edge feature and throws a single InvalidDataException
    /// code for any failure. first is always a length in [0.0001,1000]. second must be absent for
    /// Fillet and EqualChamfer; for any other kind it must be present, as an angle in [0.01,89.99]
    /// for DistanceAngleChamfer and otherwise as a length in [0.0001,1000].
    /// </summary>
    public static void ValidateEdgeParameters(DesktopCadBrepEdgeFeatureKind kind, double first, double? second)
    {
        // Traced cases: Fillet with first 2 and second null passes, while Fillet with second 0
        // fails because any value at all is rejected. DistanceAngleChamfer with 0.3 and 30 passes,
        // but with 90 it fails. TwoDistanceChamfer with 0.5 and null fails. NaN or infinity in
        // either slot fails through double.IsFinite, and a kind value outside the enum fails
        // through Enum.IsDefined.
        if (!Enum.IsDefined(kind) || !double.IsFinite(first) || first is < .0001 or > 1000d
            || (kind is DesktopCadBrepEdgeFeatureKind.Fillet or DesktopCadBrepEdgeFeatureKind.EqualChamfer
                ? second.HasValue
                : second is not { } value || !double.IsFinite(value) || (kind == DesktopCadBrepEdgeFeatureKind.DistanceAngleChamfer ? value is < .01 or > 89.99 : value is < .0001 or > 1000d)))
            throw new InvalidDataException("BREP_EDGE_PARAMETER_RANGE");
    }

    /// <summary>
    /// Base error codes shared by most tools. Static fields initialize in the order they appear,
    /// and the lists below reference earlier ones: ControlErrors uses Errors, AssetErrors uses
    /// ControlErrors, and LoftErrors uses SketchErrors. If a field were moved below one that uses
    /// it, it would still be null at that point, and spreading it with .. would throw during type
    /// initialization.
    /// </summary>
    private static readonly IReadOnlyList<string> Errors = Array.AsReadOnly(["BREP_SELECTION_STALE", "RequiresRebinding", "BREP_EDGE_PARAMETER_RANGE", "OPERATOR_FAILED", "BREP_NODE_LIMIT", "BREP_PARAMETER_NOT_LISTED", "BREP_PARAMETER_FINITE_REQUIRED", "PARAMETER_RANGE"]);
    /// <summary>
    /// Used only by the v25 extendFace rewrite of create_surface_program; it does not include the
    /// shared Errors.
    /// </summary>
    private static readonly IReadOnlyList<string> ExtensionErrors = Array.AsReadOnly(["EXTENSION_RANGE", "EXTENSION_EMPTY", "EXTENSION_INPUT_UNSUPPORTED", "EXTENSION_TRIM_UNSUPPORTED", "EXTENSION_MULTISPAN_UNSUPPORTED", "EXTENSION_WEIGHT_INVALID", "EXTENSION_BUILD_FAILED", "EXTENSION_DEGENERATE", "CONTROL_NET_LIMIT", "GRAPH_CONTROL_POINT_LIMIT"]);
    /// <summary>
    /// The shared Errors plus control-net codes. The control-point tools in All and the NURBS
    /// surface tools use it, and it is spread into AssetErrors.
    /// </summary>
    private static readonly IReadOnlyList<string> ControlErrors = Array.AsReadOnly([.. Errors, "CONTROL_NET_LIMIT", "CONTROL_NET_RECTANGULAR", "CONTROL_POINT_RANGE", "CONTROL_POINT_NOT_LISTED"]);
    /// <summary>
    /// ControlErrors plus NURBS, asset-store and solid codes. All four asset tools use it, and
    /// create_surface_program starts its own list from it.
    /// </summary>
    private static readonly IReadOnlyList<string> AssetErrors = Array.AsReadOnly([
        .. ControlErrors,
        "PARAMETERS_INVALID",
        "NURBS_WEIGHTS_INVALID", "NURBS_DEGREE_INVALID", "NURBS_KNOTS_INVALID", "NURBS_MULTIPLICITIES_INVALID",
        "BREP_SURFACE_ASSET_SCOPE", "BREP_SURFACE_ASSET_BYTES", "BREP_SURFACE_ASSET_LIMIT", "BREP_SURFACE_ASSET_INTEGRITY",
        "BREP_SURFACE_ASSET_REFERENCE", "BREP_SURFACE_ASSET_NOT_FOUND", "BREP_NURBS_NOT_LISTED", "GRAPH_CONTROL_POINT_LIMIT",
        "LOCAL_REGION_LOCKED_FEATURE", "INVALID_SOLID",
    ]);
    /// <summary>
    /// The shared Errors plus projection codes. Projection merges it into the scalar-edit pair with
    /// Distinct and assigns it to the two projection tools.
    /// </summary>
    private static readonly IReadOnlyList<string> ProjectionErrors = Array.AsReadOnly([.. Errors, "PROJECTION_PARAMETERS_INVALID", "PROJECTION_DISPLACEMENT_INVALID", "PROJECTION_MISS", "PROJECTION_MULTIPLE_HITS", "PROJECTION_DIRECTION_PARALLEL", "PROJECTION_FINITE_RANGE_UNPROVEN", "PROJECTION_REGION_AMBIGUOUS", "PROJECTION_HISTORY_LOST", "PROJECTION_THICKEN_HISTORY_LOST", "WORKER_TIMEOUT"]);
    /// <summary>
    /// The shared Errors plus sketch-solver codes. The sketch tools, set_sketch_origin and
    /// cut_sketch use it, and LoftErrors builds on it.
    /// </summary>
    private static readonly IReadOnlyList<string> SketchErrors = Array.AsReadOnly([.. Errors, "SKETCH_CONSTRAINT_CONFLICT", "SKETCH_NEAR_SINGULAR", "SKETCH_TANGENT_REVERSED_OR_ZERO", "SKETCH_SELF_INTERSECTION", "SKETCH_DRIVING_POINT_INVALID", "SKETCH_CONSTRAINT_NOT_LISTED", "SKETCH_CONSTRAINT_RESIDUAL"]);
    /// <summary>
    /// SketchErrors plus loft membership and face-history codes. The loft, guide and spatial loft
    /// tools use it.
    /// </summary>
    private static readonly IReadOnlyList<string> LoftErrors = Array.AsReadOnly([.. SketchErrors, "LOFT_NOT_LISTED", "LOFT_SECTION_NOT_LISTED", "LOFT_SECTION_LIMIT", "LOFT_STATIONS_NOT_MONOTONIC", "LOFT_CLOSED_SECTION_REQUIRED", "LOFT_PARALLEL_XY_REQUIRED", "LOFT_SEGMENT_CORRESPONDENCE_REQUIRED", "LOFT_FACE_HISTORY_LOST", "LOFT_FACE_HISTORY_MERGED", "LOFT_FACE_HISTORY_INCOMPLETE"]);

    /// <summary>
    /// Used by the three boundary patch tools. Of the shared Errors codes it holds only
    /// OPERATOR_FAILED.
    /// </summary>
    private static readonly IReadOnlyList<string> PatchErrors = Array.AsReadOnly(["PATCH_CONTROL_NOT_LISTED", "PATCH_COORDINATE_RANGE", "PATCH_BOUNDARY_ORDER", "PATCH_BOUNDARY_CONFLICT", "PATCH_LOCKED_CONTROL", "PATCH_CONTROL_DUPLICATE", "PATCH_EDIT_LIMIT", "GRAPH_CONTROL_POINT_LIMIT", "OPERATOR_FAILED"]);
    /// <summary>
    /// Three sketch tools that the v6 step adds as one block after the v5 tools; none of them
    /// passes a cost.
    /// </summary>
    private static readonly IReadOnlyList<DesktopCadBrepTool> SketchTools = Array.AsReadOnly(new[]
    {
        new DesktopCadBrepTool("list_sketches", 1, "editable-source", "bounded-sketches-and-constraints", "{}", "Existing constrainedSketch nodes only", "Explicit linear coordinates, signed dimensions, symmetry, coincidence, endpoint tangent directions; degrees of freedom are reported", "List before choosing point indices or constraint GUIDs", "No automatic point creation, interpolation, 3D curves or generic nonlinear constraints", SketchErrors),
        new DesktopCadBrepTool("set_sketch_points", 1, "editable-source", "solid", "node: listed sketch; points: array of {index,position:[x,y]}, local plane mm [-10000,10000], 1..64 unique indices", "All requested points are simultaneous hard conditions; existing constraints remain hard", "Preserves stored constraints; native profile and solid checks still required", "{\"node\":\"sketch\",\"points\":[{\"index\":1,\"position\":[24,10]}]}", "Cannot silently relax dimensions or replace a curve segment", SketchErrors),
        new DesktopCadBrepTool("set_sketch_constraint", 1, "editable-source", "solid", "node: listed sketch; constraint: listed GUID; value: finite, tangent degrees [-360,360], other values mm [-10000,10000]", "Existing valued constraint only; coincidence has no value", "Solves the same hard system as manual editing; reports conflicts without partial application", "Change the listed width delta from 40 to 48; inspect constraints and resulting geometry", "Cannot remove constraints or change their targets", SketchErrors),
    });
    /// <summary>
    /// Base list at the bottom of every catalog chain: v3 returns it as is, v4 and v5 rewrite the
    /// control-point entries, and v1 and v2 filter it. Order matters, because later steps append
    /// after these tools and EdgeQuery inserts find_edges just after select_edges. The four
    /// edge-feature entries come from Edge, and the box, cylinder and shell entries pass explicit
    /// costs.
    /// </summary>
    private static readonly IReadOnlyList<DesktopCadBrepTool> All = Array.AsReadOnly(new[] {
        new DesktopCadBrepTool("list_control_points", 1, "editable-source", "bounded-bezier-control-points", "{}", "Existing bezierFace nodes only", "No continuity claim", "Read U/V addresses and XYZ in mm", "Does not authorize asset creation or graph replacement", ControlErrors),
        new DesktopCadBrepTool("set_control_point", 1, "editable-source", "solid", "node: listed bezierFace; u,v: zero-based listed integers; position: exactly a JSON array [x,y,z], not an object; each coordinate mm [-10000,10000]", "Existing control point in current source; identities and downstream bindings retained", "Continuity must be checked separately", "{\"node\":\"surface\",\"u\":2,\"v\":2,\"position\":[0,0,1]}; rebuild the same downstream window and edge feature", "Cannot add poles, change degrees or weights, or replace an unauthorized region", ControlErrors),
        new DesktopCadBrepTool("list_parameters", 1, "editable-source", "numeric-parameters", "{}", "Current source nodes only", "none", "Read the existing fillet radius and loft bulge", "Nested control nets and structural changes are not scalar edits", Errors),
        new DesktopCadBrepTool("set_parameter", 1, "editable-source", "solid", "node: source node name; path: exact listed path; value: finite number in listed unit", "Current source fingerprint; node and feature identities retained", "Existing feature definition retained", "Change fillet-1 radius to 2 without adding a second fillet", "Cannot alter instances, role bindings, graph structure or unlisted paths", Errors),
        new DesktopCadBrepTool("list_edges", 1, "solid", "semantic-edge-candidates", "{}", "Current source only; unrepresented edges reported", "none", "Find a hole producer's Wall and front face roles", "Does not infer unnamed topology or select by coordinates", Errors),
        new DesktopCadBrepTool("select_edges", 1, "semantic-edge-candidates", "source-bound-edge-set", "pairs: 1..64 ordered pairs of {node,role}", "Every role pair must identify exactly one trusted edge; all requested pairs required", "none", "Select the four window boundary pairs", "Ambiguous, split or merged sources require user rebinding", Errors),
        new DesktopCadBrepTool("measure", 1, "source-bound-edge-set", "native-source-measurements", "selection: host token", "Current source token only", "none", "Read native circular hole radius", "Spline length, thickness and world-space scaling are Unknown", Errors),
        Edge("fillet", DesktopCadBrepEdgeFeatureKind.Fillet, "first: radius mm [0.0001,1000]; second: null", "Window boundary R2", "Constant radius only; no explicit stop-edge or variable-radius control"),
        Edge("chamfer_equal", DesktopCadBrepEdgeFeatureKind.EqualChamfer, "first: mm [0.0001,1000]; second: null", "Hole mouth 0.5/0.5 mm", "Requires a solid and two trusted adjacent reference faces"),
        Edge("chamfer_distances", DesktopCadBrepEdgeFeatureKind.TwoDistanceChamfer, "first,second: mm [0.0001,1000]", "Hole mouth 0.5/0.25 mm", "Reference face order affects the result; no silent flip"),
        Edge("chamfer_angle", DesktopCadBrepEdgeFeatureKind.DistanceAngleChamfer, "first: mm [0.0001,1000]; second: degrees [0.01,89.99]", "Hole mouth 0.3 mm / 30 degrees", "Angle uses the first reference face; open faces unsupported"),
        new DesktopCadBrepTool("box_cut", 1, "solid", "solid", "origin: source mm XYZ; size: mm XYZ [0.0001,10000]", "Current output", "none", "Cut a rectangular through-window", "Splitting into multiple solids rejected", Errors, Cost:2),
        new DesktopCadBrepTool("box_union", 1, "solid", "solid", "origin: source mm XYZ; size: mm XYZ [0.0001,10000]", "Current output", "none", "Join a window reinforcing collar", "Disjoint solids rejected", Errors, Cost:2),
        new DesktopCadBrepTool("cylinder_cut", 1, "solid", "solid", "origin: source mm XYZ; radius,height: mm [0.0001,10000]", "Current output", "none", "Cut a Z-axis mounting hole", "Arbitrary axis is not available", Errors, Cost:2),
        new DesktopCadBrepTool("shell", 1, "solid", "solid", "face: {node,role}; thickness: signed mm, abs [0.0001,1000]", "One currently trusted source face", "none", "Remove Rear and offset inward -2.5 mm", "Open surface thickening and replacing an existing removal face are not supported", Errors, Cost:1),
    });

    /// <summary>
    /// Builds one edge-feature tool for a given kind. It adds the selection token and flip fields
    /// to the parameter text and sets cost 1 and EdgeKind. The ranges written in each caller's
    /// parameter text match what ValidateEdgeParameters enforces for the same kind.
    /// </summary>
    private static DesktopCadBrepTool Edge(string name, DesktopCadBrepEdgeFeatureKind kind, string parameters, string example, string excluded) =>
        new(name, 1, "solid + source-bound-edge-set", "solid", parameters + "; selection: host token; flip: boolean", "Ordered adjacent source faces, frozen source fingerprint, no automatic rebinding", "Native constant-radius/planar transition; no G2 claim", example, excluded, Errors, Cost:1, EdgeKind:kind);

    /// <summary>
    /// v39 takes v38, gives the scalar-edit pair the localTrimPatch delta rule, then appends
    /// inspect_local_trim_scope with an empty error list and insert_local_trim_patch with cost 1.
    /// From the insert text, a degree-3 basis at control index u=2 has support U[2..6], which must
    /// stay clear of trim edges. Edits are limited to indices 0..15 and 64 addresses.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> CurvedTrim() => Array.AsReadOnly(ItemSet().Select(tool => tool.Name is "list_parameters" or "set_parameter" ? tool with { Parameters = tool.Parameters + "; v39 adopted localTrimPatch exposes only existing edits[i].delta in mm [-16,16]. Knot vectors and control addresses are structural and cannot be edited through scalar tools. An active local-trim authoring action locks every original node." } : tool).Concat(
    [
        new("inspect_local_trim_scope", 1, "host-authorized-original-trim-face", "frozen-purpose-and-baseline", "{}", "Only the frozen existing object's trimFace; host owns original source, all outer/inner loops, targets and applicable-standard scope", "Actual baseline target measurement; Unknown never authorizes free construction", "Inspect the locked curved shoulder and original window before proposing an interior displacement", "No whole-part manufacturing approval or assertion of global standard-family impossibility", []),
        new("insert_local_trim_patch", 1, "host-authorized-original-trim-face", "same-item-solid-candidate",
            "parameters:{uInsert:[strictly increasing unique values in (0,1), max12],vInsert:[same],edits:[{u:zero-based control index0..15,v:0..15,delta:mm[-16,16]}]}. Max64 unique addresses. Nonrational separable strictly monotone XY graph only, quadratic single-span is exactly elevated to cubic first; other degrees3..8 require C2. Final net <=16x16, derived control cost256 within shared4096. Each edited B-spline basis has closed support U[u..u+degree+1] x V[v..v+degree+1], which must lie strictly inside material and away from every actual trim edge and window. The kernel proves support separation and full physical D2 refinement bounds; no sampled certificate",
            "One host-frozen trimFace only. Host inserts the node, assigns identity and rewires its direct consumers. Original carrier, loops, windows, all outside parameters and node identities remain locked",
            "Every frozen target must meet tolerance after actual native rebuild. Boundary G2 preservation is versus original carrier; adjacent-face continuity requires its own actual-seam proof",
            "Place compact internal support away from the window, then choose displacement to meet the frozen shoulder targets",
            "No arbitrary graph or replacement boundary, rational/periodic/coupled-XY carrier, repeated successful insertion, parameter edits outside the patch, bypass after Unknown, or automatic adoption",
            ["LOCAL_PATCH_AUTHORIZATION_REQUIRED", "LOCAL_PATCH_AUTHORIZATION_STALE", "LOCAL_PATCH_BASELINE_REQUIRED", "LOCAL_PATCH_LOCKED_FEATURE", "LOCAL_PATCH_TARGET_DEVIATION", "LOCAL_PATCH_BOUNDARY_LOCKED", "LOCAL_PATCH_SUPPORT_UNPROVEN", "LOCAL_PATCH_SUPPORT_OUTSIDE", "LOCAL_PATCH_REFINEMENT_UNPROVEN", "LOCAL_PATCH_GRAPH_UNSUPPORTED", "LOCAL_PATCH_GRAPH_PROJECTION", "LOCAL_PATCH_CONTROL_LIMIT", "RequiresRebinding", "OPERATOR_FAILED"],
            Cost:1),
    ]).ToArray());

    /// <summary>
    /// v42 rewrites list_parameters (but not set_parameter) and create_surface_program of the v41
    /// catalog, then appends five datum tools. create_surface_program receives BasicGraphSchemas
    /// plus the datumPlane and constrainedSketch v2 text, and five error codes with repeats
    /// removed.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> Datums()
    {
        return Array.AsReadOnly(ProcessedEdges().Select(tool => tool.Name switch
        {
            "list_parameters" => tool with { Parameters = tool.Parameters + "; v42 lists datum origins in mm and axes as ratios. Use set_datum_plane for coupled axis changes and names." },
            "create_surface_program" => tool with
            {
                Parameters = tool.Parameters + BasicGraphSchemas + " datumPlane v1 inputs:[] parameters:{name:nonempty display name <=64 UTF16 units without controls,origin:[x,y,z],xAxis:[x,y,z],yAxis:[x,y,z]}. Coordinates are finite mm [-10000,10000]; axes must be orthonormal within 1e-9, no automatic normalization. Host owns persistent instance identity; display names are not reference keys. constrainedSketch v2 inputs:[one earlier datumPlane alias], same seven fields as v1, interpreted in that datum local frame. Only explicit v2 follows a datum; v1 remains world coordinates. Datum has reference type datum, cannot be final output or a Boolean operand. Final output remains a valid solid.",
                Selection = tool.Selection + "; v42 also permits guidedRectLoft v1, datumPlane v1 and constrainedSketch v2.",
                Errors = Array.AsReadOnly(tool.Errors.Concat(["DATUM_FRAME_INVALID", "DATUM_NOT_LISTED", "SOURCE_ALIAS", "SKETCH_PARAMETERS_INVALID", "SURFACE_RESULT_TOLERANCE_EXCEEDED"]).Distinct().ToArray())
            },
            _ => tool
        }).Concat(
        [
            new("list_datums", 1, "editable-source", "datum-reference-nodes", "{}",
                "Lists stable node alias, instance, display name, origin and orthonormal axes; not a solid or workplane session setting.",
                "No geometry or manufacturing approval", "List before binding a selected sketch", "No guessed references", Errors),
            new("add_datum_plane", 1, "editable-source", "solid", "definition:" + DatumSchema,
                "Adds one independent reference node before existing nodes; all existing identities and output remain.",
                "No continuity claim", "Add an explicit installation datum, then bind only the requested sketch",
                "Cannot replace solids or infer a face attachment", Errors, 1),
            new("set_datum_plane", 1, "editable-source", "solid", "node:listed datum alias;definition:" + DatumSchema,
                "Atomic full frame/name update; preserves instance and all references. Moving a datum rebuilds its actual downstream sketches.",
                "Native downstream validity still required", "Read all current frame values and change only authorized fields",
                "No renaming-based rebinding or inferred coordinates", Errors),
            new("bind_sketch_datum", 1, "editable-source", "solid", "sketch:existing constrainedSketch alias;datum:existing earlier datumPlane alias",
                "Explicitly binds while preserving current WORLD geometry; stores local coordinates with sketch v2. Future datum changes propagate.",
                "No implicit geometry movement", "Bind the selected section after listing datums and sketches",
                "No forward, missing or cross-item reference", Errors),
            new("unbind_sketch_datum", 1, "editable-source", "solid", "sketch:existing constrainedSketch alias",
                "Explicitly removes the datum dependency while preserving current WORLD geometry; writes sketch v1 with no inputs.",
                "No source identity replacement", "Detach only the requested sketch",
                "Cannot delete its datum or replace another sketch", Errors),
        ]).ToArray());
    }

    /// <summary>
    /// v45 is the v44 catalog with find_edges placed directly after select_edges rather than at the
    /// end, so the two selection tools stay adjacent in list order.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> EdgeQuery()
    {
        IReadOnlyList<DesktopCadBrepTool> baseline = RevolveCircle();
        // find_edges uses its own EdgeQueryErrors and none of the shared Errors. Per its text, the
        // filters curve line, direction [0,0,1] with 1 degree of tolerance, and expectedCount 4
        // select a box's vertical edges. With expectedCount 3, the same filters fail with a count
        // mismatch instead of returning a subset.
        DesktopCadBrepTool query = new("find_edges", 1, "semantic-edge-candidates", "source-bound-edge-set",
            "All fields present, null when unused. expectedCount: 1..64; at least one non-null filter: faces 0..2 {node,role} the edge must border; node: edge borders a face of this source node; curve: line|circle|other; direction: {vector:[x,y,z], toleranceDegrees 0..45} line direction or circle axis parallel (either sense); within: {min:[x,y,z], max:[x,y,z]} source-mm box containing the whole edge; radius: {min,max} mm circles only; length: {min,max} mm measured length",
            "Filters combine with AND over currently selectable edges using native curve data; the match count must equal expectedCount, otherwise the call fails with BREP_SELECTION_NONE / BREP_SELECTION_AMBIGUOUS / BREP_SELECTION_COUNT_MISMATCH and a candidate summary; never picks the nearest or widens to all. Returns a host selection token bound to the current source like select_edges; call again after any geometry change",
            "none", "Select the 4 vertical straight edges of a box: curve line, direction [0,0,1] tolerance 1, expectedCount 4",
            "Does not create persistent names or rebind edges after changes; unrepresented or merged edges are never candidates",
            EdgeQueryErrors);
        // Copied into a List because the baseline is a read-only wrapper and Insert needs a
        // mutable list.
        var catalog = baseline.ToList();
        // FindIndex returns -1 when nothing matches, which would place find_edges at index 0.
        // select_edges comes from All and no step removes it on the way to v44, so here it lands
        // right after it.
        catalog.Insert(catalog.FindIndex(tool => tool.Name == "select_edges") + 1, query);
        // AsReadOnly wraps the list without copying it.
        return catalog.AsReadOnly();
    }

    /// <summary>
    /// Declared after All but read only when EdgeQuery runs, by which time every static field has
    /// been initialized.
    /// </summary>
    private static readonly IReadOnlyList<string> EdgeQueryErrors = Array.AsReadOnly(["BREP_EDGE_QUERY_EMPTY", "BREP_EDGE_QUERY_RANGE", "BREP_EDGE_GEOMETRY_UNAVAILABLE", "BREP_SELECTION_NONE", "BREP_SELECTION_AMBIGUOUS", "BREP_SELECTION_COUNT_MISMATCH", "BREP_SELECTION_SET_LIMIT"]);

    /// <summary>
    /// v35 is the v34 catalog with inspect_export appended. That tool's error list is separate from
    /// the shared Errors.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> ActualExport() => Array.AsReadOnly(Available(true, EngineeringVersion).Concat(
    [
        new("inspect_export", 1, "current solid source", "actual candidate STL deviation report", "threshold: explicit maximum two-sided deviation in export-mm, 0.0001..10", "entire current candidate solid; no path or model-provided certificate", "Complete supported-domain two-sided upper bound gives Pass; actual outside-source witness gives Fail; incomplete support/coverage stays Unknown", "{\"threshold\":0.05}", "4 MiB / 80000 actual triangles / 256 faces; other manufacturing properties are separate", ["EXPORT_INSPECTION_SCHEMA", "EXPORT_ARTIFACT_LIMIT", "EXPORT_BASELINE_MISMATCH", "EXPORT_INSPECTION_UNAVAILABLE", "WORKER_TIMEOUT"]),
    ]).ToArray());

    /// <summary>
    /// v34 replaces, rather than extends, measure's Output and NotApplicable so that they describe
    /// bounded spline lengths, then appends inspect_engineering with its own error list.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> Engineering() => Array.AsReadOnly(Available(true, CornerSetbackVersion).Select(tool => tool.Name == "measure" ? tool with { Output = "Source-mm line/circle exact measurement or bounded nonrational Bezier/B-spline length; unsupported remains Unknown", NotApplicable = "Rational/periodic curves and exhausted length budgets remain Unknown; display polylines are not measurement evidence" } : tool).Concat(
    [
        new("inspect_engineering", 1, "solid", "source-bound engineering findings", "minimumThickness: mm [0.001,10000]; outerFaces,innerFaces: 1..16 unique {node,role} each; direction: null for inward normal or finite XYZ; section: null or {normal:XYZ,offset:mm}", "Explicit actual source face identities. Checks every outer/inner pair; never infers missing opposite faces", "No continuity claim. Fail requires a consecutive material-path witness; Pass requires complete lower bounds and material pairing in the registered scope", "Register the user's 1.8 mm minimum and actual window-transition/inner-wall scope, then inspect before presentation", "No whole-part manufacturing certificate, no guessed threshold, no unsupported Pass; preview self-intersection is not STL deviation. Source changes invalidate results; presentation rechecks the current frozen specification", ["ENGINEERING_UNAVAILABLE", "ENGINEERING_REQUEST_SCHEMA", "ENGINEERING_FACE_SCHEMA", "ENGINEERING_FACE_LIMIT", "ENGINEERING_VECTOR_SCHEMA", "ENGINEERING_SECTION_SCHEMA", "ENGINEERING_BASELINE_MISMATCH", "WORKER_TIMEOUT"]),
    ]).ToArray());

    /// <summary>
    /// v38 appends set_item_set and list_items to the v37 catalog, and list_items has an empty
    /// error list. Per the set text, 2..8 roles share one budget of 64 nodes, 4096 derived controls
    /// and 65536 request bytes across all items.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> ItemSet()
    {
        return Array.AsReadOnly(SpatialLoft().Concat(
        [
            new("set_item_set", 1, "host-authorized-new-item-set", "independent-solid-items",
                "items:[{role:stable ASCII identifier,name:display name,definition:{version:1,nodes:[{id,kind,version,inputs,parameters}],output}}], 2..8 distinct roles. Each definition follows create_surface_program. Total <=64 nodes, <=4096 derived controls and <=65536 request bytes. All shapes are millimeters in document coordinates; use explicit primitive origins for separated display positions",
                "Only explicit new-independent-items authority. Host assigns project/item/object/producer identities. Every item has one independent exact source; no cross-item node references. After first success preserve the same ordered roles and names when repairing the complete set",
                "All items must evaluate as valid solids before replacing the candidate set; no automatic continuity, fit or manufacturing approval",
                "Create front-cover and rear-cover as separate roles with independent shell/cut graphs; return both definitions in one set_item_set action",
                "No editing existing items, single combined solid pretending to be multiple items, role removal/reordering, scripts, filenames, or adopting only a successful prefix. Once adopted, use ordinary selected-item editing",
                ["BREP_ITEM_SET_AUTHORITY", "BREP_ITEM_SET_MEMBERS", "BREP_ITEM_SET_IDENTITY", "BREP_ITEM_SET_RESOURCE_LIMIT", "BREP_ITEM_SET_ROLE_CHANGE", "BREP_SURFACE_PROGRAM_INPUT_TYPE", "OPERATOR_FAILED"]),
            new("list_items", 1, "host-authorized-new-item-set", "independent-item-sources", "{}",
                "Returns current isolated item roles, names, identity and exact source. Empty before first successful set",
                "No geometry or manufacturing claim", "Read current set after a failed repair",
                "No formal document access or adoption", [])
        ]).ToArray());
    }

    /// <summary>
    /// v41 rewrites variable_fillet and corner_setback from earlier catalogs. It replaces their
    /// Selection and NotApplicable texts, and corner_setback's Example, instead of appending to
    /// them, while extending their error lists with repeats removed. Every other tool of the v40
    /// catalog passes through.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> ProcessedEdges() => Array.AsReadOnly(SurfaceAssembly().Select(tool => tool.Name switch
    {
        "variable_fillet" => tool with
        {
            Selection = "One open straight or circular source edge and a third source face sharing exactly one endpoint. Query variableFilletStartFaces from current list_edges; host creates variableFillet v2. Stations 0..1 are true edge-arclength fractions from that endpoint.",
            NotApplicable = "No closed contour, multi-edge propagation or nonuniform-parameter spline. Native bounded station interpolation is not an exact piecewise-linear radius law: independently measure section error. Unrelated faces and all inner-wire edges must remain native-identical; interference fails. Existing v1 remains straight-edge only.",
            Errors = Array.AsReadOnly(tool.Errors.Concat(["VARIABLE_FILLET_LINE_OR_CIRCLE_REQUIRED", "VARIABLE_FILLET_ARCLENGTH_UNPROVEN", "VARIABLE_FILLET_ENDPOINT_REQUIRED", "CORNER_SETBACK_MACHINING_CHANGED"]).Distinct().ToArray()),
        },
        "corner_setback" => tool with
        {
            Selection = "Three current planar source faces, three single straight shared edges and one common convex orthogonal vertex; host creates cornerSetback v2. The complete solid must lie in the three inward support halfspaces. Existing holes/notches outside the transition may remain.",
            Example = "On a block with a remote through-hole and notch, query and measure Left/Back/Bottom, then corner R3, radii [1,1.2,0.8], distances [7,8,9].",
            NotApplicable = "Reject reentrant/nonorthogonal supports, ambiguous endpoints, curved selected edges, interference or changed unrelated machining. All nonparticipating faces and every inner-wire edge must remain native-identical. No automatic v1 migration, exact cubic law, whole-edge G2 or manufacturing claim.",
            Errors = Array.AsReadOnly(tool.Errors.Concat(["CORNER_SETBACK_ORTHOGONAL_SUPPORTS_REQUIRED", "CORNER_SETBACK_SUPPORT_BOUND_UNKNOWN", "CORNER_SETBACK_CONVEX_REQUIRED", "CORNER_SETBACK_END_FACE_AMBIGUOUS", "CORNER_SETBACK_MACHINING_CHANGED"]).Distinct().ToArray()),
        },
        _ => tool,
    }).ToArray());

    /// <summary>
    /// v44 appends RevolveCircleNodes to both create_surface_program and revise_created_program, so
    /// the revision tool keeps describing the same node kinds as creation.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> RevolveCircle()
    {
        return Array.AsReadOnly(CreationRevision().Select(tool =>
            tool.Name is "create_surface_program" or "revise_created_program"
                ? tool with { Parameters = tool.Parameters + RevolveCircleNodes }
                : tool).ToArray());
    }

    /// <summary>
    /// v37 extends create_solid's kind list, create_surface_program's loft text and
    /// list_parameters, leaving set_parameter as it was in v36. It then appends set_spatial_loft
    /// with LoftErrors.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> SpatialLoft()
    {
        return Array.AsReadOnly(VariableArc().Select(tool => tool.Name switch
        {
            "create_solid" => tool with { Parameters = tool.Parameters + "|spatialSketchLoft|spatialGuidedSketchLoft; these new kinds create nonparallel 3D sketch frames. Existing sketchLoft and independentGuidedSketchLoft keep their old XY definitions." },
            "create_surface_program" => tool with { Parameters = tool.Parameters + "; v37: sketchLoft v2 accepts 2..8 ordered closed sketches with independent orthonormal 3D xAxis/yAxis. Projected control hull slabs along first-to-last origins must be disjoint and normals point forward (dot>=0.25). guidedSketchLoft v2 uses exactly four 12-pole/4-segment cubic sketches then right and left loftGuide v3, parameters {startTangent:[x,y,z],endTangent:[x,y,z]} in mm per normalized longitudinal parameter. loftGuide v3 parameters {point:0|6,controlX:[8],controlY:[8],controlZ:[8]} define independent degree-7 Bernstein curves, must hit section endpoints at normalized projected-origin stations and match the explicit endpoint derivatives. Complete section/guide/end coefficient checks and native self-intersection gate run before acceptance; unsupported or unproven configurations are rejected. Costs: 8 per guide,128 per guided loft; total remains4096. Do not silently refit independent guides or reinterpret controls as interpolation samples." },
            "list_parameters" => tool with { Parameters = tool.Parameters + "; includes current v3 guide XYZ controls and v2 guided loft startTangent/endTangent components. Endpoint vectors are derivatives, not unit normals." },
            _ => tool
        }).Concat(
        [
            new DesktopCadBrepTool("set_spatial_loft", 1, "editable-source", "solid",
                "node: existing guidedSketchLoft v2; frames: exactly its four inputs in order [{node,origin:[3],xAxis:[3],yAxis:[3],constraintValues?:{existingConstraintGuid:number},pointPositions?:{existingPointIndex:[x,y]}}]; startTangent:[3];endTangent:[3];refitGuides:boolean;guides: when false exactly its two ordered existing guides [{node,controlX:[8],controlY:[8],controlZ:[8]}], when true empty array",
                "One atomic update of frames, optional existing hard dimensions/local points, end derivatives and guides. Existing constraint solver must satisfy all constraints; no constraint removal or identity replacement. Omitted local point/dimension changes preserve them exactly",
                "refitGuides=true is explicit authorization to replace both guide coordinates with the baseline matching the four sections and end derivatives; never choose this to silently erase a required independent guide shape",
                "Read list_sketches, list_guides and list_parameters, preserve all four node names and frame vectors, change only requested values, submit the full coupled definition once",
                "Cannot create nodes, replace a solid, reorder sections, remove constraints, infer G2 or accept manufacturing unknowns",
                LoftErrors),
        ]).ToArray());
    }

    /// <summary>
    /// v40 gives create_surface_program the sewFaces and thicken version 2 text plus eight codes
    /// with repeats removed, and gives the scalar-edit pair their editable scalar names. Per that
    /// text, sewing 5 inputs costs 4 logical bodies and a two-sided thicken costs 2, out of 64.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> SurfaceAssembly()
    {
        return Array.AsReadOnly(CurvedTrim().Select(tool => tool.Name switch
        {
            "create_surface_program" => tool with
            {
                Parameters = tool.Parameters + "; v40 additionally allows sewFaces version2 with 2..16 distinct ordered face/shell inputs, parameters:{tolerance:1e-9..sourceTolerance}. Every ordered prefix must be one connected manifold shell without face loss. thicken version2 parameters:{positiveDistance:mm[0.0001,1000],negativeDistance:mm[0.0001,1000]}, sum<=1000. Both distances are explicit magnitudes along the oriented source normal; input must be open face/shell. sew v2 costs inputCount-1 logical bodies, thicken v2 costs2 within the existing total64.",
                Selection = tool.Selection + "; Query actual faces after two-sided thicken: the original Surface is inside the solid and has zero descendants. Positive-/Negative- roles are generated from the source face identity; trimmed window walls retain Wall-curve roles. Do not guess hashes or reuse the old Surface for downstream edges.",
                NotApplicable = tool.NotApplicable + "; Nonconnected order, duplicate inputs, non-manifold seams, lost faces or native tolerance inflation are rejected. Two-sided simple offset accepts only results within source tolerance; sharp-fold offsets may fail. Never increase tolerance to conceal gaps or claim global manufacturing from requested distances.",
                Errors = Array.AsReadOnly(tool.Errors.Concat(["ORDERED_SEW_INPUTS_INVALID", "ORDERED_SEW_PREFIX_NOT_MANIFOLD", "ORDERED_SEW_FACE_LOSS", "SURFACE_RESULT_TOLERANCE_EXCEEDED", "THICKEN_OPEN_SURFACE_REQUIRED", "TWO_SIDED_OFFSET_FAILED", "TWO_SIDED_FACE_HISTORY", "TWO_SIDED_CURVE_HISTORY"]).Distinct().ToArray())
            },
            "list_parameters" or "set_parameter" => tool with
            {
                Parameters = tool.Parameters + "; v40 existing thicken v2 exposes positiveDistance and negativeDistance. sewFaces v2 exposes tolerance; input identities/order require the explicit structural editor, never scalar JSON injection."
            },
            _ => tool
        }).ToArray());
    }

    /// <summary>
    /// v36 extends create_solid, create_surface_program and the scalar-edit pair with the
    /// arcRectSweep v2 text. The stated radius rule traces like this: with maximum width and height
    /// controls of 10 mm, the half diagonal is about 7.07 mm, so the radius must exceed about 7.17
    /// mm.
    /// </summary>
    private static IReadOnlyList<DesktopCadBrepTool> VariableArc()
    {
        return Array.AsReadOnly(ActualExport().Select(tool => tool.Name switch
        {
            "create_solid" => tool with { Parameters = tool.Parameters + "; variableArcRectangleSweep creates arcRectSweep v2 with cubic width/height/twist laws" },
            "create_surface_program" => tool with { Parameters = tool.Parameters + "; arcRectSweep v2: no inputs; {radius:[1,1000] mm, angle:[5,170] degrees, widths:[4 values .1..100 mm], heights:[4 values .1..100 mm], twists:[4 values -90..90 degrees]}. Arrays are cubic Bernstein CONTROL values over normalized native circular spine angle [0,1], NOT interpolated station measurements. The first/last controls are actual end dimensions/angles. Charges 176 control points. Radius must exceed half diagonal of maximum width/height controls plus .1 mm. Native generated Start/End/Side0..3 faces; actual sections and downstream geometry require validation" },
            "list_parameters" or "set_parameter" => tool with { Parameters = tool.Parameters + "; v2 arcRectSweep widths/heights are cubic Bernstein controls in mm, twists controls in degrees. Only listed existing components may change; changing a control changes the whole along-spine law. Older v1 parameters retain their original meaning" },
            _ => tool
        }).ToArray());
    }
}
