/*
 * Authors a local trim patch in front of one version-1 trimFace node of a serialized Brep program,
 * and checks it. SupportsManual and ManualParameters decide whether a manual patch fits and build
 * its parameters. Insert adds the patch, rewires the trim's consumers to it and then runs
 * ValidateOutside on its own output. ValidateProof repeats those checks and then inspects the
 * evidence a build result reports. Rejections throw InvalidDataException with a code string.
 */
using TorviNia.Core.Procedural;
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepLocalTrimAuthor
{
    /// <summary>
    /// The same options drive parsing, writing and the serialized-text comparison in
    /// ValidateOutside, so changing them changes what counts as identical.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static bool SupportsManual(string source, Guid target)
    {
        var program = Read(source); var trim = Target(program, target);
        // A trim that already feeds a patch gets no second one; Insert rejects the same case.
        if (program.Nodes.Any(n => n.Kind == "localTrimPatch" && n.Inputs.Contains(trim.Id))) return false;
        // Single throws if the trim has zero or several inputs, or if that id matches no node or
        // several.
        var surface = program.Nodes.Single(n => n.Id == trim.Inputs.Single());
        JsonElement parameters;
        // True only for a version-1 bezierFace whose pole grid is rectangular with 3 or 4 rows and
        // 3 or 4 columns; poles is reassigned to the first row to read the column count.
        return surface.Kind == "bezierFace" && surface.Version == 1 && (parameters = surface.Parameters)
            .GetProperty("poles") is var poles && poles.GetArrayLength() is >= 3 and <= 4 &&
            poles.EnumerateArray().All(row => row.GetArrayLength() == poles[0].GetArrayLength()) &&
            (poles = poles[0]).GetArrayLength() is >= 3 and <= 4;
    }

    public static JsonElement ManualParameters(double u, double v, double radius, double height)
    {
        // All knots must stay strictly inside (0,1). With u = 0.5 and radius 0.2 the span u ±
        // 1.5·radius is 0.2 to 0.8 and passes, while u = 0.25 reaches -0.05 and throws.
        if (!double.IsFinite(u) || !double.IsFinite(v) || !double.IsFinite(radius) || !double.IsFinite(height) ||
            radius is < .02 or > .3 || u - 1.5 * radius <= 0 || u + 1.5 * radius >= 1 ||
            v - 1.5 * radius <= 0 || v + 1.5 * radius >= 1 || Math.Abs(height) > 7.111111111111111)
            throw new InvalidDataException("LOCAL_PATCH_MANUAL_RANGE");
        // Seven knots per direction, step radius/2, centred on the point: for u = 0.5 and radius
        // 0.2 they run 0.35, 0.4, … 0.65. The single edit's dz is 9/4 of height, so a height of 2
        // gives 4.5.
        return JsonSerializer.SerializeToElement(new {
            knotsU = Enumerable.Range(-3, 7).Select(i => u + i * radius / 2).ToArray(),
            knotsV = Enumerable.Range(-3, 7).Select(i => v + i * radius / 2).ToArray(),
            edits = new[] { new { row = 5, column = 5, dz = height * 9 / 4 } }
        }, Json);
    }

    public static string Insert(string previousSource, Guid target, JsonElement parameters)
    {
        var program = Read(previousSource); var original = Target(program, target);
        if (program.Nodes.Any(n => n.Kind == "localTrimPatch" && n.Inputs.Contains(original.Id)))
            throw new InvalidDataException("LOCAL_PATCH_ALREADY_AUTHORED");
        var id = "local-" + Guid.NewGuid().ToString("N");
        // Clone keeps the parameters valid after the caller's JsonDocument is disposed.
        var patch = new CadBrepNode(id, Guid.NewGuid(), "localTrimPatch", 1, [original.Id], parameters.Clone());
        CadLocalTrimPatchParameters.Validate(patch, program.Nodes);
        var nodes = new List<CadBrepNode>();
        foreach (var node in program.Nodes)
        {
            // Every reference to the trim's id is redirected to the patch, and the patch is placed
            // right after the trim node. Other nodes keep their order, which ValidateOutside
            // relies on when it compares nodes by index.
            nodes.Add(node with { Inputs = [.. node.Inputs.Select(input => input == original.Id ? id : input)] });
            if (node.Instance == target) nodes.Add(patch);
        }
        // checked makes a revision at its type's maximum throw OverflowException instead of
        // wrapping.
        var candidate = JsonSerializer.Serialize(program with { Revision = checked(program.Revision + 1), Nodes = nodes }, Json);
        ValidateOutside(previousSource, candidate, target);
        return candidate;
    }

    public static CadBrepNode ValidateOutside(string previousSource, string candidate, Guid target)
    {
        var before = Read(previousSource); var after = Read(candidate); var original = Target(before, target);
        // Header fields stay fixed, the revision rises by exactly one, exactly one node is added,
        // and both versions together hold at most 256 logical bodies.
        if (after.Project != before.Project || after.Item != before.Item || after.Version != before.Version ||
            after.Output != before.Output || after.Tolerance != before.Tolerance || after.Revision != checked(before.Revision + 1) ||
            after.Nodes.Count != before.Nodes.Count + 1 || before.CountLogicalBodies() + after.CountLogicalBodies() > 256)
            throw new InvalidDataException("LOCAL_PATCH_AUTHORIZATION_SCOPE");

        var ids = before.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        var added = after.Nodes.Where(n => !ids.Contains(n.Id)).ToArray();
        // Nodes are matched by id. Exactly one new id must appear, it must be a version-1 patch
        // fed only by the trim, and its instance must not already exist.
        if (added.Length != 1 || added[0] is not { Kind: "localTrimPatch", Version: 1 } patch ||
            !patch.Inputs.SequenceEqual([original.Id]) || before.Nodes.Any(n => n.Instance == patch.Instance))
            throw new InvalidDataException("LOCAL_PATCH_AUTHORIZATION_SCOPE");

        // Only the original Brep's consumer association may change; every other historical feature remains bit-for-bit identical.
        var preserved = after.Nodes.Where(n => n.Id != patch.Id).ToArray();
        var consumers = 0;
        // Index alignment with before holds only if no node moved. Comparing serialized text
        // catches any reorder or parameter change, and a patch with no consumers fails afterwards.
        for (var i = 0; i < before.Nodes.Count; i++)
        {
            var old = before.Nodes[i]; if (old.Inputs.Contains(original.Id)) consumers++;
            var expected = old with { Inputs = [.. old.Inputs.Select(input => input == original.Id ? patch.Id : input)] };
            if (JsonSerializer.Serialize(expected, Json) != JsonSerializer.Serialize(preserved[i], Json))
                throw new InvalidDataException("LOCAL_PATCH_LOCKED_FEATURE");
        }
        if (consumers == 0) throw new InvalidDataException("LOCAL_PATCH_UNUSED");
        return patch;
    }

    public static void ValidateProof(string previousSource, string candidate, Guid target, DesktopCadBrepResult result)
    {
        var patch = ValidateOutside(previousSource, candidate, target);
        var before = Read(previousSource);
        var original = Target(before, target);
        var afterFp = CadBrepDocumentState.Fingerprint(candidate);
        // Both fingerprints tie the proof to this exact pair of sources, and the scope string must
        // match verbatim. A missing property throws KeyNotFoundException rather than a coded
        // error.
        if (result.SourceFingerprint != afterFp ||
            !result.Evidence.TryGetProperty("localTrimProof", out var p) ||
            p.GetProperty("sourceFingerprint").GetString() != afterFp ||
            p.GetProperty("previousSourceFingerprint").GetString() != CadBrepDocumentState.Fingerprint(previousSource) ||
            p.GetProperty("scope").GetString() != "one-inserted-local-patch-original-trim-and-outside-parameters-locked")
            throw new InvalidDataException("LOCAL_PATCH_INSERTION_PROOF");
        var transition = p.GetProperty("transition");
        // Rewired must list the consumers' instances in the previous document's node order, not
        // sorted.
        var changedConsumers = before.Nodes.Where(n => n.Inputs.Contains(original.Id)).Select(n => n.Instance).ToArray();
        if (transition.GetProperty("target").GetGuid() != target || transition.GetProperty("patch").GetGuid() != patch.Instance ||
            transition.GetProperty("patchId").GetString() != patch.Id || !transition.GetProperty("rewired").EnumerateArray()
            .Select(n => n.GetGuid()).SequenceEqual(changedConsumers))
            throw new InvalidDataException("LOCAL_PATCH_INSERTION_PROOF");

        // Boundary ids are the vertex ids of every loop of the trim, sorted ordinally with
        // duplicates kept.
        var edgeIds = original.Parameters.GetProperty("loops").EnumerateArray()
            .SelectMany(loop => loop.GetProperty("vertices").EnumerateArray()).Select(vertex => vertex.GetProperty("id").GetString())
            .Order(StringComparer.Ordinal).ToArray();
        if (!p.GetProperty("boundaryCurveIds").EnumerateArray().Select(v => v.GetString()).SequenceEqual(edgeIds))
            throw new InvalidDataException("LOCAL_PATCH_BOUNDARY_PROOF");

        var cert = p.GetProperty("certificate");
        if (cert.GetProperty("instance").GetGuid() != patch.Instance || !cert.GetProperty("windowLoopsPreserved").GetBoolean() ||
            cert.GetProperty("boundaryCurves").GetString() != "native deep-copy history of unchanged 3D trim curves")
            throw new InvalidDataException("LOCAL_PATCH_BOUNDARY_PROOF");
        var refinement = cert.GetProperty("refinement");
        if (refinement.GetProperty("method").GetString() != "exact-rational-knot-insertion-and-outward-graph-D2-bound" ||
            !refinement.GetProperty("includesMixedDerivative").GetBoolean() || !refinement.GetProperty("regularProjection").GetBoolean() ||
            refinement.GetProperty("parameterCoverage").GetString() != "entire multi-span domain including one-sided knot limits")
            throw new InvalidDataException("LOCAL_PATCH_REFINEMENT_PROOF");
        // Each bound must be finite, non-negative and no more than its ceiling. The position
        // ceiling is the program's tolerance, and hessianError's double.MaxValue ceiling only
        // forces finiteness.
        foreach (var (name, max) in new[] { ("positionUpperBound", before.Tolerance), ("normalAngleUpperBoundDegrees", 1d), ("curvatureUpperBound", .002), ("gradientError", .5), ("hessianError", double.MaxValue) })
        {
            var value = refinement.GetProperty(name).GetDouble();
            if (!double.IsFinite(value) || value < 0 || value > max) throw new InvalidDataException("LOCAL_PATCH_REFINEMENT_PROOF");
        }

        var support = cert.GetProperty("support");
        if (support.GetProperty("method").GetString() != "exact-positive-rational-pcurve-support-separation" ||
            support.GetProperty("coverage").GetString() != "all native trim edges including inner wires and one-sided endpoints" ||
            support.GetProperty("operations").GetInt32() is < 1 or > 250000)
            throw new InvalidDataException("LOCAL_PATCH_SUPPORT_PROOF");
        var records = support.GetProperty("edges").EnumerateArray().ToArray();
        // Once sorted, the edge records must match the boundary ids one for one, so a missing,
        // extra or repeated edge fails.
        if (!records.Select(e => e.GetProperty("edge").GetString()).Order(StringComparer.Ordinal).SequenceEqual(edgeIds) ||
            records.Any(e => !e.GetProperty("allActiveSupportsSeparated").GetBoolean() ||
                             e.GetProperty("pieces").GetInt32() < 1 || e.GetProperty("separatedCells").GetInt32() < 1))
            throw new InvalidDataException("LOCAL_PATCH_SUPPORT_PROOF");
        var supports = support.GetProperty("supports");
        // One support box is expected per edit in the patch parameters.
        if (supports.GetArrayLength() != patch.Parameters.GetProperty("edits").GetArrayLength())
            throw new InvalidDataException("LOCAL_PATCH_SUPPORT_PROOF");
        foreach (var raw in supports.EnumerateArray())
        {
            var interval = raw.EnumerateArray().Select(v => v.GetDouble()).ToArray();
            // Each box is four numbers in [0,1] with the first below the second and the third
            // below the fourth, e.g. [0.3, 0.7, 0.2, 0.6].
            if (interval.Length != 4 || interval.Any(v => !double.IsFinite(v) || v is < 0 or > 1) ||
                interval[0] >= interval[1] || interval[2] >= interval[3]) throw new InvalidDataException("LOCAL_PATCH_SUPPORT_PROOF");
        }
    }

    private static CadBrepProgram Read(string source)
    {
        // Empty sources and sources over 1,048,576 characters throw before parsing; a JSON null
        // literal throws BREP_SOURCE_EMPTY.
        if (source is not { Length: > 0 and <= 1048576 }) throw new InvalidDataException("LOCAL_PATCH_SOURCE_LIMIT");
        var program = JsonSerializer.Deserialize<CadBrepProgram>(source, Json) ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        DesktopCadBrepGraphBudget.Validate(program); return program;
    }

    /// <summary>
    /// A duplicated instance makes SingleOrDefault throw InvalidOperationException instead of the
    /// coded error.
    /// </summary>
    private static CadBrepNode Target(CadBrepProgram program, Guid instance) =>
        program.Nodes.SingleOrDefault(n => n.Instance == instance) is { Kind: "trimFace", Version: 1 } n
            ? n : throw new InvalidDataException("LOCAL_PATCH_AUTHORIZATION_TARGET");
}
