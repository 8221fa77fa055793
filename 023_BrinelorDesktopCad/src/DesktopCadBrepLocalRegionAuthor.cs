/*
 * Rewrites one node of a serialized B-rep program into a localRegionPatch and then proves that
 * nothing outside that node changed. Replace and ReplaceRational freeze the scope, validate the
 * caller's pole data, edit the target node in a mutable JSON tree, bump the revision and return
 * the new text only after ValidateOutside accepts it. ValidateOutside compares the old and new
 * programs header by header and node by node, allowing changes only in the node whose instance is
 * the scope's target. ValidateProof repeats that check and then requires the build result's
 * evidence to link the old and new fingerprints and map the old instance to the new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Authors only canonical localRegionPatch parameters and rejects any change
/// outside the target node.
/// </summary>
internal static class DesktopCadBrepLocalRegionAuthor
{
    /// <summary>
    /// Web defaults are used both to write the candidate and to deserialize both programs, so the
    /// later comparisons see the two documents through the same naming rules.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Produces the edited program text with the caller's pole grid stored whole under
    /// parameters.poles; the node's version is left as it was.
    /// </summary>
    public static string Replace(
        DesktopCadBrepRegionScope scope,
        JsonElement poles)
    {
        // Every later step reads from the frozen scope, so the source, node id and target instance
        // edited here are the same ones that ValidateOutside checks.
        DesktopCadBrepRegionScope frozen =
            DesktopCadBrepLocalRegionSearch.Freeze(scope);
        CadFaceRegionParameters.ValidatePoles(poles);
        JsonNode root = JsonNode.Parse(frozen.Source,
            documentOptions: default)!;
        // Single throws when no node or several nodes carry the id, so a missing or duplicated id
        // stops the edit before any text is produced.
        JsonNode node = root["nodes"]!.AsArray().Single(candidate =>
            candidate!["id"]!.GetValue<string>() == frozen.Node)!;
        node["kind"] = "localRegionPatch";
        // A fresh instance is required, because ValidateOutside rejects a replacement that keeps
        // the old instance and ValidateProof expects the result to name this new one.
        node["instance"] = Guid.NewGuid().ToString("D");
        // Only height is dropped; face, uRange and vRange stay untouched, because ValidateOutside
        // demands they deep-equal the originals.
        node["parameters"]!.AsObject().Remove("height");
        node["parameters"]!["poles"] =
            JsonNode.Parse(poles.GetRawText(), default, default);
        // checked makes a revision at long.MaxValue throw instead of wrapping negative; normally,
        // for example, revision 7 becomes 8, which satisfies the strictly-increasing rule.
        root["revision"] = checked(root["revision"]!.GetValue<long>() + 1);
        string candidate = root.ToJsonString(Json);
        ValidateOutside(frozen, candidate);
        return candidate;
    }

    public static string ReplaceRational(
        DesktopCadBrepRegionScope scope,
        JsonElement definition)
    {
        // This list must stay in step with the one inside ValidateOutside; a catalog present here
        // but not there would build a version-2 node that is then rejected with
        // LOCAL_REGION_REPLACEMENT_SCOPE.
        string[] supportedCatalogs =
        {
            "desktop-brep-tools-v45",
            "desktop-brep-tools-v35",
            "desktop-brep-tools-v44",
            "desktop-brep-tools-v34",
            "desktop-brep-tools-v43",
            "desktop-brep-tools-v33",
            "desktop-brep-tools-v42",
            "desktop-brep-tools-v32",
            "desktop-brep-tools-v41",
            "desktop-brep-tools-v31",
            "desktop-brep-tools-v40",
            "desktop-brep-tools-v39",
            "desktop-brep-tools-v38",
            "desktop-brep-tools-v37",
            "desktop-brep-tools-v36",
        };
        if (!supportedCatalogs.Contains(scope.Catalog))
        {
            throw new InvalidDataException(
                "LOCAL_REGION_AUTHORIZATION_SCOPE");
        }
        DesktopCadBrepRegionScope frozen =
            DesktopCadBrepLocalRegionSearch.Freeze(scope);
        CadFaceRegionParameters.ValidateRationalDefinition(definition);
        JsonNode root = JsonNode.Parse(frozen.Source,
            documentOptions: default)!;
        JsonNode node = root["nodes"]!.AsArray().Single(candidate =>
            candidate!["id"]!.GetValue<string>() == frozen.Node)!;
        node["kind"] = "localRegionPatch";
        // Version 2 is accepted by ValidateOutside only for the catalogs listed there; any other
        // version fails the replacement check.
        node["version"] = 2;
        node["instance"] = Guid.NewGuid().ToString("D");
        JsonObject attributes = node["parameters"]!.AsObject();
        attributes.Remove("height");
        // Each top-level property of the definition adds or overwrites a parameter of the same
        // name, so a definition that carries a differing face, uRange or vRange will fail
        // ValidateOutside.
        foreach (JsonProperty property in definition.EnumerateObject())
        {
            attributes[property.Name] =
                JsonNode.Parse(property.Value.GetRawText(), default, default);
        }
        root["revision"] = checked(root["revision"]!.GetValue<long>() + 1);
        string candidate = root.ToJsonString(Json);
        ValidateOutside(frozen, candidate);
        return candidate;
    }

    public static void ValidateOutside(
        DesktopCadBrepRegionScope scope,
        string candidate)
    {
        CadBrepProgram before = JsonSerializer.Deserialize<CadBrepProgram>(
            scope.Source, Json)!;
        CadBrepProgram after = JsonSerializer.Deserialize<CadBrepProgram>(
            candidate, Json)!;
        // The candidate must pass the program's own validation before any comparison with the old
        // program is made.
        after.Validate();
        // For example, an old revision of 8 with a candidate also at 8 throws here, as does any
        // change to the project, item, tolerance, output or node count.
        if (after.Project != before.Project ||
            after.Item != before.Item ||
            after.Version != before.Version ||
            after.Tolerance != before.Tolerance ||
            after.Output != before.Output ||
            after.Nodes.Count != before.Nodes.Count ||
            after.Revision <= before.Revision)
        {
            throw new InvalidDataException("LOCAL_REGION_LOCKED_FEATURE");
        }
        // Nodes are paired by position, so reordering them counts as a change even when every
        // node's content is kept.
        for (int index = 0; index < before.Nodes.Count; index += 1)
        {
            CadBrepNode left = before.Nodes[index];
            CadBrepNode right = after.Nodes[index];
            if (left.Instance != scope.TargetInstance)
            {
                // Untouched nodes are compared as reserialized JSON text, so a difference in any
                // serialized property is rejected.
                if (JsonSerializer.Serialize(left, Json) !=
                    JsonSerializer.Serialize(right, Json))
                {
                    throw new InvalidDataException(
                        "LOCAL_REGION_LOCKED_FEATURE");
                }
                continue;
            }
            // GetProperty throws if either side lacks face, uRange or vRange, so a node missing
            // them fails instead of passing.
            bool validReplacement =
                right.Id == left.Id &&
                right.Kind == "localRegionPatch" &&
                (right.Version == 1 ||
                 (right.Version == 2 &&
                  new[] { "desktop-brep-tools-v45", "desktop-brep-tools-v35",
                          "desktop-brep-tools-v44", "desktop-brep-tools-v34",
                          "desktop-brep-tools-v43", "desktop-brep-tools-v33",
                          "desktop-brep-tools-v42", "desktop-brep-tools-v32",
                          "desktop-brep-tools-v41", "desktop-brep-tools-v31",
                          "desktop-brep-tools-v40", "desktop-brep-tools-v39",
                          "desktop-brep-tools-v38", "desktop-brep-tools-v37",
                          "desktop-brep-tools-v36" }
                      .Contains(scope.Catalog))) &&
                right.Instance != left.Instance &&
                right.Inputs.SequenceEqual(left.Inputs) &&
                new[] { "face", "uRange", "vRange" }.All(name =>
                    JsonElement.DeepEquals(left.Parameters.GetProperty(name),
                                            right.Parameters.GetProperty(name)));
            if (!validReplacement)
            {
                throw new InvalidDataException(
                    "LOCAL_REGION_REPLACEMENT_SCOPE");
            }
        }
    }

    /// <summary>
    /// Accepts the build result only when it proves the same single-node replacement that
    /// ValidateOutside checks.
    /// </summary>
    public static void ValidateProof(
        DesktopCadBrepRegionScope scope,
        string candidate,
        DesktopCadBrepResult result)
    {
        ValidateOutside(scope, candidate);
        string afterFingerprint =
            CadBrepDocumentState.Fingerprint(candidate);
        // The new instance is looked up by node id in the candidate, because the target's old
        // instance no longer appears there.
        Guid expectedInstance = JsonSerializer.Deserialize<CadBrepProgram>(
            candidate, Json)!.Nodes.Single(node =>
        {
            return node.Id == scope.Node;
        }).Instance;
        // The proof must link the previous fingerprint to the new one and carry the fixed scope,
        // boundary and downstream labels. It must also hold exactly one replacement, keyed by the
        // old target instance in D format, whose value is the new instance.
        if (result.SourceFingerprint == afterFingerprint &&
            result.Evidence.TryGetProperty("localRegionProof",
                                           out JsonElement proof) &&
            proof.GetProperty("sourceFingerprint").GetString() ==
                afterFingerprint &&
            proof.GetProperty("previousSourceFingerprint").GetString() ==
                scope.SourceFingerprint &&
            proof.GetProperty("scope").GetString() ==
                "same-standard-face-and-uv-region" &&
            proof.GetProperty("boundary").GetString() ==
                "three-fixed-control-bands" &&
            proof.GetProperty("downstream").GetString() ==
                "native-history-with-explicit-sew-input-transition" &&
            proof.GetProperty("replacements").EnumerateObject().Count() == 1 &&
            proof.GetProperty("replacements")
                .TryGetProperty(scope.TargetInstance.ToString("D"),
                                out JsonElement replacement) &&
            replacement.GetGuid() == expectedInstance)
        {
            return;
        }

        // Any mismatch in the proof ends here; a missing proof field throws earlier from
        // GetProperty.
        throw new InvalidDataException("LOCAL_REGION_REPLACEMENT_PROOF");
    }
}

/// <summary>
/// A region target point: surface parameters U/V and its position.
/// </summary>
public sealed record DesktopCadBrepRegionTarget(
    double U,
    double V,
    TorviNia.Core.Models.CadVector3 Position);

/// <summary>
/// Caller material for a bounded LocalRegionPatch.
/// </summary>
public sealed record DesktopCadBrepRegionIntent(
    string Node,
    string Purpose,
    double PositionTolerance,
    IReadOnlyList<DesktopCadBrepRegionTarget> Targets,
    IReadOnlyList<double> StandardHeights);
