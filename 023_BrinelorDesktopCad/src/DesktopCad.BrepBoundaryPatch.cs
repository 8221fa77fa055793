/*
 * Builds, lists and edits a boundary-patch BRep program held as JSON. Create serializes a fixed
 * rectangular patch that feeds a thicken step. List flattens each boundaryPatch node's interior
 * and boundary jet entries into addressed points, and SetValue writes one addressed entry into a
 * JsonObject. Change and ChangeOrder run SetValue or SetOrder on a freshly parsed tree and return
 * new text with revision raised by one. A throw partway through therefore leaves the caller's
 * string untouched, and a request that changes nothing returns the original string with its
 * revision unchanged.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.Cad;

/// <summary>Bounded BRep4 boundary-drive controls selected and written only by the desktop.</summary>
public static class DesktopCadBrepBoundaryPatch
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively; the same options are used
    /// for every serialize and parse below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Creates a finite BRep4 boundary program edited through the existing CAD procedural store.</summary>
    public static string Create(Guid project, Guid item)
    {
        var side = new[] { "u0", "u1", "v0", "v1" };
        var boundaries = new Dictionary<string, CadBoundaryPatchEdge>();
        foreach (var name in side)
        {
            // For "u0" this gives u true and end 0; for "v1" it gives u false and end 1.
            bool u = name[0] == 'u';
            int end = name[1] - '0';
            // The u sides sit at x = -24 or 24, with seven points stepping y from -30 to 30 by 10.
            // The v sides sit at y = -30 or 30, with x stepping from -24 to 24 by 8. Together the
            // four sides bound a 48 by 60 rectangle at z 0.
            IReadOnlyList<double>[] points = Enumerable.Range(0, 7).Select(k => u ? (IReadOnlyList<double>)[-24 + 48 * end, -30 + 10 * k, 0] : (IReadOnlyList<double>)[-24 + 8 * k, -30 + 60 * end, 0]).ToArray();
            // Each cross derivative equals the gap to the opposite side (48 in x for u, 60 in y
            // for v), the same bilinear value SetOrder derives when it adds a first jet.
            IReadOnlyList<double>[] first = Enumerable.Range(0, 7).Select(_ => u ? (IReadOnlyList<double>)[48, 0, 0] : (IReadOnlyList<double>)[0, 60, 0]).ToArray();
            // Zero second derivatives mean every side starts at order 2 in SetOrder's count.
            IReadOnlyList<double>[] second = Enumerable.Range(0, 7).Select(_ => (IReadOnlyList<double>)[0, 0, 0]).ToArray();
            boundaries.Add(name, new(points, first, second));
        }

        // One interior control at lattice position (3, 3), starting at the origin.
        var patch = new CadBoundaryPatchDefinition(boundaries, [new(3, 3, [0, 0, 0])]);
        CadBoundaryPatchParameters.Validate(patch);
        // The thicken node takes "patch" as its input and is named as the program's result, so the
        // 2.5 thickness applies to the patch surface.
        var program = new CadBrepProgram(1, project, item, 0, 1e-6, [
            new("patch", Guid.NewGuid(), "boundaryPatch", 1, [], JsonSerializer.SerializeToElement(patch, Json)),
            new("thicken", Guid.NewGuid(), "thicken", 1, ["patch"], JsonSerializer.SerializeToElement(new { thickness = 2.5 }, Json))
        ], "thicken");
        program.Validate();
        return JsonSerializer.Serialize(program, Json);
    }

    /// <summary>Returns every editable point by stable node, side and index.</summary>
    public static IReadOnlyList<DesktopCadBrepPatchPoint> List(JsonObject source)
    {
        var points = new List<DesktopCadBrepPatchPoint>();
        // Only boundaryPatch nodes contribute points; nodes of other kinds are skipped.
        foreach (var noded in source["nodes"]!.AsArray().Where(n => n!["kind"]!.GetValue<string>() == "boundaryPatch"))
        {
            string id = noded!["id"]!.GetValue<string>();
            var patch = CadBoundaryPatchParameters.Read(JsonSerializer.SerializeToElement(noded!["parameters"], Json));
            // Interior points come first and keep their own U and V.
            foreach (var (point, index) in patch.Interior.Select((point, index) => (point, index)))
                points.Add(new(id, "interior", "position", index, point.U, point.V, Vector(point.Position)));
            // Boundary entries get U and V of -1, and a null jet adds nothing. For the Create
            // lattice this yields 1 interior point plus 4 sides × 3 jets × 7 points, 85 in all.
            foreach (var (side, edge) in patch.Boundaries)
                foreach (var (jet, values) in new[] {
                    ("points", edge.Points), ("first", edge.First), ("second", edge.Second)
                })
                    if (values is not null)
                        for (int i = 0; i < values.Count; i++)
                            points.Add(new(id, side, jet, i, -1, -1, Vector(values[i])));
        }

        return points.AsReadOnly();
    }

    /// <summary>Writes one validated finite component and rejects any missing selected control.</summary>
    public static void SetValue(JsonObject source, DesktopCadBrepPatchPoint address, CadVector3 position)
    {
        // Each coordinate must be finite and within ±10000; for example, 10000 passes and 10000.5
        // throws.
        if (new[] { position.X, position.Y, position.Z }.Any(v => !double.IsFinite(v) || Math.Abs(v) > 10000))
            throw new InvalidDataException("PATCH_COORDINATE_RANGE");
        // Matching against List checks that the address, including U and V, names an existing
        // entry before any JSON is touched.
        if (List(source).SingleOrDefault(p => SameAddress(p, address)) is null)
            throw new InvalidDataException("PATCH_CONTROL_NOT_LISTED");
        // Single throws if no node or more than one node has this id.
        var parameters = source["nodes"]!.AsArray().Single(n => n!["id"]!.GetValue<string>() == address.Node)!["parameters"]!;
        var values = new JsonArray(position.X, position.Y, position.Z);
        // An interior entry replaces only the "position" member of its indexed element, while a
        // boundary entry replaces the whole indexed element of the named jet array.
        if (address.Side == "interior")
            parameters["interior"]![address.Index]!["position"] = values;
        else parameters["boundaries"]![address.Side]![address.Jet]![address.Index] = values;
    }

    /// <summary>
    /// Writes one coordinate (0 X, 1 Y, 2 Z) of the one listed point at the node and side, through
    /// SetValue; throws when the node and side do not name exactly one point.
    /// </summary>
    public static void SetPosition(JsonObject source, string node, string side, int component, double value)
    {
        var point = List(source).Single(p => p.Node == node && p.Side == side);
        var position = component switch
        {
            0 => point.Position with { X = value },
            1 => point.Position with { Y = value },
            2 => point.Position with { Z = value },
            _ => throw new ArgumentOutOfRangeException(nameof(component))
        };
        // SetValue still applies its range and listing checks to the rebuilt position.
        SetValue(source, point, position);
    }

    /// <summary>
    /// Compares every addressing field but not Position, so a point listed before an edit still
    /// matches the same control after its coordinates change.
    /// </summary>
    public static bool SameAddress(DesktopCadBrepPatchPoint first, DesktopCadBrepPatchPoint second) =>
        first.Node == second.Node && first.Side == second.Side && first.Jet == second.Jet && first.Index == second.Index && first.U == second.U && first.V == second.V;

    /// <summary>Changes numeric controls in one atomic source revision.</summary>
    public static string Change(string source, string node, IReadOnlyList<DesktopCadBrepPatchEdit> edits)
    {
        // A batch holds 1 to 256 non-null edits.
        if (edits is null || edits.Count is < 1 or > 256 || edits.Any(e => e is null))
            throw new InvalidDataException("PATCH_EDIT_LIMIT");
        // Two edits to the same side, jet and index would make the result depend on their order,
        // so such a batch is rejected.
        if (edits.Select(e => (e.Side, e.Jet, e.Index)).Distinct().Count() != edits.Count)
            throw new InvalidDataException("PATCH_CONTROL_DUPLICATE");
        // Parsing validates the whole program and yields a private tree; only that tree's text is
        // returned, so an edit that throws halfway leaves no partial change.
        var document = Parse(source);
        // Points are listed once, so each Position holds the control's value from before this
        // batch.
        var known = List(document);
        bool changed = false;
        foreach (var edit in edits) {
            var point = known.SingleOrDefault(p => p.Node == node && p.Side == edit.Side && p.Jet == edit.Jet && p.Index == edit.Index)
                ?? throw new InvalidDataException("PATCH_CONTROL_NOT_LISTED");
            // Position must be non-null and hold exactly three numbers.
            if (edit.Position is not { Count: 3 }) throw new InvalidDataException("PATCH_COORDINATE_RANGE");
            var value = new CadVector3(edit.Position[0], edit.Position[1], edit.Position[2]);
            SetValue(document, point, value);
            // Writing identical coordinates still rewrites the JSON but does not count as a
            // change.
            changed |= value != point.Position;
        }
        // A batch where every edit is a no-op returns the caller's string unchanged, without a
        // revision bump.
        if (!changed) return source;
        // The checked context makes a revision at long.MaxValue throw OverflowException instead of
        // wrapping.
        document["revision"] = checked(document["revision"]!.GetValue<long>() + 1);
        return document.ToJsonString(Json);
    }

    /// <summary>Changes only the strict order and missing complete jet set of a controlled boundary lattice.</summary>
    public static string ChangeOrder(string source, string node, string side, int order)
    {
        var document = Parse(source);
        // SetOrder returns false when the side already has the requested order, and the source
        // string is then returned as is.
        if (!SetOrder(document, node, side, order)) return source;
        document["revision"] = checked(document["revision"]!.GetValue<long>() + 1);
        return document.ToJsonString(Json);
    }

    private static JsonObject Parse(string source)
    {
        // The typed deserialization is used only to validate; JSON null throws BREP_SOURCE_EMPTY.
        var program = JsonSerializer.Deserialize<CadBrepProgram>(source, Json) ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        program.Validate();
        // The editable tree is parsed from the same text, so edits act on the original JSON layout
        // rather than on a reserialized program.
        return JsonNode.Parse(source)!.AsObject();
    }

    /// <summary>Converts one boundary lattice between Coons, Bezier, and quadratic G1 representations.</summary>
    public static bool SetOrder(JsonObject source, string node, string side, int order)
    {
        // Order counts the derivative jets a side carries: 0 is points only, 1 adds first, 2 adds
        // first and second.
        if (side is not ("u0" or "u1" or "v0" or "v1") || order is < 0 or > 2)
            throw new InvalidDataException("PATCH_BOUNDARY_ORDER");
        var noded = source["nodes"]!.AsArray().SingleOrDefault(n => n!["id"]!.GetValue<string>() == node && n["kind"]!.GetValue<string>() == "boundaryPatch")
            ?? throw new InvalidDataException("PATCH_CONTROL_NOT_LISTED");
        // Edits go to a deep clone that is stored back only after validation, so a rejected
        // conversion leaves the node as it was.
        var parameters = noded["parameters"]!.DeepClone().AsObject();
        var workspace = CadBoundaryPatchParameters.Read(JsonSerializer.SerializeToElement(parameters, Json));
        var edge = workspace.Boundaries[side];
        int current = edge.Second is not null ? 2 : edge.First is not null ? 1 : 0;
        if (current == order) return false;
        var values = parameters["boundaries"]![side]!;
        if (order == 0)
        {
            // Dropping to order 0 clears first here; second is cleared by the order < 2 branch
            // below.
            values["first"] = null;
        }
        else if (edge.First is null)
        {
            // Derive the cross derivative from the difference between the two opposite sides so the side stays bilinear.
            var first = workspace.Boundaries[side[..1] + "0"].Points;
            // Both sides of a pair get the same difference. For example, u0 and u1 each take u1
            // minus u0, which for the Create lattice is [48, 0, 0] at all seven points.
            var end = workspace.Boundaries[side[..1] + "1"].Points;
            values["first"] = JsonSerializer.SerializeToNode(first.Select((p, i) => new[] { end[i][0] - p[0], end[i][1] - p[1], end[i][2] - p[2] }), Json);
        }
        // Going from 2 to 1 keeps the existing first jet and only clears second.
        if (order < 2)
        {
            values["second"] = null;
        }
        else if (edge.Second is null)
        {
            // New second derivatives start at zero, one per boundary point.
            values["second"] = JsonSerializer.SerializeToNode(edge.Points.Select(_ => new[] { 0d, 0d, 0d }), Json);
        }
        // Validating the cloned parameters before assignment keeps an invalid lattice out of the
        // document.
        CadBoundaryPatchParameters.Validate(JsonSerializer.SerializeToElement(parameters, Json));
        noded["parameters"] = parameters;
        return true;
    }

    /// <summary>
    /// Reads the first three entries as X, Y and Z.
    /// </summary>
    private static CadVector3 Vector(IReadOnlyList<double> values) => new(values[0], values[1], values[2]);
}
