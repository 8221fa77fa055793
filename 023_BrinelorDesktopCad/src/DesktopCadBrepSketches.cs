/*
 * Builds and edits JSON B-rep programs made of nodes such as constrained sketches, profiles,
 * extrusions, lofts and loft guides. Input text goes through Parse, which validates it as a
 * CadBrepProgram and then returns a mutable JsonObject. Output text goes through Finish, which
 * parses its own output again, so an invalid program throws instead of being returned. The
 * string-returning Change methods wrap the in-place Set methods through Change, which raises
 * "revision" only when the tree actually differs. Most sketch writes go through
 * CadConstrainedSketchSolver before they are stored.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepSketches
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; every serialize and
    /// deserialize here shares them, so stored parameters round-trip with the same naming.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static IReadOnlyList<DesktopCadBrepSketch> List(string source) => List(Parse(source));
    public static IReadOnlyList<DesktopCadBrepSketch> List(JsonObject source)
    {
        var result = new List<DesktopCadBrepSketch>();
        // Only object entries of kind "constrainedSketch" are listed; other nodes and non-object
        // array items are skipped.
        foreach (var node in source["nodes"]!.AsArray().OfType<JsonObject>().Where(n => n["kind"]?.GetValue<string>() == "constrainedSketch"))
        {
            var written = Read(node);
            var solved = CadConstrainedSketchSolver.Solve(written);
            // Stored poles must already be a solved state. Each flattened coordinate is compared
            // with the solver's output, so written 1.0 against solved 1.0000002 differs by 2e-7 >
            // 1e-7 and rejects the source. Zip stops at the shorter sequence.
            if (written.Poles.SelectMany(p => p).Zip(solved.Definition.Poles.SelectMany(p => p)).Any(pair => Math.Abs(pair.First - pair.Second) > 1e-7))
                throw new InvalidDataException("SKETCH_UNSOLVED_SOURCE");
            result.Add(new(node["id"]!.GetValue<string>(), written, solved.DegreesOfFreedom, solved.RedundantConstraints,
                solved.MaximumResidual));
        }
        return result;
    }

    public static string Create(Guid project, Guid item, CadConstrainedSketchDefinition definition,
        double distance, CancellationToken cancellationToken = default)
    {
        // Closure is checked on the solved definition, not on the one passed in.
        var solved = CadConstrainedSketchSolver.Solve(definition, cancellationToken: cancellationToken).Definition;
        if (!solved.Closed) throw new InvalidDataException("CLOSED_SKETCH_REQUIRED");
        // Forms a sketch → profile → extrude chain with "output" naming the extrude node; new
        // programs start at revision 0.
        var root = new JsonObject
        {
            ["version"] = 1, ["project"] = project, ["item"] = item, ["revision"] = 0,
            ["tolerance"] = 0.000001,
            ["nodes"] = new JsonArray(
                Node("sketch", "constrainedSketch",
                    JsonSerializer.SerializeToNode(solved, Json)!.AsObject()),
                Node("profile", "planarProfile", new(), "sketch"),
                Node("extrude", "extrudeProfile", new() { ["distance"] = distance }, "profile")),
            ["output"] = "extrude"
        };
        return Finish(root);
    }

    public static void SetPoints(JsonObject source, string node,
        IReadOnlyDictionary<int, double[]> points, CancellationToken cancellationToken = default)
    {
        var nodeValue = Find(source, node);
        var definition = Read(nodeValue);
        var solved = CadConstrainedSketchSolver.SolveWithPoints(definition, points, cancellationToken);
        // The solver runs first, so bad points throw even when nothing would change. If every
        // requested point already equals its stored pole exactly, parameters stay untouched, which
        // lets Change return the source unaltered.
        if (points.All(pair => definition.Poles[pair.Key].SequenceEqual(pair.Value))) return;
        nodeValue["parameters"] = JsonSerializer.SerializeToNode(solved.Definition, Json);
    }

    public static string CreateLoft(Guid project, Guid item,
        IReadOnlyList<CadConstrainedSketchDefinition> sections, CancellationToken cancellationToken = default,
        bool guided = false, bool independentGuides = false)
    {
        // Independent guides are computed from guide nodes, which exist only in a guided loft.
        if (independentGuides && !guided)
            throw new ArgumentException("Independent guides require a guided loft.", nameof(independentGuides));
        CadSketchLoftDefinition.Validate(sections);
        var nodes = new JsonArray();
        var ids = new List<string>();
        foreach (var section in sections)
        {
            var solved = CadConstrainedSketchSolver.Solve(section, cancellationToken: cancellationToken).Definition;
            // Section ids are 1-based in input order: section-1, section-2, and so on.
            var id = $"section-{ids.Count + 1}";
            ids.Add(id);
            nodes.Add(Node(id, "constrainedSketch",
                JsonSerializer.SerializeToNode(solved, Json)!.AsObject()));
        }
        if (guided)
        {
            // Both guides take every section as input and carry four zero offsets; they differ
            // only in the pole index they reference.
            nodes.Add(Node("right-guide", "loftGuide", new()
            {
                ["point"] = 0,
                ["offsets"] = new JsonArray(0, 0, 0, 0)
            }, ids.ToArray()));
            nodes.Add(Node("left-guide", "loftGuide", new()
            {
                ["point"] = 6,
                ["offsets"] = new JsonArray(0, 0, 0, 0)
            }, ids.ToArray()));
        }
        // A guided loft's inputs are all section ids followed by the two guide ids.
        nodes.Add(Node("loft",
            guided ? "guidedSketchLoft" : "sketchLoft",
            new(), guided ? [.. ids, "right-guide", "left-guide"] : ids.ToArray()));
        var root = new JsonObject
        {
            ["version"] = 1,
            ["project"] = project,
            ["item"] = item,
            ["revision"] = 0,
            ["tolerance"] = 0.000001,
            ["nodes"] = nodes,
            ["output"] = "loft"
        };
        // The version-1 root is finished and read back as a CadBrepProgram so control points can
        // be computed from it. Each guide JsonObject in the same nodes array that root holds is
        // then rewritten in place to version 2. Its controlX and controlY take the first two
        // coordinates of each point, and the final Finish validates the rewritten tree.
        if (independentGuides)
        {
            var program = JsonSerializer.Deserialize<CadBrepProgram>(Finish(root), Json)!;
            foreach (var guide in program.Nodes.Where(n => n.Kind == "loftGuide"))
            {
                var points = CadGuidedSketchLoftDefinition.ControlPoints(guide, program.Nodes);
                var node = nodes.OfType<JsonObject>().Single(n => n["id"]!.GetValue<string>() == guide.Id);
                node["version"] = 2;
                node["parameters"] = new JsonObject
                {
                    ["point"] = CadGuidedSketchLoftDefinition.ReadPoint(guide.Parameters),
                    ["controlX"] = new JsonArray(points.Select(p => (JsonNode)JsonValue.Create(p[0])!).ToArray()),
                    ["controlY"] = new JsonArray(points.Select(p => (JsonNode)JsonValue.Create(p[1])!).ToArray())
                };
            }
        }
        return Finish(root);
    }

    public static string CreateSpatialLoft(Guid project, Guid item,
        IReadOnlyList<CadConstrainedSketchDefinition> sections, bool guided,
        IReadOnlyList<double>? startTangent = null, IReadOnlyList<double>? endTangent = null,
        CancellationToken cancellationToken = default)
    {
        // Sections are solved before validation, so Validate sees solved definitions.
        var accepted = sections.Select(s => CadConstrainedSketchSolver.Solve(s,
            cancellationToken: cancellationToken).Definition).ToArray();
        CadSketchLoftDefinition.Validate(accepted, 2);
        // A guided spatial loft accepts exactly four sections.
        if (guided && accepted.Length != 4) throw new InvalidDataException("GUIDED_LOFT_INPUTS");
        var nodes = new JsonArray();
        var ids = new List<string>();
        foreach (var section in accepted)
        {
            var id = $"section-{ids.Count + 1}";
            ids.Add(id);
            nodes.Add(Node(id, "constrainedSketch",
                JsonSerializer.SerializeToNode(section, Json)!.AsObject()));
        }
        // The default tangent is the last origin minus the first, e.g. origins (0,0,0) and
        // (0,0,10) give (0,0,10).
        var axis = Enumerable.Range(0, 3).Select(a => accepted[^1].Origin[a] - accepted[0].Origin[a]).ToArray();
        // An unguided loft gets empty parameters; a guided one stores the tangents, and the guide
        // builder also receives them.
        var tangent = guided ? JsonSerializer.SerializeToNode(new
        {
            startTangent = startTangent ?? axis,
            endTangent = endTangent ?? axis
        }, Json)!.AsObject() : new JsonObject();
        if (guided) foreach (var (id, index) in new[] { ("right-guide", 0), ("left-guide", 6) })
        {
            var points = CadSpatialLoftDefinition.CreateGuidePoints(accepted, index,
                JsonSerializer.SerializeToElement(tangent, Json));
            var q = new JsonObject { ["point"] = index };
            // Writes controlX, controlY and controlZ from the three coordinates of each guide
            // point.
            for (var a = 0; a < 3; a++) q["control" + "XYZ"[a]] = new JsonArray(points.Select(p => (JsonNode)JsonValue.Create(p[a])!).ToArray());
            var guide = Node(id, "loftGuide", q, ids.ToArray());
            guide["version"] = 3;
            nodes.Add(guide);
        }
        var loft = Node("loft", guided ? "guidedSketchLoft" : "sketchLoft", tangent,
            guided ? [.. ids, "right-guide", "left-guide"] : ids.ToArray());
        // Spatial lofts are marked version 2, and their guides version 3, which distinguishes them
        // from the planar loft nodes.
        loft["version"] = 2;
        nodes.Add(loft);
        var root = new JsonObject { ["version"] = 1, ["project"] = project, ["item"] = item, ["revision"] = 0,
            ["tolerance"] = 0.000001, ["nodes"] = nodes, ["output"] = "loft" };
        return Finish(root);
    }

    /// <summary>
    /// The new origin is only checked by Validate; it is not solved. Change still bumps the
    /// revision only when the serialized parameters differ.
    /// </summary>
    public static string ChangeOrigin(string source, string node, IReadOnlyList<double> origin, CancellationToken cancellationToken = default) => Change(source, root =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        var nodeValue = Find(root, node);
        var definition = Read(nodeValue) with { Origin = origin };
        definition.Validate();
        nodeValue["parameters"] = JsonSerializer.SerializeToNode(definition, Json);
    });

    public static void SetConstraintValue(JsonObject source, string node, Guid constraint,
        double value, CancellationToken cancellationToken = default)
    {
        var definition = Read(Find(source, node));
        var current = definition.Constraints.SingleOrDefault(c => c.Id == constraint)
            ?? throw new InvalidDataException("SKETCH_CONSTRAINT_NOT_LISTED");
        // Only constraints that carry a value can be edited this way.
        if (current.Value is null) throw new InvalidDataException("SKETCH_CONSTRAINT_HAS_NO_VALUE");
        cancellationToken.ThrowIfCancellationRequested();
        // An exactly equal value returns without writing, so the wrapping Change sees no edit and
        // keeps the revision.
        if (current.Value == value) return;
        SetConstraints(source, node, definition.Constraints.Select(c =>
            c.Id == constraint ? c with { Value = value } : c).ToArray(), cancellationToken);
    }

    public static void SetConstraints(JsonObject source, string node,
        IReadOnlyList<CadSketchConstraint> constraints, CancellationToken cancellationToken = default)
    {
        var nodeValue = Find(source, node);
        var definition = Read(nodeValue) with { Constraints = constraints };
        var solved = CadConstrainedSketchSolver.Solve(definition, cancellationToken: cancellationToken);
        // If the stored parameters already match the unsolved definition with these constraints,
        // nothing is written. The solve above still runs first, so a failing solve throws either
        // way; otherwise the solved definition is stored.
        if (JsonNode.DeepEquals(nodeValue["parameters"],
            JsonSerializer.SerializeToNode(definition, Json))) return;
        nodeValue["parameters"] = JsonSerializer.SerializeToNode(solved.Definition, Json);
    }

    public static string ChangePoints(string source, string node,
        IReadOnlyDictionary<int, double[]> points, CancellationToken cancellationToken = default) =>
        Change(source, root => SetPoints(root, node, points, cancellationToken));

    public static string ChangeConstraintValue(string source, string node, Guid constraint,
        double value, CancellationToken cancellationToken = default) =>
        Change(source, root => SetConstraintValue(root, node, constraint, value, cancellationToken));

    public static string AddConstraint(string source, string node, CadSketchConstraint constraint,
        CancellationToken cancellationToken = default) => Change(source, root =>
    {
        var current = Read(Find(root, node)).Constraints;
        // The new constraint is appended after the existing ones; its id is not checked against
        // them here.
        SetConstraints(root, node, [.. current, constraint], cancellationToken);
    });

    public static string RemoveConstraint(string source, string node, Guid constraint,
        CancellationToken cancellationToken = default) => Change(source, root =>
    {
        var definition = Read(Find(root, node));
        // Removing an unknown id throws instead of counting as a no-op.
        if (!definition.Constraints.Any(c => c.Id == constraint)) throw new InvalidDataException("SKETCH_CONSTRAINT_NOT_LISTED");
        SetConstraints(root, node, definition.Constraints.Where(c => c.Id != constraint).ToArray(), cancellationToken);
    });

    /// <summary>
    /// Change parses and validates the source, snapshots it and applies the edit. An unchanged tree
    /// returns the original string, keeping its exact formatting. Otherwise the revision rises by
    /// one, with checked arithmetic so an overflow throws.
    /// </summary>
    private static string Change(string source, Action<JsonObject> edit)
    {
        var root = Parse(source);
        var before = root.DeepClone();
        edit(root);
        if (JsonNode.DeepEquals(root, before)) return source;
        root["revision"] = checked(root["revision"]!.GetValue<long>() + 1);
        return Finish(root);
    }

    /// <summary>
    /// Exactly one constrained sketch with this id must exist: none throws SKETCH_NOT_LISTED, and
    /// SingleOrDefault throws on duplicates.
    /// </summary>
    private static JsonObject Find(JsonObject root, string node) =>
        root["nodes"]!.AsArray().OfType<JsonObject>().SingleOrDefault(n =>
            n["id"]?.GetValue<string>() == node && n["kind"]?.GetValue<string>() == "constrainedSketch")
        ?? throw new InvalidDataException("SKETCH_NOT_LISTED");
    private static CadConstrainedSketchDefinition Read(JsonObject node) =>
        CadConstrainedSketchDefinition.Read(JsonSerializer.SerializeToElement(node["parameters"], Json));
    private static JsonObject Parse(string source)
    {
        // The text is read twice: typed for validation, then as a JsonNode for editing. The JSON
        // literal null yields BREP_SOURCE_EMPTY.
        var program = JsonSerializer.Deserialize<CadBrepProgram>(source, Json)
            ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        program.Validate();
        return JsonNode.Parse(source)!.AsObject();
    }
    private static string Finish(JsonObject root)
    {
        var output = root.ToJsonString(Json);
        // Re-parsing the produced text validates it; the parsed result is discarded.
        Parse(output);
        return output;
    }
    /// <summary>
    /// Each call assigns a fresh instance Guid, so identical inputs still produce different output
    /// text.
    /// </summary>
    private static JsonObject Node(string id, string kind, JsonObject parameters, params string[] inputs) =>
        new()
        {
            ["id"] = id,
            ["instance"] = Guid.NewGuid(),
            ["kind"] = kind,
            ["version"] = 1,
            ["parameters"] = parameters,
            ["inputs"] = new JsonArray(inputs.Select(input => (JsonNode)input).ToArray())
        };
}
