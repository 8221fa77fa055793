/*
 * Shows and edits the loftGuide nodes of a Brep graph held as JSON. `List` returns one record per
 * guide with its section inputs, point, offsets, control points and a label for its definition
 * version. `ChangeCoordinates` rewrites the six X and six Y controls of one version-2 guide,
 * raises the revision and validates the result again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Sections holds the node's inputs, Offsets is filled only for version 1, and Definition names the
/// form of the version.
/// </summary>
public sealed record DesktopCadBrepGuide(string Node, Guid Instance, IReadOnlyList<string> Sections,
    int Point, IReadOnlyList<double> Offsets, IReadOnlyList<double[]> ControlPoints, string Definition);

/// <summary>Immutable desktop view/edit of stored guidedSketchLoft point fractions and guide controls.</summary>
public static class DesktopCadBrepGuides
{
    public static IReadOnlyList<DesktopCadBrepGuide> List(string source, bool includeIndependent = true)
    {
        var program = JsonSerializer.Deserialize<CadBrepProgram>(source, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ??
            throw new InvalidDataException("BREP_SOURCE_EMPTY");
        program.Validate();
        // When includeIndependent is false, only version-1 guides are kept.
        return program.Nodes.Where(n => n.Kind == "loftGuide" && (includeIndependent || n.Version == 1)).Select(n => new DesktopCadBrepGuide(n.Id, n.Instance, n.Inputs,
            CadGuidedSketchLoftDefinition.ReadPoint(n.Parameters, n.Version),
            n.Version == 1 ? n.Parameters.GetProperty("offsets").EnumerateArray().Select(v => v.GetDouble()).ToArray() : [],
            CadGuidedSketchLoftDefinition.ControlPoints(n, program.Nodes),
            n.Version == 1 ? "four-station-normalized-bernstein-null-basis-v1" :
                n.Version == 2 ? "independent-six-pole-xy-linear-station-axis-v2" :
                "independent-eight-pole-xyz-v3")).ToArray();
    }

    public static string ChangeCoordinates(string source, string node, IReadOnlyList<double> controlX, IReadOnlyList<double> controlY)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var program = JsonSerializer.Deserialize<CadBrepProgram>(source, options) ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        program.Validate();
        // Only version-2 guides can be edited here; `SingleOrDefault` throws if more than one node
        // matches.
        var listed = program.Nodes.SingleOrDefault(n => n.Id == node && n.Kind == "loftGuide" && n.Version == 2) ??
            throw new InvalidDataException("INDEPENDENT_GUIDE_NOT_LISTED");
        // Each list must hold exactly 6 finite values with absolute value up to 10000.
        if (controlX == null || controlY == null || controlX.Count != 6 || controlY.Count != 6 || controlX.Concat(controlY).Any(v => !double.IsFinite(v) || Math.Abs(v) > 10000))
            throw new InvalidDataException("LOFT_GUIDE_PARAMETERS");
        // If both lists equal what is stored, the source is returned unchanged and the revision
        // stays the same.
        if (listed.Parameters.GetProperty("controlX").EnumerateArray().Select(v => v.GetDouble()).SequenceEqual(controlX) &&
            listed.Parameters.GetProperty("controlY").EnumerateArray().Select(v => v.GetDouble()).SequenceEqual(controlY)) return source;
        var root = JsonNode.Parse(source)!.AsObject();
        var target = root["nodes"]!.AsArray().Single(n => n!["id"]!.GetValue<string>() == node)!["parameters"]!;
        target["controlX"] = JsonSerializer.SerializeToNode(controlX, options);
        target["controlY"] = JsonSerializer.SerializeToNode(controlY, options);
        root["revision"] = checked(program.Revision + 1);
        // The patched tree is validated before it is turned into text, so an invalid edit throws
        // instead of being returned.
        JsonSerializer.Deserialize<CadBrepProgram>(root, options)!.Validate();
        return root.ToJsonString(options);
    }
}
