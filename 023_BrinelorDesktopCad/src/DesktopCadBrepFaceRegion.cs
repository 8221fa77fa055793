/*
 * Produces the serialized JSON of a fixed BRep program. A box frame's top face is split into two
 * patches, which are sewn and thickened, cut by a box window and two cylinders, and then filleted.
 * Nodes are appended in declaration order, and each input names an earlier node id. The program is
 * validated before serialization, with "round" as its output. Only the project and item ids come
 * from the caller, and every call draws fresh instance Guids.
 */
using System.Text.Json; using TorviNia.Core.Procedural;
namespace Brinelor.Desktop.Cad;
/// <summary>Builds a bounded two-patch rectangle/slot/hole/box/fillet/shell sequence over deterministic face anchors.</summary>
public static class DesktopCadBrepFaceRegion
{
    /// <summary>
    /// Web defaults serialize property names in camelCase.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Builds a version-1 node with a new instance Guid and appends it to the shared list, so call
    /// order becomes node order.
    /// </summary>
    static CadBrepNode N(string id, string kind, object parameters, string[] inputs, ref List<CadBrepNode> nodes)
    { var result = new CadBrepNode(id, Guid.NewGuid(), kind, 1, inputs, JsonSerializer.SerializeToElement(parameters, Json)); nodes.Add(result); return result; }
    public static string Create(Guid project, Guid item)
    {
        var nodes = new List<CadBrepNode>();
        var frame = N("frame", "box", new { origin = new double[] { -48, -30, -10 }, size = new double[] { 96, 60, 10 } }, [], ref nodes);
        var top = new { instance = frame.Instance, role = "Top" };   // explicit semantic role, not face index
        // u ranges 0–0.5 and 0.5–1 split the top face into two halves that meet at u = 0.5, and
        // both span the full v range.
        var left = N("left", "faceRegionPatch", new { reference = top, u = new double[] { 0, .5 }, v = new double[] { 0, 1 }, order = 4 }, ["frame"], ref nodes);
        var right = N("right", "faceRegionPatch", new { reference = top, u = new double[] { .5, 1 }, v = new double[] { 0, 1 }, order = 4 }, ["frame"], ref nodes);
        var sewn = N("sew", "sewFaces", new { tolerance = 1e-6 }, ["left", "right"], ref nodes);
        var shell = N("thick", "thicken", new { thickness = 2.5 }, ["sew"], ref nodes);
        // The window spans x 15–25, y −5–5 and z −5–15, so it passes through the frame's z range
        // of −10 to 0.
        var slot = N("window", "box", new { origin = new double[] { 15, -5, -5 }, size = new double[] { 10, 10, 20 } }, [], ref nodes);
        var cut = N("cut", "cut", new { }, ["thick", "window"], ref nodes);
        var hole1 = N("hole-left", "cylinder", new { center = new double[] { -32, -18, -5 }, radius = 2, height = 20 }, [], ref nodes);
        // The cuts are chained, so each one consumes the previous result: window first, then the
        // left hole, then the right hole.
        var cut1 = N("cut-hole-left", "cut", new { }, ["cut", "hole-left"], ref nodes);
        var hole2 = N("hole-right", "cylinder", new { center = new double[] { 32, -18, -5 }, radius = 2, height = 20 }, [], ref nodes);
        var cut2 = N("cut-hole-right", "cut", new { }, ["cut-hole-left", "hole-right"], ref nodes);
        // Fillet faces are named by node instance and role, here the right patch's surface and the
        // window's front, rather than by face index.
        N("round", "fillet", new { radius = 1, faces = new[] { new[] { new { instance = right.Instance, role = "Surface" }, new { instance = slot.Instance, role = "Front" } } } }, ["cut-hole-right"], ref nodes);
        // Validate runs before serializing, so an inconsistent graph throws instead of producing
        // JSON.
        var program = new CadBrepProgram(1, project, item, 0, 1e-6, nodes, "round"); program.Validate();
        return JsonSerializer.Serialize(program, Json);
    }
}
