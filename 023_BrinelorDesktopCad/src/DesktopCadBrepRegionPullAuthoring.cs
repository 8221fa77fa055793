/*
 * Lists the interior control points of local region patch nodes in a JSON B-rep source, edits
 * their heights and weights in place, and describes how standard surface families relate to a
 * frozen four-edge region. List decides which poles are editable. SetHeight and ReadWeight both
 * check requests against it, and SetWeight goes through ReadWeight, so a point outside the listed
 * interior is rejected before anything is written. Edits change the caller's JsonObject directly
 * and return whether a stored value changed. The catalog starts from a fixed ten-entry baseline
 * and patches two entries depending on the catalog name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepRegionControlPoints
{
    /// <summary>
    /// Walks every node whose kind is "localRegionPatch" and returns one entry per interior pole,
    /// tagged with the node id and its (u, v) grid index.
    /// </summary>
    public static IReadOnlyList<DesktopCadBrepControlPoint> List(JsonObject source)
    {
        var result = new List<DesktopCadBrepControlPoint>();
        // Nodes with any other kind, or array items that are not objects, are skipped silently.
        foreach (var node in source["nodes"]!.AsArray().OfType<JsonObject>().Where(n =>
                     n["kind"]?.GetValue<string>() == "localRegionPatch"))
        {
            var poles = node["parameters"]!["poles"]!.AsArray();
            // Poles are validated before any indexing, so a malformed grid fails here rather than
            // in the loops below.
            CadFaceRegionParameters.ValidatePoles(
                JsonSerializer.SerializeToElement(poles, Json));
            // The column count is read from the first row only, so it is applied to every row.
            var vCount = poles[0]!.AsArray().Count;
            // Three rows and three columns are skipped at each end. A 10x10 grid yields u and v
            // from 3 to 6, which is 16 points. A grid with six or fewer rows or columns yields
            // none.
            for (var u = 3; u < poles.Count - 3; u++)
            for (var v = 3; v < vCount - 3; v++)
            {
                // Each pole is an array whose first three numbers are taken as x, y and z.
                var pole = poles[u]![v]!;
                result.Add(new DesktopCadBrepControlPoint(
                    node["id"]!.GetValue<string>(),
                    u,
                    v,
                    new CadVector3(
                        JsonSerializer.Deserialize<double>(pole[0]),
                        JsonSerializer.Deserialize<double>(pole[1]),
                        JsonSerializer.Deserialize<double>(pole[2]))));
            }
        }

        return result.AsReadOnly();
    }

    /// <summary>
    /// Sets the z coordinate of one listed pole and returns false when it already holds that
    /// height.
    /// </summary>
    public static bool SetHeight(JsonObject source, string node, int u, int v, double height)
    {
        // Heights must be finite and within [-16, 16]. For example, 16 is accepted and 16.5
        // throws.
        const double limit = 16;
        if (!double.IsFinite(height) || height is < -limit or > limit)
            throw new InvalidDataException("LOCAL_REGION_CONTROL_POINT");
        // Only points returned by List can be edited, so boundary rows and columns are refused.
        // SingleOrDefault also throws if two matches exist, such as duplicate node ids.
        var point = List(source).SingleOrDefault(p => p.Node == node && p.U == u && p.V == v)
            ?? throw new InvalidDataException("CONTROL_POINT_NOT_LISTED");
        // Exact equality is used, so this returns false only for a bit-identical height and leaves
        // the source untouched.
        if (point.Position.Z == height) return false;
        // The node is found again in the raw JSON by id, and only index 2 of the pole, the height,
        // is overwritten.
        source["nodes"]!.AsArray().Single(n => n!["id"]!.GetValue<string>() == node)
            ["parameters"]!["poles"]![u]![v]![2] = height;
        return true;
    }

    /// <summary>
    /// Reads the weight stored at weights[u][v] for a listed control point of a version 2 local
    /// region patch.
    /// </summary>
    public static double ReadWeight(JsonObject source, string node, int u, int v)
    {
        // The whole source is deserialized and validated first, so an invalid program throws even
        // when the requested point exists.
        var program = JsonSerializer.Deserialize<CadBrepProgram>(source, Json)
            ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        program.Validate();
        var kind = program.Nodes.SingleOrDefault(n => n.Id == node);
        // A missing node, another kind, another version, or a point outside List's interior all
        // throw the same error.
        if (kind is null || kind.Kind != "localRegionPatch" || kind.Version != 2 ||
            !List(source).Any(point => point.Node == node && point.U == u && point.V == v))
            throw new InvalidDataException("NURBS_CONTROL_POINT_NOT_LISTED");
        return kind.Parameters.GetProperty("weights")[u][v].GetDouble();
    }

    /// <summary>
    /// Writes one weight in place after range and listing checks and returns false if the stored
    /// value already equals it.
    /// </summary>
    public static bool SetWeight(JsonObject source, string node, int u, int v, double weight)
    {
        // Weights must be finite and lie in [1e-6, 1e6]. Zero and negative weights are therefore
        // rejected.
        const double minimum = 1e-6, maximum = 1e6;
        if (!double.IsFinite(weight) || weight is < minimum or > maximum)
            throw new InvalidDataException("NURBS_WEIGHTS_INVALID");
        // ReadWeight performs the node, version and listing checks, so nothing is written unless
        // they pass.
        if (ReadWeight(source, node, u, v) == weight) return false;
        source["nodes"]!.AsArray().Single(n => n!["id"]!.GetValue<string>() == node)
            ["parameters"]!["weights"]![u]![v] = weight;
        return true;
    }

    /// <summary>
    /// The Web defaults use camelCase names and case-insensitive matching, which lets the lowercase
    /// JSON keys bind to CadBrepProgram.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// Disposition classifies a family against the frozen region. RepresentativeHeight is 0 for
/// planar-equivalent families and null for the others.
/// </summary>
public sealed record DesktopCadBrepRegionStandardFamily(
    string Family, string Disposition, double? RepresentativeHeight, string Basis);

public static class DesktopCadBrepRegionStandardCatalog
{
    /// <summary>
    /// Returns the ten baseline families, with entries 4 and 8 amended for the catalog names listed
    /// in the switches. Any other name returns the baseline unchanged.
    /// </summary>
    public static IReadOnlyList<DesktopCadBrepRegionStandardFamily> Describe(
        string catalog = "desktop-brep-tools-v45")
    {
        // Copying to an array allows entries to be replaced by index without affecting later
        // calls.
        var result = DescribeFrozen28().ToArray();
        switch (catalog)
        {
            case "desktop-brep-tools-v45":
            case "desktop-brep-tools-v35":
            case "desktop-brep-tools-v44":
            case "desktop-brep-tools-v34":
            case "desktop-brep-tools-v43":
            case "desktop-brep-tools-v33":
            case "desktop-brep-tools-v42":
            case "desktop-brep-tools-v32":
            case "desktop-brep-tools-v41":
            case "desktop-brep-tools-v31":
            case "desktop-brep-tools-v40":
            case "desktop-brep-tools-v30":
            case "desktop-brep-tools-v39":
            case "desktop-brep-tools-v29":
            case "desktop-brep-tools-v38":
            case "desktop-brep-tools-v37":
            case "desktop-brep-tools-v36":
                // Entry 4 is the four-sided fill family. Its name gains a quadratic XY variant,
                // and its basis explains why that graph also reduces to the plane.
                result[4] = result[4] with
                {
                    Family = "fillBoundary:four,quadraticXY",
                    Basis = result[4].Basis +
                        " The v2 quadratic XY graph also equals this plane: a total-degree-two polynomial vanishing on all four fixed rectangle edges is identically zero. Non-four-sided trimming cannot replace this locked four-sided region.",
                };
                break;
        }

        // This list omits "desktop-brep-tools-v29", so that name gets the entry 4 change above but
        // not the entry 8 change.
        switch (catalog)
        {
            case "desktop-brep-tools-v45":
            case "desktop-brep-tools-v35":
            case "desktop-brep-tools-v44":
            case "desktop-brep-tools-v34":
            case "desktop-brep-tools-v43":
            case "desktop-brep-tools-v33":
            case "desktop-brep-tools-v42":
            case "desktop-brep-tools-v32":
            case "desktop-brep-tools-v41":
            case "desktop-brep-tools-v31":
            case "desktop-brep-tools-v40":
            case "desktop-brep-tools-v30":
            case "desktop-brep-tools-v39":
            case "desktop-brep-tools-v38":
            case "desktop-brep-tools-v37":
            case "desktop-brep-tools-v36":
                // Entry 8 is the extend, intersect, split and project family, which gains trimFace
                // and a note that UV trims cannot create the interior bulge.
                result[8] = result[8] with {
                    Family = result[8].Family + ",trimFace",
                    Basis = result[8].Basis +
                        " Explicit UV loops only trim the original carrier; they cannot introduce the frozen interior bulge. Holes or a different outer boundary violate this four-edge region's frozen boundary.",
                };
                break;
        }

        return Array.AsReadOnly(result);
    }

    /// <summary>
    /// The order of the entries matters, because Describe patches them by index 4 and 8.
    /// </summary>
    static IReadOnlyList<DesktopCadBrepRegionStandardFamily> DescribeFrozen28() =>
    [
        new("faceRegionPatch", "FiniteParameters", null,
            "Evaluate every host-frozen height on the actual final face. This is a finite standard bump family, not an optimization over all possible heights."),
        new("boundaryPatch:coons", "ExactPlanarEquivalent", 0,
            "The four fixed straight planar boundaries with no authored interior yield the bilinear plane. Its second derivatives vanish; degree elevation preserves the complete surface. Explicit interior controls belong to the separately authorized free route."),
        new("ruledFace:u", "ExactPlanarEquivalent", 0,
            "Ruling between the two fixed opposite straight boundaries yields the same bilinear plane. The zero-height native region is its complete-surface representative, not a sampled approximation."),
        new("ruledFace:v", "ExactPlanarEquivalent", 0,
            "Ruling in the other parameter direction exchanges the coordinates and yields the same physical plane and boundary jets."),
        new("fillBoundary:four", "ExactPlanarEquivalent", 0,
            "Four fixed straight coplanar boundaries with the current exact tensor fill yield the same bilinear plane. Non-four-sided boundaries do not match this frozen region."),
        new("planarProfile", "ExactPlanarEquivalent", 0,
            "The prescribed planar rectangular boundary determines the same planar face. Creating additional internal cuts changes the frozen region and is not an interior bulge."),
        new("sketchLoft,guidedSketchLoft,guidedRectLoft,arcRectSweep,pathRectSweep,extrudeProfile",
            "OutsideDeclaredRegionDomain", null,
            "Current operators return closed solids from closed sections. The catalog has no general solid-face extraction with this region's locked four-edge and upstream dependency contract; these are not standalone replacement-face candidates."),
        new("bezierFace,nurbsFace,localRegionPatch,boundaryPatch:authored-interior", "RequiresFreeAuthoring", null,
            "Interior control data, weights or knots are design variables, not a standard answer supplied by the host. They require explicit local authorization and the supported free-region validation."),
        new("extendFace,intersectFaces,splitFace,projectTrim", "NoInteriorSurfaceConstruction", null,
            "These continue or trim an existing carrier; they do not create the prescribed internal bulge while preserving all four frozen boundaries. A separately designed carrier still requires free authoring."),
        new("mirrorFace,sewFaces,thicken,shell,cut,union,fillet,chamfer,controlledFillet,cutPattern", "NoStandaloneRegionCandidate", null,
            "These transform, assemble or process existing geometry. A symmetry of this standard symmetric region is already represented; changing neighboring geometry, the locked thickness, holes or window radius exceeds this authorization. Multi-face replacement is outside the current single-region contract."),
    ];
}
