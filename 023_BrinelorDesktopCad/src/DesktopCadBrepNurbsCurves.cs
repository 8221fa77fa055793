/*
 * Builds sample B-rep programs as JSON. Create joins two rational quadratic arcs, at z 0 and z 20,
 * with a ruled face and thickens it. CreateExtended splices a face extension in before the
 * thickening. Each result passes DesktopCadBrepGraphBudget.Validate before it is serialized with
 * web defaults.
 */
using System.Text.Json;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepNurbsCurves
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly double[] Knots = [0, 1];
    /// <summary>
    /// Multiplicity 3 at both ends of knots [0, 1] clamps a degree-2 curve to exactly three poles,
    /// a single span.
    /// </summary>
    private static readonly int[] Multiplicities = [3, 3];
    public static string CreateExtended(Guid project, Guid item)
    {
        var program = JsonSerializer.Deserialize<CadBrepProgram>(Create(project, item), Json)!;
        var nodes = program.Nodes.ToList();
        // Create emits curve-a, curve-b, surface and thick, so index 3 lands just before thick.
        // The next line rewires thick to read the extension instead of surface. The v range -0.25
        // to 1.25 widens [0, 1] by 0.25 at each end.
        nodes.Insert(3, new("extended", Guid.NewGuid(), "extendFace", 1, ["surface"], JsonSerializer.SerializeToElement(new { start = 0.0, end = 1.0, vStart = -0.25, vEnd = 1.25 }, Json)));
        nodes[^1] = nodes[^1] with { Inputs = ["extended"] };
        var next = program with { Nodes = nodes };
        DesktopCadBrepGraphBudget.Validate(next);
        return JsonSerializer.Serialize(next, Json);
    }
    public static string Create(Guid project, Guid item)
    {
        // A middle weight of √0.5 (cos 45°) makes the three poles trace an exact quarter circle of
        // radius 10 about the z axis, from (10, 0) to (0, 10).
        JsonElement Arc(double z) => JsonSerializer.SerializeToElement(new { poles = new[] { new[] { 10.0, 0, z }, new[] { 10.0, 10, z }, new[] { 0.0, 10, z } }, weights = new[] { 1.0, Math.Sqrt(0.5), 1 }, degree = 2, knots = Knots, multiplicities = Multiplicities }, Json);
        var program = new CadBrepProgram(1, project, item, 0, 1e-6, [new("curve-a", Guid.NewGuid(), "nurbsCurve", 1, [], Arc(0)), new("curve-b", Guid.NewGuid(), "nurbsCurve", 1, [], Arc(20)), new("surface", Guid.NewGuid(), "ruledFace", 1, ["curve-a", "curve-b"], JsonSerializer.SerializeToElement(new { })), new("thick", Guid.NewGuid(), "thicken", 1, ["surface"], JsonSerializer.SerializeToElement(new { offset = 2.0 }))], "thick");
        DesktopCadBrepGraphBudget.Validate(program);
        return JsonSerializer.Serialize(program, Json);
    }
}
