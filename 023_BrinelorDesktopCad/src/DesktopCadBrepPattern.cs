/*
 * Edits the cutPattern operation of a serialized BREP program. AppendBox adds one box cutter plus
 * a pattern node that becomes the new output; the other methods list, move, reorder, copy or
 * remove pattern members, each identified by its instance Guid. Every method reads the source
 * through Read, which validates it as a CadBrepProgram before parsing it into a mutable tree. Each
 * edit changes that tree in place and ends in FinishEdit, which bumps the revision and validates
 * the result again. ChangeTranslation and ChangeOrder return the source unchanged when nothing
 * would differ, and edits keep a pattern between 1 and 16 members.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Shape of one member as List deserializes it: its instance Guid and its translation values.
/// </summary>
public sealed record DesktopCadBrepPatternMember(Guid Instance, IReadOnlyList<double> Translation);

/// <summary>Creates the single shared cutter and member-preserving pattern operation.</summary>
public static class DesktopCadBrepPattern
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string AppendBox(string source, CadVector3 origin, CadVector3 size, IReadOnlyList<CadVector3> translations)
    {
        // The 1 to 16 bound here is the same one CopyMember and RemoveMember keep on later edits.
        if (translations.Count is < 1 or > 16) throw new InvalidDataException("PATTERN_MEMBER_LIMIT");
        // Each size component must be finite and within 0.0001 to 10000. Each origin component
        // must be finite with a magnitude of at most 10000. NaN and infinities fail IsFinite
        // before the range test.
        foreach (var value in new[] { size.X, size.Y, size.Z }) if (!double.IsFinite(value) || value is < .0001 or > 10000) throw new InvalidDataException("BREP_PRIMITIVE_RANGE");
        foreach (var value in new[] { origin.X, origin.Y, origin.Z }) if (!double.IsFinite(value) || Math.Abs(value) > 10000) throw new InvalidDataException("BREP_PRIMITIVE_RANGE");
        var root = Read(source);
        var nodes = root["nodes"]!.AsArray();
        var tool = "pattern-tool-" + Guid.NewGuid().ToString("N");
        var operation = "pattern-" + Guid.NewGuid().ToString("N");
        nodes.Add(Node(tool, "box", new JsonObject { ["origin"] = Vector(origin), ["size"] = Vector(size) }));
        // The pattern node takes the previous output as its first input and the new box as its
        // second, and each member gets a fresh instance Guid.
        nodes.Add(Node(operation, "cutPattern", new JsonObject { ["members"] = new JsonArray(translations.Select(v => (JsonNode)new JsonObject { ["instance"] = Guid.NewGuid(), ["translation"] = Vector(v) }).ToArray()) }, root["output"]!.GetValue<string>(), tool));
        // After this, the box is reachable only as the pattern's input.
        root["output"] = operation;
        return FinishEdit(root);
    }

    /// <summary>
    /// Returns the members in stored order, or throws PATTERN_NODE_REQUIRED when node is not a
    /// cutPattern with a members array.
    /// </summary>
    public static IReadOnlyList<DesktopCadBrepPatternMember> List(string source, string node) => Members(Read(source), node).Select(m => JsonSerializer.Deserialize<DesktopCadBrepPatternMember>(m, Json)!).ToArray();

    public static string ChangeTranslation(string source, string node, Guid member, IReadOnlyList<double> translation)
    {
        var root = Read(source);
        var target = Find(Members(root, node), member);
        var next = JsonSerializer.SerializeToNode(translation, Json)!;
        // The new value is compared structurally, so an equal translation returns the source
        // without a revision bump.
        if (JsonNode.DeepEquals(target["translation"], next)) return source;
        target["translation"] = next;
        return FinishEdit(root);
    }

    public static string ChangeOrder(string source, string node, IReadOnlyList<Guid> order)
    {
        var root = Read(source);
        var members = Members(root, node);
        var current = members.Select(m => m["instance"]!.GetValue<Guid>()).ToArray();
        if (current.SequenceEqual(order)) return source;
        // order must be a permutation of the current instances: the same count, no duplicates and
        // the same set. For example, current [A,B] accepts [B,A] but rejects [A,A] or [A,C].
        if (order.Count != current.Length || order.Distinct().Count() != order.Count || !current.ToHashSet().SetEquals(order)) throw new InvalidDataException("PATTERN_MEMBER_IDENTITY");
        // The members are cloned before Clear because a JsonNode can have only one parent, and
        // re-adding the attached originals would fail.
        var nodes = order.Select(id => Find(members, id).DeepClone()).ToArray();
        members.Clear();
        foreach (var replacement in nodes) members.Add(replacement);
        return FinishEdit(root);
    }

    public static string CopyMember(string source, string node, Guid member)
    {
        var root = Read(source);
        var members = Members(root, node);
        var copy = Find(members, member).DeepClone();
        // The limit is checked after Find, so an unknown member reports PATTERN_MEMBER_IDENTITY
        // even on a full pattern.
        if (members.Count >= 16) throw new InvalidDataException("PATTERN_MEMBER_LIMIT");
        copy["instance"] = Guid.NewGuid();
        // The copy is shifted 10 units along the first translation component and appended last;
        // for example, [5,0,0] becomes [15,0,0].
        copy["translation"]![0] = copy["translation"]![0]!.GetValue<double>() + 10;
        members.Add(copy);
        return FinishEdit(root);
    }

    public static string RemoveMember(string source, string node, Guid member)
    {
        var root = Read(source);
        var members = Members(root, node);
        var target = Find(members, member);
        // The last remaining member cannot be removed.
        if (members.Count <= 1) throw new InvalidDataException("PATTERN_MEMBER_LIMIT");
        members.Remove(target);
        return FinishEdit(root);
    }

    /// <summary>
    /// Matching uses SingleOrDefault, so two cutPattern nodes with the same id throw rather than
    /// one being picked.
    /// </summary>
    private static JsonArray Members(JsonObject root, string node) => root["nodes"]!.AsArray().SingleOrDefault(n => n!["id"]!.GetValue<string>() == node && n["kind"]!.GetValue<string>() == "cutPattern")?["parameters"]?["members"]?.AsArray() ?? throw new InvalidDataException("PATTERN_NODE_REQUIRED");
    private static JsonNode Find(JsonArray members, Guid member) => members.SingleOrDefault(m => m!["instance"]!.GetValue<Guid>() == member) ?? throw new InvalidDataException("PATTERN_MEMBER_IDENTITY");
    /// <summary>
    /// The typed model is validated before the mutable tree is built, so invalid input is rejected
    /// before any edit.
    /// </summary>
    private static JsonObject Read(string source) { JsonSerializer.Deserialize<CadBrepProgram>(source, Json)!.Validate(); return JsonNode.Parse(source)!.AsObject(); }
    /// <summary>
    /// The serialized text is validated, which is exactly the string that gets returned. checked
    /// makes revision overflow throw.
    /// </summary>
    private static string FinishEdit(JsonObject root) { root["revision"] = checked(root["revision"]!.GetValue<long>() + 1L); var text = root.ToJsonString(Json); JsonSerializer.Deserialize<CadBrepProgram>(text, Json)!.Validate(); return text; }
    private static JsonArray Vector(CadVector3 v) => new(v.X, v.Y, v.Z);
    /// <summary>
    /// Every new node starts at version 1 with its own instance Guid, and its inputs refer to other
    /// nodes by id.
    /// </summary>
    private static JsonObject Node(string id, string kind, JsonObject parameters, params string[] inputs) => new() { ["id"] = id, ["instance"] = Guid.NewGuid(), ["kind"] = kind, ["version"] = 1, ["parameters"] = parameters, ["inputs"] = new JsonArray(inputs.Select(i => JsonValue.Create(i)).ToArray()) };
}
