/*
 * Builds closed-boundary BRep programs as JSON. A ring of quadratic NURBS edge curves feeds a
 * fillBoundary node, which a thicken node of thickness 2.0 consumes as the program's result. Each
 * curve ends where the next one starts, with the last wrapping to the first. The graph is checked
 * by DesktopCadBrepGraphBudget before it is serialized.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

/// <summary>Strict-budget closed NURBS boundary example for a visibly curved filled surface.</summary>
public static class DesktopCadBrepClosedBoundary
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Creates a three to eight sided closed boundary whose filled patch samples a quadratic height field.</summary>
    public static string CreateQuadratic(Guid project, Guid item, int boundaries = 3)
    {
        // A height field with x^2, y^2 and xy terms so the filled surface is visibly curved.
        double Height(double x, double y) => 0.01 * x * x - 0.005 * y * y + 0.003 * x * y;

        if (boundaries is < 3 or > 8) throw new ArgumentOutOfRangeException(nameof(boundaries));
        var nodes = new List<CadBrepNode>();
        for (int i = 0; i < boundaries; i++)
        {
            // Vertices lie on a circle of radius 20 at equal angles, and the modulo wraps the last
            // edge back to vertex 0.
            double a = 2 * Math.PI * i / boundaries, b = 2 * Math.PI * ((i + 1) % boundaries) / boundaries;
            double ar = 20 * Math.Cos(a), ac = 20 * Math.Sin(a), br = 20 * Math.Cos(b), bc = 20 * Math.Sin(b);
            // For four sides, edge 0 runs from (20, 0) at height 4 to about (0, 20) at height -2.
            // Its chord midpoint (10, 10) has height 0.8, so the middle control gets 2×0.8 − (4 −
            // 2)/2 = 0.6, and the curve at t = 0.5, (4 + 2×0.6 − 2)/4, equals 0.8.
            double midR = (ar + br) / 2, midC = (ac + bc) / 2;
            // The middle control height makes the quadratic edge pass through the height field
            // at the chord midpoint.
            nodes.Add(new("curve-" + i, Guid.NewGuid(), "nurbsCurve", 1, [], JsonSerializer.SerializeToElement(new
            {
                pointValues = new[] { new[] { ar, ac, Height(ar, ac) }, new[] { midR, midC, 2 * Height(midR, midC) - (Height(ar, ac) + Height(br, bc)) / 2 }, new[] { br, bc, Height(br, bc) } },
                weightValues = new[] { 1d, 1d, 1d }, degree = 2, knots = new[] { 0d, 1d }, multiplicities = new[] { 3, 3 }
            }, Json)));
        }

        // Curve ids are collected before the fill node is added, so its inputs are exactly the
        // boundary curves in ring order, each with a false edge flip.
        nodes.Add(new("filled", Guid.NewGuid(), "fillBoundary", 2, nodes.Select(n => n.Id).ToArray(), JsonSerializer.SerializeToElement(new { edgeFlips = new bool[boundaries], profileId = "quadraticXY" }, Json)));
        nodes.Add(new("thick", Guid.NewGuid(), "thicken", 1, ["filled"], JsonSerializer.SerializeToElement(new { thickness = 2.0 }, Json)));
        var program = new CadBrepProgram(1, project, item, 0, 1e-6, nodes, "thick");
        DesktopCadBrepGraphBudget.Validate(program);
        return JsonSerializer.Serialize(program, Json);
    }

    public static string Create(Guid project, Guid item)
    {
        // Corners of a 40 by 30 rectangle at z 0, taken in ring order.
        var corners = new[] { new[] { 0.0, 0, 0 }, new[] { 40.0, 0, 0 }, new[] { 40.0, 30, 0 }, new[] { 0.0, 30, 0 } };
        var nodes = new List<CadBrepNode>();
        for (int i = 0; i < corners.Length; i++)
        {
            var a = corners[i]; var b = corners[(i + 1) % corners.Length];
            // Each middle control is lifted to z 2, so the edge rises to height 1 at its midpoint,
            // (0 + 2×2 + 0)/4, while the corners stay at 0.
            nodes.Add(new("curve-" + i, Guid.NewGuid(), "nurbsCurve", 1, [], JsonSerializer.SerializeToElement(new
            {
                pointValues = new[] { a, new[] { (a[0] + b[0]) / 2, (a[1] + b[1]) / 2, 2.0 }, b }, weightValues = new[] { 1d, 1d, 1d }, degree = 2, knots = new[] { 0d, 1 }, multiplicities = new[] { 3, 3 }
            }, Json)));
        }

        // Same ring-to-fill wiring as CreateQuadratic, but without a profileId.
        nodes.Add(new("filled", Guid.NewGuid(), "fillBoundary", 1, nodes.Select(n => n.Id).ToArray(), JsonSerializer.SerializeToElement(new { edgeFlips = new bool[corners.Length] }, Json)));
        nodes.Add(new("thick", Guid.NewGuid(), "thicken", 1, ["filled"], JsonSerializer.SerializeToElement(new { thickness = 2.0 }, Json)));
        var program = new CadBrepProgram(1, project, item, 0, 1e-6, nodes, "thick");
        DesktopCadBrepGraphBudget.Validate(program);
        return JsonSerializer.Serialize(program, Json);
    }
}
