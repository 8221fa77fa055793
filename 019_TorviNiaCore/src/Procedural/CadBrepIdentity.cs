/*
 * Copies a B-rep object source under new project, item and object ids, giving each distinct node
 * instance a fresh GUID and rewriting the stored source and built-source JSON to match. Several
 * generated face roles embed a SHA-256 prefix of the faces they come from, written as old instance
 * plus role. A remap object therefore first walks both programs in node order, predicting each
 * generated role and its replacement under the new instances. Copy then rewrites instance and role
 * fields throughout the JSON and in any recorded edge-failure keys. Both programs are registered
 * before any Map call, because an unregistered generated role throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorviNia.Core.Procedural;

/// <summary>
/// Holds the replacement role name for each (old instance, old role) pair a program generates;
/// every lookup uses the old instance GUID.
/// </summary>
internal sealed class CadBrepGeneratedRoleRemap
{
    /// <summary>
    /// Old-to-new instance GUIDs built by Copy; NewInstance throws for any instance missing from
    /// it.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, Guid> _instances;
    /// <summary>
    /// Bounds the entries registered across all Register calls on one object; the count is checked
    /// after each insert, so at most 16384 entries are kept.
    /// </summary>
    private const int MaximumRoleCandidates = 16384;
    private readonly Dictionary<(Guid Instance, string Role), string> _roles = [];
    public CadBrepGeneratedRoleRemap(IReadOnlyDictionary<Guid, Guid> instances) => _instances = instances;
    public string Map(Guid instance, string role)
    {
        // A registered mapping wins; otherwise a role with one of the five generated prefixes
        // throws, since its embedded hash names old instances, and any other role such as "Top"
        // passes through unchanged.
        if (_roles.TryGetValue((instance, role), out var value)) return value;
        if (role.StartsWith("Blend-", System.StringComparison.Ordinal) ||
            role.StartsWith("Offset-", System.StringComparison.Ordinal) ||
            role.StartsWith("Corner-", System.StringComparison.Ordinal) ||
            role.StartsWith("Positive-", System.StringComparison.Ordinal) ||
            role.StartsWith("Negative-", System.StringComparison.Ordinal))
            throw new InvalidDataException("BREP_COPY_GENERATED_ROLE_UNRESOLVED");
        return role;
    }
    private static readonly string[] SweepEndRoles = ["Start", "End"];
    /// <summary>
    /// Nodes must come after their inputs in the list, because producers[id] for an input not yet
    /// visited throws KeyNotFoundException.
    /// </summary>
    public void Register(CadBrepProgram program)
    {
        var nodes = program.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        // Per node id, the (old instance, role) pairs visible on that node's result: its own roles
        // plus, for combining kinds, all roles of its inputs.
        var producers = new Dictionary<string, HashSet<(Guid, string)>>(StringComparer.Ordinal);
        foreach (var node in program.Nodes)
        {
            var body = producers[node.Id] = [];
            // cutPattern inherits only its first input's roles; its second input's roles are added
            // further down, and only under member prefixes.
            if (node.Kind is "cut" or "union" or "shell" or "sewFaces" or "thicken" or "chamfer" or
                "fillet" or "controlledFillet" or "variableFillet" or
                "extrudeProfile" or "revolveProfile" or "faceFillet" or "fullRound" or "cornerSetback") foreach (var id in node.Inputs) body.UnionWith(producers[id]);
            else if (node.Kind == "cutPattern") body.UnionWith(producers[node.Inputs[0]]);
            // Records key to replacement (unchanged by default); a second, different replacement
            // for the same key throws, so the built and source programs must agree on shared
            // roles, while repeats with the same value are accepted.
            void Role(string role, string? mapped = null)
            {
                var key = (node.Instance, role);
                var replacement = mapped ?? role;
                if (_roles.TryGetValue(key, out var existing) && existing != replacement) throw new InvalidDataException("BREP_COPY_GENERATED_ROLE_CONFLICT");
                _roles[key] = replacement;
                body.Add(key);
                if (_roles.Count > MaximumRoleCandidates) throw new InvalidDataException("BREP_COPY_ROLE_LIMIT");
            }
            // For pathRectSweep with 3 section ratios there are 2 spans per side, giving Start,
            // End and Side0Span0 through Side3Span1, 10 roles in all.
            foreach (var role in node.Kind switch
            {
                "box" => ["Bottom", "Top", "Front", "Back", "Left", "Right"],
                "cylinder" => ["Wall", "Bottom", "Top"],
                "guidedRectLoft" => ["Front", "Rear", "bottom", "right", "top", "left"],
                "arcRectSweep" => ["Start", "End", "Side0", "Side1", "Side2", "Side3"],
                "pathRectSweep" => SweepEndRoles.Concat(Enumerable.Range(0, 4)
                    .SelectMany(side => Enumerable.Range(0, CadPathSweepParameters.SectionRatios(node.Parameters).Count - 1)
                        .Select(span => $"Side{side}Span{span}"))).ToArray(),
                "trimFace" or "fillBoundary" or "sketchFillet" or "boundaryPatch" or "planarProfile" or "sketchChamfer" or "bezierFace" or "extendFace" or "nurbsFace" or
                "ruledFace" or "splitFace" or "faceRegionPatch" or "localRegionPatch" or "projectTrim" => ["Surface"],
                "extrudeProfile" => ["End"],
                "revolveProfile" => ["Start", "End"],
                "thicken" when node.Inputs.Count == 1 &&
                    nodes[node.Inputs[0]].Kind is "bezierFace" or "nurbsFace" or "boundaryPatch" =>
                    ["Wall-U0", "Wall-U1", "Wall-V0", "Wall-V1"],
                "sketchLoft" or "guidedSketchLoft" => ["Start", "End"],
                "controlledFillet" => ["Stop-0", "Stop-1"],
                "faceFillet" or "fullRound" => ["Round"],
                _ => Array.Empty<string>()
            }) Role(role);
            // One Side role per sketch segment GUID found upstream of the first input, written in
            // "N" format (32 hex digits, no hyphens).
            if (node.Kind is "extrudeProfile" or "revolveProfile" or "sketchLoft" or "guidedSketchLoft")
                foreach (var segment in Segments(node.Inputs[0])) Role("Side-" + segment.ToString("N"));
            if (node.Kind == "thicken")
                foreach (var segment in Segments(node.Inputs[0])) Role("Wall-" + segment.ToString("N"));
            if (node.Kind is "fillet" or "chamfer" or "controlledFillet" or "variableFillet")
            {
                // Each edge is an array of face references; controlledFillet reads them from
                // chainEdges, the other kinds from edges.
                var edges = node.Parameters.GetProperty(node.Kind == "controlledFillet" ? "chainEdges" : "edges").EnumerateArray();
                foreach (var edge in edges)
                {
                    var pair = edge.EnumerateArray().Select(face => (Instance: face.GetProperty("instance").GetGuid(),
                        Role: face.GetProperty("role").GetString()!)).ToArray();
                    // Faces become "instance/role" keys sorted ordinally and joined with '|', so
                    // face order in the JSON does not change the hash. The repaired side uses new
                    // instances and mapped roles and is re-sorted, since new GUIDs can sort
                    // differently. Map throws here if a face carries a generated role that no
                    // earlier node registered.
                    var source = string.Join("|", pair.Select(r => Key(r.Instance, r.Role)).Order(StringComparer.Ordinal));
                    var repaired = string.Join("|", pair.Select(r => Key(NewInstance(r.Instance), Map(r.Instance, r.Role))).Order(StringComparer.Ordinal));
                    Role("Blend-" + Hash(source), "Blend-" + Hash(repaired));
                }
            }
            if (node.Kind == "cornerSetback")
            {
                var corners = node.Parameters.GetProperty("faces").EnumerateArray().Select(face => (Instance: face.GetProperty("instance").GetGuid(),
                    Role: face.GetProperty("role").GetString()!)).ToArray();
                // Reads indices 0 to 2 of the faces array: one Corner role for the sorted triple,
                // then one Blend role for each of the pairs (0,1), (0,2) and (1,2).
                var sourceFaces = corners.Select(r => Key(r.Instance, r.Role)).ToArray();
                var repairedFaces = corners.Select(r => Key(NewInstance(r.Instance), Map(r.Instance, r.Role))).ToArray();
                Role("Corner-" + Hash(string.Join("|", sourceFaces.Order(StringComparer.Ordinal))),
                    "Corner-" + Hash(string.Join("|", repairedFaces.Order(StringComparer.Ordinal))));
                for (var left = 0; left < 3; left++)
                    for (var right = left + 1; right < 3; right++)
                        Role("Blend-" + Hash(string.Join("|", new[] { sourceFaces[left], sourceFaces[right] }.Order(StringComparer.Ordinal))),
                            "Blend-" + Hash(string.Join("|", new[] { repairedFaces[left], repairedFaces[right] }.Order(StringComparer.Ordinal))));
            }
            // Version 2 registers Positive- and Negative- roles for every role inherited from the
            // first input, with the hash cut to 55 characters; continue skips the Offset roles
            // that follow.
            if (node.Kind == "thicken" && node.Version == 2) {
                foreach (var input in producers[node.Inputs[0]]) foreach (var side in new[] { "Positive-", "Negative-" })
                    Role(side + Hash(Key(input.Item1, input.Item2))[..55],
                        side + Hash(Key(NewInstance(input.Item1), Map(input.Item1, input.Item2)))[..55]);
                continue; }
            // shell and non-version-2 thicken get one Offset role per role produced by their first
            // input.
            if (node.Kind is "shell" or "thicken")
                foreach (var input in producers[node.Inputs[0]])
                    Role("Offset-" + Hash(Key(input.Item1, input.Item2)),
                        "Offset-" + Hash(Key(NewInstance(input.Item1), Map(input.Item1, input.Item2))));
            // Each member gets every role of the second input under the prefix "m" + member
            // instance ("N") + "."; for example, role "Top" becomes "m<guid>.Top". The prefix
            // keeps the member's own GUID, matching Copy, which leaves member instance fields
            // unchanged, and only the role part is mapped.
            if (node.Kind == "cutPattern")
                foreach (var member in node.Parameters.GetProperty("members").EnumerateArray())
                    foreach (var input in producers[node.Inputs[1]])
                    {
                        var prefix = "m" + member.GetProperty("instance").GetGuid().ToString("N") + ".";
                        Role(prefix + input.Item2, prefix + Map(input.Item1, input.Item2));
                    }
        }
        // Depth-first walk over inputs starting at id; seen stops shared inputs being visited
        // twice. Sketch fillets and chamfers add their corner GUID and keep descending, while
        // constrainedSketch, circleSketch and trimFace add their segment or vertex ids and stop
        // there. Stack pops reverse the input order.
        List<Guid> Segments(string id)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var pending = new Stack<string>([id]);
            var result = new List<Guid>();
            while (pending.TryPop(out var current)) if (seen.Add(current))
            {
                var candidate = nodes[current];
                if (candidate.Kind is "sketchFillet" or "sketchChamfer") result.Add(candidate.Parameters.GetProperty("corner").GetGuid());
                if (candidate.Kind == "constrainedSketch")
                    result.AddRange(candidate.Parameters.GetProperty("segments").EnumerateArray().Select(s => s.GetProperty("id").GetGuid()));
                else if (candidate.Kind == "circleSketch")
                    result.Add(candidate.Parameters.GetProperty("segment").GetGuid());
                else if (candidate.Kind == "trimFace")
                    result.AddRange(candidate.Parameters.GetProperty("loops").EnumerateArray().SelectMany(l =>
                        l.GetProperty("vertices").EnumerateArray()).Select(v => v.GetProperty("id").GetGuid()));
                else foreach (var input in candidate.Inputs) pending.Push(input);
            }
            return result;
        }
    }
    /// <summary>
    /// Uses the hyphenated "D" format, the same face-key shape that RemapEdge parses and rebuilds.
    /// </summary>
    private static string Key(Guid instance, string role) => instance.ToString("D") + "/" + role;
    private Guid NewInstance(Guid instance) => _instances.TryGetValue(instance, out var value)
        ? value
        : throw new InvalidDataException("BREP_COPY_UNKNOWN_INSTANCE");
    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 text, keeping the first 56 of the 64 hex characters.
    /// </summary>
    private static string Hash(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexStringLower(bytes)[..56];
    }
}

public static class CadBrepIdentity
{
    public static CadBrepObjectSource Copy(CadBrepObjectSource source, Guid project, Guid item, Guid objectId)
    {
        if (project == Guid.Empty || item == Guid.Empty || objectId == Guid.Empty)
            throw new ArgumentException("BREP_COPY_IDENTITY");
        var instances = new Dictionary<Guid, Guid>();
        var parsed = Parse(source.SourceJson);
        var built = Parse(source.BuiltSourceJson);
        // Built nodes come first; TryAdd keeps the first GUID drawn, so an instance that repeats
        // or appears in both programs gets a single new GUID.
        foreach (var instance in built.Nodes.Concat(parsed.Nodes)) instances.TryAdd(instance.Instance, Guid.NewGuid());
        var roles = new CadBrepGeneratedRoleRemap(instances);
        // Built is registered before source; a role key present in both must map to the same
        // replacement, or Role throws.
        roles.Register(built);
        roles.Register(parsed);
        string Remap(string raw)
        {
            var root = System.Text.Json.Nodes.JsonNode.Parse(raw)!.AsObject();
            // project and item are written as strings in the default "D" format.
            root["project"] = project.ToString();
            root["item"] = item.ToString();
            // cutPattern member objects are matched by reference, not by value, so only those
            // exact objects keep their instance field unchanged.
            var scopedMembers = new HashSet<JsonNode>(ReferenceEqualityComparer.Instance);
            foreach (var node in root["nodes"]!.AsArray().Where(n => n!["kind"]!.GetValue<string>() == "cutPattern"))
                foreach (var member in node!["parameters"]!["members"]!.AsArray())
                    scopedMembers.Add(member!);
            Visit(root, scopedMembers);
            return root.ToJsonString(CadBrepDocumentState.SourceOptions);
            void Visit(JsonNode? node, IReadOnlySet<JsonNode> scoped)
            {
                if (node is JsonObject obj)
                {
                    // The role is mapped before the instance is rewritten, because Map is keyed by
                    // the old GUID still stored in this object.
                    if (obj["instance"] is JsonValue instanceValue &&
                        obj["role"] is JsonValue roleValue &&
                        instanceValue.TryGetValue<string>(out var text) &&
                        Guid.TryParse(text, out var old) &&
                        roleValue.TryGetValue<string>(out var role) && role is not null)
                        obj["role"] = roles.Map(old, role);
                    // Keys are copied to an array first, because assigning obj[key] while
                    // enumerating the object would change the collection.
                    foreach (var key in obj.Select(x => x.Key).ToArray())
                    {
                        if (key == "instance")
                        {
                            if (scoped.Contains(obj)) continue;
                            // Any non-member instance that is not a GUID string known to the map
                            // throws, so every instance in the JSON must belong to a node of one
                            // of the two programs.
                            if (obj[key] is not JsonValue value || !value.TryGetValue<string>(out var raw) ||
                                !Guid.TryParse(raw, out var original) || !instances.TryGetValue(original, out var copied))
                                throw new InvalidDataException("BREP_COPY_UNKNOWN_INSTANCE");
                            obj[key] = copied.ToString();
                        }
                        else Visit(obj[key], scoped);
                    }
                }
                else if (node is JsonArray arr) foreach (var item in arr) Visit(item, scoped);
            }
        }
        var raw = Remap(source.SourceJson);
        // Identical texts reuse the first result; with both maps fixed, remapping again would give
        // the same output.
        var builtRaw = source.SourceJson == source.BuiltSourceJson ? raw : Remap(source.BuiltSourceJson);
        // Rewrites a key such as "a/Top|b/Left": each part is split at its first '/', its instance
        // replaced and its role mapped, and the parts are re-sorted ordinally and rejoined.
        string RemapEdge(string key)
        {
            static string Face(string face, Dictionary<Guid, Guid> instances, CadBrepGeneratedRoleRemap roles)
            {
                var split = face.IndexOf('/');
                var instance = Guid.Parse(face[..split]);
                if (!instances.TryGetValue(instance, out var added)) throw new InvalidDataException("BREP_COPY_UNKNOWN_INSTANCE");
                return added.ToString("D") + "/" + roles.Map(instance, face[(split + 1)..]);
            }
            return string.Join("|", key.Split('|').Select(f => Face(f, instances, roles)).Order(StringComparer.Ordinal));
        }
        var error = source.Error;
        if (error?.EdgeFailure is { } failure)
        {
            // The failure is validated before the edge keys are rewritten and again afterwards.
            failure.Validate();
            var copied = failure with { Edges = failure.Edges.Select(RemapEdge).ToArray() };
            copied.Validate();
            error = error with { EdgeFailure = copied };
        }
        // Other fields carry over from the record; fingerprints are recomputed from the rewritten
        // JSON, and binding confirmations are cleared.
        return source with
        {
            ObjectId = objectId,
            ItemId = item,
            SourceJson = raw,
            SourceFingerprint = CadBrepDocumentState.Fingerprint(raw),
            BuiltSourceJson = builtRaw,
            BuiltSourceFingerprint = CadBrepDocumentState.Fingerprint(builtRaw),
            BindingConfirmations = null,
            Error = error
        };
    }
    internal static CadBrepProgram Parse(string raw)
    {
        // Uses the same options that Copy serializes with; JSON that deserializes to null throws
        // BREP_SOURCE_EMPTY, and Validate runs before the program is returned.
        var program = JsonSerializer.Deserialize<CadBrepProgram>(raw, CadBrepDocumentState.SourceOptions)
            ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        program.Validate();
        return program;
    }
}
