/*
 * Rewrites one version-2 guidedSketchLoft node and the nodes it references inside a serialized CAD
 * program. Change validates the program and re-solves the four frame sketches with new origins,
 * axes, constraint values and dragged points. It then stores the loft tangents and either copies
 * the caller's guide control points or calls RefitGuides to derive them from the frames.
 * RefitGuides works on a deep clone and copies only the guide parameters back once the clone
 * passes the graph budget. The result is compared with the untouched parse, so a no-op edit
 * returns the original string and only a real change increments revision.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>Equivalently rewrites exactly four serialized frames and the two v3 Guides.</summary>
public static class DesktopCadBrepSpatialLoft
{
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	public static string Change(string source, DesktopCadBrepSpatialLoftEdit edit, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var root = JsonNode.Parse(source)!.AsObject();
		// Snapshot taken before any mutation so the final comparison can detect an edit that
		// changed nothing.
		var before = root.DeepClone();
		JsonSerializer.Deserialize<CadBrepProgram>(source,
			Json)!.Validate();
		var node = Find(root, edit.Node);
		var inputs = node["inputs"]!.AsArray().Select(n => n!.GetValue<string>()).ToArray();
		// Frames must be exactly four non-null entries naming the loft's first four inputs in
		// order; for inputs [a, b, c, d, g1, g2] the frames must name a, b, c, d.
		if (edit.Frames is not { Count: 4 } || edit.Frames.Any(f => f is null)
			|| !edit.Frames.Select(f => f.Node).SequenceEqual(inputs.Take(4)))
			throw new InvalidDataException("SPATIAL_LOFT_FRAME_CORRESPONDENCE");
		var nodes = root["nodes"]!.AsArray().OfType<JsonObject>().ToDictionary(n => n["id"]!.GetValue<string>());
		foreach (var frame in edit.Frames)
		{
			var parsed = nodes[frame.Node];
			var definition = CadConstrainedSketchDefinition.Read(JsonSerializer.SerializeToElement(parsed["parameters"], Json))
				with { Origin = frame.Origin, XAxis = frame.XAxis, YAxis = frame.YAxis };
			var changes = frame.ConstraintValues;
			if (changes is not null)
			{
				// Every override must be finite and must target an existing constraint id; one bad
				// entry rejects the whole edit.
				if (changes.Any(pair => !double.IsFinite(pair.Value) || !definition.Constraints.Any(c => c.Id == pair.Key)))
					throw new InvalidDataException("SKETCH_CONSTRAINT_NOT_LISTED");
				definition = definition with { Constraints = definition.Constraints.Select(c =>
					changes.TryGetValue(c.Id, out var value) ? c with { Value = value } : c).ToArray() };
			}
			// A null PointPositions is solved as an empty set of dragged points.
			var solved = CadConstrainedSketchSolver.SolveWithPoints(definition,
				frame.PointPositions ?? new Dictionary<int, double[]>(), cancellationToken).Definition;
			// For version-2 sketches the first input is read as a datum plane, and the solved
			// definition goes through that datum's LocalizeSketch before it is stored.
			if (parsed["version"]!.GetValue<int>() == 2)
			{
				var datum = nodes[parsed["inputs"]![0]!.GetValue<string>()];
				solved = CadDatumPlaneDefinition.Read(JsonSerializer.SerializeToElement(datum["parameters"], Json)).LocalizeSketch(solved);
			}
			parsed["parameters"] = JsonSerializer.SerializeToNode(solved, Json);
		}
		// Replaces the loft parameters object wholesale, so only the two tangents remain;
		// RefitGuides reads these new values.
		node["parameters"] = JsonSerializer.SerializeToNode(
			new { startTangent = edit.StartTangent, endTangent = edit.EndTangent }, Json);
		// && binds tighter than ||, so refitting demands a non-null, empty guide list, while a
		// manual edit needs exactly two non-null guides naming inputs five and six in order.
		if (edit.Guides is null || edit.RefitGuides && edit.Guides.Count != 0
			|| !edit.RefitGuides && (edit.Guides.Count != 2 || edit.Guides.Any(g => g is null)
				|| !edit.Guides.Select(g => g.Node).SequenceEqual(inputs.Skip(4))))
			throw new InvalidDataException("GUIDED_LOFT_GUIDE_CORRESPONDENCE");
		if (edit.RefitGuides) RefitGuides(root, edit.Node);
		else foreach (var guide in edit.Guides)
		{
			var parameters = nodes[guide.Node]["parameters"]!.AsObject();
			parameters["controlX"] = JsonSerializer.SerializeToNode(guide.ControlX, Json);
			parameters["controlY"] = JsonSerializer.SerializeToNode(guide.ControlY, Json);
			parameters["controlZ"] = JsonSerializer.SerializeToNode(guide.ControlZ, Json);
		}
		cancellationToken.ThrowIfCancellationRequested();
		// The budget is checked on the edited tree after all writes and before anything is
		// returned.
		DesktopCadBrepGraphBudget.Validate(JsonSerializer.Deserialize<CadBrepProgram>(
			root, Json)!);
		if (JsonNode.DeepEquals(root, before)) return source;
		// checked makes an increment past long.MaxValue throw OverflowException; otherwise a
		// revision of 7 becomes 8.
		root["revision"] = checked(root["revision"]!.GetValue<long>() + 1);
		return root.ToJsonString(Json);
	}

	/// <summary>Replace only both Guide parameters from the four frame profiles.</summary>
	public static void RefitGuides(JsonObject source, string node)
	{
		// Working on a clone means a throw anywhere below leaves the caller's tree untouched.
		var root = source.DeepClone().AsObject();
		var loft = Find(root, node);
		var items = root["nodes"]!.AsArray().OfType<JsonObject>()
			.ToDictionary(n => n["id"]!.GetValue<string>());
		var inputs = loft["inputs"]!.AsArray().Select(n => n!.GetValue<string>()).ToArray();
		// Four frame inputs plus two guide inputs.
		if (inputs.Length != 6) throw new InvalidDataException("GUIDED_LOFT_INPUTS");
		var program = JsonSerializer.Deserialize<CadBrepProgram>(root, Json)!;
		var frames = inputs.Take(4).Select(name =>
			CadDatumSketchResolver.Read(program.Nodes.Single(n => n.Id == name), program.Nodes)).ToArray();
		for (var g = 0; g < 2; ++g)
		{
			var gn = items[inputs[4 + g]];
			// Guide g must be a version-3 loftGuide anchored at point g * 6, so guide 0 is
			// anchored at 0 and guide 1 at 6.
			if (gn["kind"]!.GetValue<string>() != "loftGuide" || gn["version"]!.GetValue<int>() != 3
				|| gn["parameters"]!["point"]!.GetValue<int>() != g * 6) throw new InvalidDataException("GUIDED_LOFT_GUIDE_CORRESPONDENCE");
			var points = CadSpatialLoftDefinition.CreateGuidePoints(frames, g * 6,
				JsonSerializer.SerializeToElement(loft["parameters"], Json));
			for (var axis = 0; axis < 3; ++axis)
				gn["parameters"]![$"control{"XYZ"[axis]}"] = new JsonArray(points.Select(p => JsonValue.Create(p[axis])).ToArray());
		}
		DesktopCadBrepGraphBudget.Validate(JsonSerializer.Deserialize<CadBrepProgram>(root, Json)!);
		// Only guide parameters are copied back, and only after the clone passed validation.
		foreach (var name in inputs.Skip(4))
			source["nodes"]!.AsArray().OfType<JsonObject>().Single(n => n["id"]!.GetValue<string>() == name)["parameters"] =
				items[name]["parameters"]!.DeepClone();
	}
	/// <summary>
	/// Exactly one match is required: none throws SPATIAL_LOFT_NOT_LISTED, and duplicates make
	/// SingleOrDefault throw.
	/// </summary>
	private static JsonObject Find(JsonObject source, string node) => source["nodes"]!.AsArray().OfType<JsonObject>()
		.SingleOrDefault(n => n["id"]!.GetValue<string>() == node && n["kind"]!.GetValue<string>() == "guidedSketchLoft" && n["version"]!.GetValue<int>() == 2)
		?? throw new InvalidDataException("SPATIAL_LOFT_NOT_LISTED");
}
