/*
 * Sets a local limit of 4096 on the number of control points in a validated Brep graph. For each
 * node the count depends on its kind and sometimes on its version: face poles are counted
 * directly, several kinds use the value their parameter validator returns, some kinds have fixed
 * counts, and any other kind counts as zero.
 */
using System.Text.Json;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>Immutable local client budget used before publishing or rematerializing a Brep graph.</summary>
public static class DesktopCadBrepGraphBudget
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Rejects an oversized graph before any transformed candidate is retained.</summary>
    public static void Validate(CadBrepProgram program)
    {
        // The graph is rejected only when the total is above 4096, so exactly 4096 passes.
        if (CountControlPoints(program) > 4096) throw new InvalidDataException("GRAPH_CONTROL_POINT_LIMIT");
    }

    public static int CountControlPoints(CadBrepProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);
        program.Validate();
        // The serialized program is also passed to `DesktopCadBrepControlPoints.List`, which can
        // throw for it.
        var root = JsonSerializer.SerializeToNode(program, Json)!.AsObject();
        DesktopCadBrepControlPoints.List(root);
        // The int `Sum` of LINQ is checked and throws OverflowException. A face with 4 rows of 5
        // poles counts 20, using the length of row 0 for every row.
        return program.Nodes.Sum(node => node.Kind switch
        {
            "bezierFace" or "nurbsFace" => node.Parameters.GetProperty("poles").GetArrayLength() * node.Parameters.GetProperty("poles")[0].GetArrayLength(),
            "boundaryPatch" => CadBoundaryPatchParameters.Validate(node.Parameters),
            "pathRectSweep" => CadPathSweepParameters.Validate(node.Parameters),
            "arcRectSweep" when node.Version == 2 => 176,
            "nurbsCurve" => CadNurbsCurveParameters.Validate(node.Parameters),
            "extendFace" => CadSurfaceExtensionParameters.Validate(node, program.Nodes),
            "fillBoundary" => CadClosedBoundaryParameters.Validate(node, program.Nodes),
            "splitFace" or "intersectFaces" => CadSurfaceIntersectionParameters.Validate(node, program.Nodes),
            "trimFace" => CadSurfaceTrimParameters.Validate(node, program.Nodes),
            "localTrimPatch" => CadLocalTrimPatchParameters.Validate(node, program.Nodes),
            "constrainedSketch" => CadConstrainedSketchDefinition.Read(node.Parameters).Poles.Count,
            "loftGuide" => node.Version == 3 ? 8 : 6,
            "guidedSketchLoft" => node.Version == 2 ? 128 : 96,
            "localRegionPatch" or "faceRegionPatch" => CadFaceRegionParameters.Validate(node, program.Nodes),
            _ => 0
        });
    }
}
