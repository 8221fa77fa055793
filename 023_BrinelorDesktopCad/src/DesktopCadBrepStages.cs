/*
 * Chooses which solid nodes of a program get staged and builds a truncated source that ends at one
 * of them. Select walks the first-input chain back from the output, keeps solid kinds in
 * root-to-output order and thins them to at most three. PrefixSource then cuts the node array
 * after a chosen id.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

internal static class DesktopCadBrepStages
{
	/// <summary>The exact solid spine, retaining at most first+middle+final solids.</summary>
	internal static IReadOnlyList<string> Select(CadBrepProgram program)
	{
		program.Validate();
		var nodes = program.Nodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
		var spine = new List<CadBrepNode>();
		// Only Inputs[0] is followed, so side branches never join the spine; the walk ends at a
		// node that has no inputs.
		for (var node = nodes[program.Output]; ; node = nodes[node.Inputs[0]])
		{
			spine.Add(node);
			if (node.Inputs.Count == 0) break;
		}
		spine.Reverse();
		// Sketch/datum/trim members have kind-specific validated roles and are
		// intentionally not standalone Solid roots for this prefix-only host.
		var solids = spine.Where(node => node.Kind is not ("datumPlane" or "nurbsCurve" or "bezierFace"
			or "mirrorFace" or "extendFace" or "constrainedSketch" or "circleSketch" or "fillBoundary" or "sketchFillet" or "loftGuide" or "nurbsFace" or "ruledFace"
			or "splitFace" or "intersectFaces" or "localTrimPatch" or "boundaryPatch" or "planarProfile" or "sketchChamfer" or "faceRegionPatch" or "localRegionPatch" or "projectTrim" or "trimFace" or "sewFaces")).Select(node => node.Id).ToArray();
		if (solids.Length == 0 || solids[^1] != program.Output)
			throw new InvalidDataException("BREP_STAGE_SOLID_REQUIRED");
		// More than three solids keep the first, middle and last; six solids give indices 0, 2 and
		// 5.
		return solids.Length <= 3 ? solids :
			new[] { solids[0], solids[(solids.Length - 1) / 2], solids[^1] };
	}

	/// <summary>Equivalent prefix source; the caller evaluates but never persists.</summary>
	internal static string PrefixSource(string raw, string node)
	{
		var root = JsonNode.Parse(raw)!.AsObject();
		// Asking for the current output returns the raw string unchanged.
		if (root["output"]!.GetValue<string>() == node) return raw;
		var nodes = root["nodes"]!.AsArray();
		var last = nodes.Select((value, position) => (value, position))
			.Single(pair => pair.value!["id"]!.GetValue<string>() == node).position;
		while (nodes.Count > last + 1) nodes.RemoveAt(nodes.Count - 1);
		root["output"] = node;
		return root.ToJsonString();
	}
}
