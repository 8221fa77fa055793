/*
 * Reads a JSON edge catalog for a Brep program and turns it into a validated, read-only selection
 * record. Read first checks the catalog's contract header and size limits. It then checks each
 * edge's two source faces against the program's node instances and rebuilds the edge key from
 * them. Next it checks display polylines, optional measurement, geometry and variable-fillet
 * endpoints, and then the fillet contours that group selectable edges. Any rule break throws
 * InvalidDataException with a fixed code, so callers get either a full selection or none.
 */
using System.Text.Json;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

// Store-instance feature geometry is display/selection evidence only. The source
// Brep program remains the sole machining and proposal authority.
public sealed record DesktopCadBrepHole(
    TorviNia.Core.Models.CadVector3 Center,
    TorviNia.Core.Models.CadVector3 Axis,
    double Radius,
    double Length);

/// <summary>
/// Project, item, revision and output come from the Brep program, not the catalog. Each edge key is
/// unique, as checked in Read.
/// </summary>
public sealed record DesktopCadBrepSelection(
    Guid Project, Guid Item, long Revision, string SourceFingerprint,
    string Output, int NativeEdgeCount, int UnrepresentedEdgeCount,
    IReadOnlyList<DesktopCadBrepEdge> Edges)
{
    /// <summary>
    /// Defaults to empty, so a catalog without filletContours still gives a usable, non-null list.
    /// </summary>
    public IReadOnlyList<DesktopCadBrepFilletChain> FilletChains { get; init; } = Array.Empty<DesktopCadBrepFilletChain>();
    public DesktopCadBrepGeometryFeatures? Features { get; init; }
    /// <summary>
    /// Read lets each edge key join at most one chain, so this finds at most one match. It returns
    /// null when no chain holds the seed.
    /// </summary>
    public DesktopCadBrepFilletChain? FindFilletChain(string seed) =>
        FilletChains.SingleOrDefault(x => x.Keys.Contains(seed, StringComparer.Ordinal));
    internal static DesktopCadBrepSelection Read(
        JsonElement catalog, CadBrepProgram program, string fingerprint) {
        // Only version 1 catalogs are accepted, and only when complete, covering registered
        // source-role pairs, in source millimetres and marked display-only. A missing property
        // throws from GetProperty.
        if (catalog.GetProperty("version").GetInt32() != 1
            || !catalog.GetProperty("complete").GetBoolean()
            || catalog.GetProperty("coverage").GetString() != "registered-source-role-pairs"
            || catalog.GetProperty("coordinateSpace").GetString() != "source-mm"
            || !catalog.GetProperty("displayOnly").GetBoolean())
            throw new InvalidDataException("BREP_SELECTION_CONTRACT");
        var nativeEdges = catalog.GetProperty("nativeEdgeCount").GetInt32();
        var unrepresented = catalog.GetProperty("unrepresentedEdgeCount").GetInt32();
        var edgesJson = catalog.GetProperty("edges");
        // Unrepresented edges are a subset of native edges, so 0 ≤ unrepresented ≤ native ≤
        // 100,000. The edges array is capped at 1024 entries.
        if (nativeEdges is < 0 or > 100_000 || unrepresented < 0 || unrepresented > nativeEdges
            || edgesJson.GetArrayLength() > 1024) throw new InvalidDataException("BREP_SELECTION_LIMIT");
        // Face references are valid only if they name an instance that appears among the program's
        // nodes.
        var instances = program.Nodes.Select(x => x.Instance).ToHashSet();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var edges = new List<DesktopCadBrepEdge>();
        var pointCount = 0;
        foreach (var item in edgesJson.EnumerateArray()) {
            var key = item.GetProperty("key").GetString() ?? "";
            var faces = item.GetProperty("faces");
            // An edge needs exactly two faces. The keys set also rejects a key that repeats an
            // earlier edge.
            if (faces.GetArrayLength() != 2 || !keys.Add(key))
                throw new InvalidDataException("BREP_SELECTION_IDENTITY");
            var refs = new List<DesktopCadBrepFaceReference>();
            foreach (var face in faces.EnumerateArray()) {
                var instance = face.GetProperty("instance").GetGuid();
                var role = face.GetProperty("role").GetString() ?? "";
                // Roles are 1–64 characters and may not contain '|' or '/', because those
                // characters delimit the canonical key below.
                if (!instances.Contains(instance) || role is not { Length: >= 1 and <= 64 }
                    || role.Contains('|') || role.Contains('/'))
                    throw new InvalidDataException("BREP_SELECTION_SOURCE");
                refs.Add(new(instance, role));
            }
            // The key must equal the two "instance/role" strings in ordinal order joined by '|'.
            // For example, faces (B, "side") and (A, "top") must give "A…/top|B…/side". Two
            // identical faces are rejected.
            var sorted = refs.Select(x => x.Instance.ToString("D") + "/" + x.Role)
                .Order(StringComparer.Ordinal).ToArray();
            if (sorted[0] == sorted[1] || string.Join('|', sorted) != key)
                throw new InvalidDataException("BREP_SELECTION_IDENTITY");
            var selectable = item.GetProperty("selectable").GetBoolean();
            var reason = item.GetProperty("reason").GetString();
            var polyline = item.GetProperty("polyline");
            var length = polyline.GetArrayLength();
            // The running total is checked for overflow and capped at 32,768 points across all
            // edges, and each edge is capped at 65 points.
            pointCount = checked(pointCount + length);
            // Selectable edges need at least two points and a null reason. Non-selectable edges
            // need no points and a non-blank reason.
            if (pointCount > 32_768 || length > 65
                || (selectable ? length < 2 || reason != null : length != 0 || string.IsNullOrWhiteSpace(reason)))
                throw new InvalidDataException("BREP_SELECTION_DISPLAY");
            var points = new List<TorviNia.Core.Models.CadVector3>();
            foreach (var p in polyline.EnumerateArray()) {
                // Each point is an [x, y, z] array of finite doubles.
                if (p.GetArrayLength() != 3) throw new InvalidDataException("BREP_SELECTION_DISPLAY");
                var q = new TorviNia.Core.Models.CadVector3(
                    p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble());
                if (!double.IsFinite(q.X) || !double.IsFinite(q.Y) || !double.IsFinite(q.Z))
                    throw new InvalidDataException("BREP_SELECTION_DISPLAY");
                points.Add(q);
            }
            var measurement = item.TryGetProperty("measurement", out var measurementJson)
                ? DesktopCadBrepEdgeMeasurement.Read(measurementJson) : null;
            // Measurements are allowed only on selectable edges.
            if (!selectable && measurement is not null)
                throw new InvalidDataException("BREP_MEASUREMENT_UNAVAILABLE");
            var variable = new List<DesktopCadBrepFaceReference>();
            if (item.TryGetProperty("variableFilletStartFaces", out var endpoints)) {
                // Endpoints are optional, but when present they must be an array of at most 1024
                // entries on a selectable edge.
                if (endpoints.ValueKind != JsonValueKind.Array || endpoints.GetArrayLength() > 1024 || !selectable)
                    throw new InvalidDataException("BREP_VARIABLE_FILLET_ENDPOINTS");
                foreach (var endpoint in endpoints.EnumerateArray()) {
                    var instance = endpoint.GetProperty("instance").GetGuid();
                    var role = endpoint.GetProperty("role").GetString() ?? "";
                    var reference = new DesktopCadBrepFaceReference(instance, role);
                    // Each endpoint follows the same instance and role rules as the edge faces. It
                    // may not repeat one of the edge's own two faces or an earlier endpoint.
                    if (!instances.Contains(instance) || role is not { Length: >= 1 and <= 64 }
                        || role.Contains('|') || role.Contains('/') || refs.Contains(reference)
                        || variable.Contains(reference))
                        throw new InvalidDataException("BREP_VARIABLE_FILLET_ENDPOINTS");
                    variable.Add(reference);
                }
            }
            var geometry = item.TryGetProperty("geometry", out var geometryJson)
                ? DesktopCadBrepEdgeGeometry.Read(geometryJson) : null;
            // As with measurements, geometry is rejected on a non-selectable edge.
            if (!selectable && geometry is not null) throw new InvalidDataException("BREP_EDGE_GEOMETRY");
            edges.Add(new(key, refs.AsReadOnly(), selectable, reason, points.AsReadOnly()) {
                Measurement = measurement, VariableFilletStartFaces = variable.AsReadOnly(),
                Geometry = geometry
            });
        }
        var chains = new List<DesktopCadBrepFilletChain>();
        if (catalog.TryGetProperty("filletContours", out var contours)) {
            // There can be no more contours than edges.
            if (contours.ValueKind != JsonValueKind.Array || contours.GetArrayLength() > edges.Count)
                throw new InvalidDataException("BREP_FILLET_CHAIN_LIMIT");
            var assigned = new HashSet<string>(StringComparer.Ordinal);
            // Chains may only draw on selectable edges. The assigned set is shared across all
            // contours, so an edge can belong to only one chain.
            var available = edges.Where(x => x.Selectable).Select(x => x.Key).ToHashSet(StringComparer.Ordinal);
            foreach (var item in contours.EnumerateArray()) {
                var seed = item.GetProperty("seed").GetString() ?? "";
                var keysJson = item.GetProperty("keys");
                // A chain holds between 1 and 64 keys.
                if (keysJson.ValueKind != JsonValueKind.Array || keysJson.GetArrayLength() is < 1 or > 64)
                    throw new InvalidDataException("BREP_FILLET_CHAIN_LIMIT");
                var chainKeys = keysJson.EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
                var complete = item.GetProperty("complete").GetBoolean();
                var closed = item.GetProperty("closed").GetBoolean();
                var reason = item.GetProperty("reason").GetString();
                // The seed must be one of the chain's keys. A complete chain has a null reason,
                // and an incomplete one needs a non-blank reason of at most 128 characters.
                if (!chainKeys.Contains(seed) || chainKeys.Any(x => !available.Contains(x) || !assigned.Add(x))
                    || (complete ? reason != null : string.IsNullOrWhiteSpace(reason) || reason.Length > 128))
                    throw new InvalidDataException("BREP_FILLET_CHAIN_IDENTITY");
                chains.Add(new(seed, Array.AsReadOnly(chainKeys), complete, closed, reason));
            }
        }
        // Features are optional and are read by their own type's parser.
        var features = catalog.TryGetProperty("features", out var featuresJson)
            ? DesktopCadBrepGeometryFeatures.Read(featuresJson) : null;
        return new(program.Project, program.Item, program.Revision, fingerprint, program.Output,
            nativeEdges, unrepresented, edges.AsReadOnly()) { FilletChains = chains.AsReadOnly(), Features = features };
    }
}
