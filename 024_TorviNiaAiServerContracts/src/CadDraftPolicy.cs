/*
 * Turns a model-produced CAD operations graph into an executable draft, and later decides whether
 * that graph and its build manifest may go to print. Prepare strips the graph's checks and
 * constraints and validates the bare graph. It then re-adds entries one at a time through
 * CadOperationsGraphValidator, keeping those that validate and recording the rest as issue strings
 * in a "draft" envelope, which also holds the original arrays, the intent and a hash of the input.
 * ValidateMetadata and Rebind undo that envelope to recover the input, and AddIssues merges
 * further issues under the same limits. CanPreparePrint gates printing on the manifest's
 * qualification, validation results and artifacts, while the text methods render the same manifest
 * as status labels.
 */
using System.Linq;

namespace TorviNia.AiServer.Contracts;

public static class CadDraftPolicy
{
    /// <summary>
    /// Tag written into each envelope's policy field; IsDraft, ValidateMetadata and CanPreparePrint
    /// compare against it exactly, so changing it stops earlier drafts from being recognised as
    /// drafts.
    /// </summary>
    public const string Version = "draft-first-v4.1";

    /// <summary>
    /// Only an object graph carrying a draft envelope whose policy equals Version counts; a graph
    /// without a "draft" property returns false.
    /// </summary>
    public static bool IsDraft(System.Text.Json.JsonElement graph) =>
        graph.ValueKind == System.Text.Json.JsonValueKind.Object && graph.TryGetProperty("draft", out var draft) && draft.GetProperty("policy").GetString() == Version;

    public static System.Text.Json.JsonElement Prepare(
        System.Text.Json.JsonElement original,
        System.Text.Json.JsonElement? originalIntent,
        System.Collections.Generic.IEnumerable<string>? additionalIssues = null)
    {
        // Rejecting an existing envelope also keeps envelopes from nesting, because Rebind removes
        // the envelope before calling Prepare again.
        if (original.TryGetProperty("draft", out _)) // draft metadata is a service envelope, not model input
            throw new System.IO.InvalidDataException("MODEL_DRAFT_METADATA_NOT_ALLOWED");
        // Works on a mutable copy so that the untouched original can still be hashed and its
        // arrays stored in the envelope.
        var executable = System.Text.Json.Nodes.JsonNode.Parse(original.GetRawText())!.AsObject();
        // Both arrays must exist and hold at most 64 entries each, which bounds the number of
        // validation runs made below.
        if (original.GetProperty("checks").ValueKind != System.Text.Json.JsonValueKind.Array || original.GetProperty("checks").GetArrayLength() > 64 ||
            original.GetProperty("constraints").ValueKind != System.Text.Json.JsonValueKind.Array || original.GetProperty("constraints").GetArrayLength() > 64)
            throw new System.IO.InvalidDataException("CONTRACT_INVALID");
        // Emptying both arrays first validates the bare operations; if that fails, the validator's
        // exception propagates and no draft is produced.
        executable["checks"] = new System.Text.Json.Nodes.JsonArray();
        executable["constraints"] = new System.Text.Json.Nodes.JsonArray();
        CadOperationsGraphValidator.Validate(System.Text.Json.JsonSerializer.SerializeToElement(executable));

        // The printed structure is code, not metadata: infeasible user tolerances fail the
        // draft instead of being silently weakened into a different product.
        foreach (var constraint in original.GetProperty("constraints").EnumerateArray())
            if (constraint.ValueKind == System.Text.Json.JsonValueKind.Object && constraint.TryGetProperty("id", out var id) &&
                id.ValueKind == System.Text.Json.JsonValueKind.String && id.GetString()!.StartsWith("structure_", System.StringComparison.Ordinal))
            {
                // Each structure_ constraint is tested alone against the bare graph, so a failure
                // is blamed on that constraint. Instead of becoming an issue, the failure raises a
                // user-facing message and ends preparation.
                executable["constraints"]!.AsArray().Add(System.Text.Json.Nodes.JsonNode.Parse(constraint.GetRawText()));
                try { CadOperationsGraphValidator.Validate(System.Text.Json.JsonSerializer.SerializeToElement(executable)); }
                catch (System.IO.InvalidDataException)
                { throw new System.IO.InvalidDataException("参数组合使内腔、开口或孔间材料消失，请减小厚度、孔径或数量，或增大外形尺寸。原模型没有改变。"); }
                // Clearing restores the empty constraint list so the incremental pass starts from
                // the bare graph; structure constraints are added again there in their original
                // order.
                executable["constraints"]!.AsArray().Clear();
            }

        // Issues passed in, for example by Rebind, come first, so they keep their place ahead of
        // new ones after deduplication.
        var issues = new System.Collections.Generic.List<string>(additionalIssues ?? System.Array.Empty<string>());
        foreach (var field in new[] { "checks", "constraints" })
        {
            // The index counts positions in the original array, not in the kept array, so reports
            // point at the model's own entries.
            var index = 0;
            foreach (var item in original.GetProperty(field).EnumerateArray())
            {
                var array = executable[field]!.AsArray();
                // Entries accumulate and the whole graph is revalidated each time, so an entry is
                // kept only if it works alongside everything kept before it. For example, with
                // checks [a, b, c] where b fails, the executable gets [a, c] and issues gains
                // "graph.checks[1]: invalid_or_unsatisfied".
                array.Add(System.Text.Json.Nodes.JsonNode.Parse(item.GetRawText()));
                try { CadOperationsGraphValidator.Validate(System.Text.Json.JsonSerializer.SerializeToElement(executable)); }
                catch (System.IO.InvalidDataException)
                {
                    // Removing the last entry returns the array to its last valid state before the
                    // loop continues.
                    array.RemoveAt(array.Count - 1);
                    var reference = $"graph.{field}[{index}]";
                    // For a failing check, each point coordinate that is neither a number nor an
                    // object is reported at its own position, in addition to the general entry
                    // issue.
                    if (field == "checks" && item.ValueKind == System.Text.Json.JsonValueKind.Object && item.TryGetProperty("point", out var point) && point.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        var point_index = 0;
                        foreach (var coordinate in point.EnumerateArray())
                        {
                            if (coordinate.ValueKind is not System.Text.Json.JsonValueKind.Object and not System.Text.Json.JsonValueKind.Number)
                                issues.Add($"{reference}.point[{point_index}]: number_or_expression_required");
                            point_index++;
                        }
                    }
                    issues.Add($"{reference}: invalid_or_unsatisfied");
                }
                index++;
            }
        }
        // A graph with no checks is flagged even when everything else validates; CanPreparePrint
        // also refuses graphs with zero checks.
        if (original.GetProperty("checks").GetArrayLength() == 0)
            issues.Add("graph.checks: unverified");

        // The envelope stores the input's hash and original arrays, which lets ValidateMetadata
        // and Rebind rebuild the input; a null intent is written as JSON null.
        executable["draft"] = System.Text.Json.JsonSerializer.SerializeToNode(new
        {
            policy = Version,
            original_hash = CadOperationsCanonicalJson.Hash(original),
            original_checks = original.GetProperty("checks"),
            original_constraints = original.GetProperty("constraints"),
            original_intent = originalIntent,
            issues = BoundedIssues(issues)
        });
        return System.Text.Json.JsonSerializer.SerializeToElement(executable);
    }

    /// <summary>
    /// Issues longer than 180 characters keep their first 150 plus ": diagnostic_truncated" (172
    /// characters), and duplicates are removed by ordinal comparison. More than 140 results become
    /// the first 139 plus one marker, so the output always fits ValidateMetadata's limits. For
    /// example, 200 distinct issues become 140 entries, the last being the marker.
    /// </summary>
    static string[] BoundedIssues(System.Collections.Generic.IEnumerable<string> issues)
    {
        var distinct = issues.Select(issue => issue.Length <= 180 ? issue : issue[..150] + ": diagnostic_truncated").Distinct(System.StringComparer.Ordinal).ToArray();
        if (distinct.Length <= 140) return distinct;
        var retained = new System.Collections.Generic.List<string>(distinct.Take(139)) { "metadata: additional_issues_retained_in_original" };
        return retained.ToArray();
    }

    public static void ValidateMetadata(System.Text.Json.JsonElement graph)
    {
        var draft = graph.GetProperty("draft");
        string[] keys = { "policy", "original_hash", "original_checks", "original_constraints", "original_intent", "issues" };
        // The envelope must have exactly these six keys, the current policy, and an issues array
        // within BoundedIssues' count and length limits.
        if (draft.ValueKind != System.Text.Json.JsonValueKind.Object || draft.EnumerateObject().Count() != keys.Length ||
            !draft.EnumerateObject().Select(p => p.Name).ToHashSet().SetEquals(keys) || draft.GetProperty("policy").GetString() != Version ||
            draft.GetProperty("issues").ValueKind != System.Text.Json.JsonValueKind.Array || draft.GetProperty("issues").GetArrayLength() > 140 ||
            draft.GetProperty("issues").EnumerateArray().Any(x => x.ValueKind != System.Text.Json.JsonValueKind.String || x.GetString()!.Length > 180))
            throw new System.IO.InvalidDataException("DRAFT_METADATA_INVALID");
        // Reverses Prepare: Prepare changes only checks and constraints and adds the envelope, so
        // dropping the envelope and restoring the original arrays rebuilds its input, and the hash
        // comparison ties the draft's executable part to that input.
        var source = System.Text.Json.Nodes.JsonNode.Parse(graph.GetRawText())!.AsObject();
        source.Remove("draft");
        source["checks"] = System.Text.Json.Nodes.JsonNode.Parse(draft.GetProperty("original_checks").GetRawText());
        source["constraints"] = System.Text.Json.Nodes.JsonNode.Parse(draft.GetProperty("original_constraints").GetRawText());
        if (CadOperationsCanonicalJson.Hash(System.Text.Json.JsonSerializer.SerializeToElement(source)) != draft.GetProperty("original_hash").GetString())
            throw new System.IO.InvalidDataException("DRAFT_SOURCE_IDENTITY_MISMATCH");
    }

    public static bool CanPreparePrint(System.Text.Json.JsonElement graph, System.Text.Json.JsonElement manifest,
        CadDesignPrinter printer = null)
    {
        // The first block binds the qualification to this exact graph and printer. The policy must
        // be Version or native-ai-check-v1, and the source hash is taken over the graph as passed,
        // draft envelope included, so issues added later by AddIssues need a new qualification. A
        // printer must be given, have an approved safety rule and match the recorded printer hash.
        if (!manifest.TryGetProperty("qualification", out var qualification) || !qualification.TryGetProperty("policy", out var policy) ||
            policy.GetString() is not (Version or "native-ai-check-v1") ||
            qualification.GetProperty("source_hash").GetString() != CadOperationsCanonicalJson.Hash(graph) ||
            (printer is null || !printer.HasApprovedSafetyRule || !qualification.TryGetProperty("printer_hash", out var printer_hash) ||
             printer_hash.GetString() != CadCanonicalJson.Hash("draft-printer", printer)))
            return false;

        if (!manifest.TryGetProperty("validation_result", out var result) || !result.TryGetProperty("checks", out var validation_checks) ||
            validation_checks.ValueKind != System.Text.Json.JsonValueKind.Array)
            return false;
        var required_checks = graph.GetProperty("checks").EnumerateArray().Select(check => check.GetProperty("id").GetString()!).ToHashSet(System.StringComparer.Ordinal);
        var checked_ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var check in validation_checks.EnumerateArray())
        {
            // Each validation entry needs a string requirement_id not seen before and passed set
            // exactly to true; a duplicate id returns false.
            if (check.ValueKind != System.Text.Json.JsonValueKind.Object || !check.TryGetProperty("requirement_id", out var req) ||
                req.ValueKind != System.Text.Json.JsonValueKind.String || !checked_ids.Add(req.GetString()!) ||
                !check.TryGetProperty("passed", out var pass) || pass.ValueKind != System.Text.Json.JsonValueKind.True) return false;
        }
        // With the SetEquals test, the passing ids must match the graph's check ids exactly, with
        // none missing and none extra.
        if (!checked_ids.SetEquals(required_checks) || !qualification.TryGetProperty("exact_export", out var exact) || exact.GetString() != "completed")
            return false;
        // Every part needs at least one artifact with its part_id and format "step".
        var parts = graph.GetProperty("parts").EnumerateArray().Select(part => part.GetProperty("part_id").GetString()!).ToArray();
        if (!manifest.TryGetProperty("artifacts", out var artifacts) || artifacts.ValueKind != System.Text.Json.JsonValueKind.Array ||
            parts.Any(part => !artifacts.EnumerateArray().Any(a => a.GetProperty("part_id").GetString() == part && a.GetProperty("format").GetString() == "step")))
            return false;
        // Final gate: aggregate passed, at least one check, no recorded draft issues,
        // requirements_verified only under native-ai-check-v1, geometry, source and printer flags
        // set, visual review "reviewed", and an empty qualification issues list.
        return result.GetProperty("passed").GetBoolean() &&
            graph.GetProperty("checks").GetArrayLength() > 0 && (!IsDraft(graph) || graph.GetProperty("draft").GetProperty("issues").GetArrayLength() == 0) &&
            (policy.GetString() != "native-ai-check-v1" ||
             qualification.TryGetProperty("requirements_verified", out var requirements) && requirements.ValueKind == System.Text.Json.JsonValueKind.True) &&
            qualification.GetProperty("geometry_checked").GetBoolean() && qualification.TryGetProperty("source_verified", out var sources) &&
            sources.ValueKind == System.Text.Json.JsonValueKind.True &&
            qualification.GetProperty("printer_compatible").ValueKind == System.Text.Json.JsonValueKind.True &&
            qualification.GetProperty("visual_review").GetString() == "reviewed" && qualification.GetProperty("issues").GetArrayLength() == 0;
    }

    /// <summary>
    /// Non-draft graphs are returned unchanged. A draft is rebuilt into its input as in
    /// ValidateMetadata and prepared again, with its recorded issues passed in as additional
    /// issues; issues recomputed by Prepare collapse into them through BoundedIssues.
    /// </summary>
    public static System.Text.Json.JsonElement Rebind(System.Text.Json.JsonElement graph)
    {
        if (!IsDraft(graph)) return graph;
        var draft = System.Text.Json.Nodes.JsonNode.Parse(graph.GetRawText())!.AsObject()["draft"]!.AsObject();
        var source = System.Text.Json.Nodes.JsonNode.Parse(graph.GetRawText())!.AsObject();
        source.Remove("draft");
        source["checks"] = draft["original_checks"]!.DeepClone();
        source["constraints"] = draft["original_constraints"]!.DeepClone();
        var intent = graph.GetProperty("draft").GetProperty("original_intent");
        var issues = graph.GetProperty("draft").GetProperty("issues").EnumerateArray().Select(x => x.GetString()!);
        // An intent stored as JSON null is passed back as null, so Prepare writes null again.
        return Prepare(System.Text.Json.JsonSerializer.SerializeToElement(source), intent.ValueKind == System.Text.Json.JsonValueKind.Null ? null : intent, issues);
    }

    /// <summary>
    /// Only draft.issues is replaced, through BoundedIssues, so it stays within ValidateMetadata's
    /// limits. Because that check hashes the graph without the envelope, the result still passes
    /// it.
    /// </summary>
    public static System.Text.Json.JsonElement AddIssues(System.Text.Json.JsonElement graph, System.Collections.Generic.IEnumerable<string> issues)
    {
        if (!IsDraft(graph)) throw new System.IO.InvalidDataException("DRAFT_POLICY_REQUIRED");
        var source = System.Text.Json.Nodes.JsonNode.Parse(graph.GetRawText())!.AsObject();
        var unique = BoundedIssues(graph.GetProperty("draft").GetProperty("issues").EnumerateArray().Select(x => x.GetString()!).Concat(issues));
        source["draft"]!["issues"] = System.Text.Json.JsonSerializer.SerializeToNode(unique);
        return System.Text.Json.JsonSerializer.SerializeToElement(source);
    }

    public static string QualificationText(System.Text.Json.JsonElement manifest,
        System.Func<string, string> localize)
    {
        System.ArgumentNullException.ThrowIfNull(localize);
        // Renders the Chinese text, splits it on " · " and localizes each segment. Labels that
        // themselves contain " · ", such as the executed-passed label, are split too, so localize
        // receives each half separately.
        return string.Join(" · ", QualificationText(manifest, english: false)
            .Split(" · ").Select(localize));
    }

    public static string QualificationText(System.Text.Json.JsonElement manifest, bool english = false)
    {
        // True only when qualification is an object and the named property is JSON true; missing,
        // false or string values count as false.
        bool Flag(string name) => manifest.TryGetProperty("qualification", out var q) && q.ValueKind == System.Text.Json.JsonValueKind.Object &&
            q.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.True;
        // CadQuery sources return early with three segments: a solid-check label, the visual
        // review label, and a usage note that changes when user_adoption.policy is
        // "native-actions-v43-3".
        if (manifest.TryGetProperty("source_kind", out var kind) && kind.GetString() == "cadquery_python_v1")
        {
            var has_qualification = manifest.TryGetProperty("qualification", out var qualification) && qualification.ValueKind == System.Text.Json.JsonValueKind.Object;
            var adopted = has_qualification && qualification.TryGetProperty("user_adoption", out var adopted_object) && adopted_object.TryGetProperty("policy", out var adopted_policy) && adopted_policy.GetString() == "native-actions-v43-3";
            return (english ? "Independent solid checks · " : "独立实体检查 · ") + VisualReviewText(manifest, english) +
                (adopted ? (english ? " · User adopted for trial; use unverified" : " · 用户已采用试制；实物使用未核验") : (english ? " · Physical use requires judgment" : " · 实物使用需判断"));
        }
        // Label priority is aggregate passed, then every executed check passed, then checks
        // present but failing, then pending. For example, if all checks pass but the aggregate is
        // false, the executed-passed label is used.
        var has_checks = manifest.TryGetProperty("validation_result", out var result) &&
            result.TryGetProperty("checks", out var checks) && checks.ValueKind == System.Text.Json.JsonValueKind.Array && checks.GetArrayLength() > 0;
        var passed = has_checks && result.TryGetProperty("passed", out var aggregate) && aggregate.ValueKind == System.Text.Json.JsonValueKind.True;
        var executed_passed = has_checks && result.GetProperty("checks").EnumerateArray().All(check => check.ValueKind == System.Text.Json.JsonValueKind.Object &&
            check.TryGetProperty("passed", out var value) && value.ValueKind == System.Text.Json.JsonValueKind.True);
        var geometry_label = passed ? (english ? "Geometry checks passed" : "几何检查通过")
            : (executed_passed ? (english ? "Executed geometry checks passed · Additional checks or constraints unresolved" : "已执行几何检查通过 · 附加检查或约束未通过")
            : (has_checks ? (english ? "Geometry checks failed" : "几何检查未通过") : (english ? "Geometry checks pending" : "几何检查待完成")));
        if (manifest.TryGetProperty("source_kind", out var source_kind) && source_kind.GetString() == "cadquery_python_v1" && Flag("geometry_checked"))
            geometry_label = english ? "Solid and watertight mesh checked" : "实体与水密网格已检查";
        var source = Flag("source_verified") ? (english ? "Sources verified" : "来源已核实") : (english ? "Sources pending" : "来源待核实");
        var requirements = Flag("requirements_verified") ? (english ? "Requirements verified" : "需求已核验") : (english ? "Requirements pending" : "需求待核验");
        var printer = Flag("printer_compatible") ? (english ? "Within AI device range" : "符合当前AI设备范围") : (english ? "Outside or unverified AI device range" : "超出或尚未核实当前AI设备范围");
        // Always five segments in this fixed order, joined by " · ".
        return string.Join(" · ", new[] { geometry_label, source, requirements, VisualReviewText(manifest, english), printer });
    }

    public static string? VisualSummaryText(System.Text.Json.JsonElement manifest)
    {
        // Returns null unless qualification holds a review_result object.
        if (!manifest.TryGetProperty("qualification", out var qualification) || !qualification.TryGetProperty("review_result", out var review) || review.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        // For CadQuery manifests reviewed as "reviewed" but without requirements_verified set to
        // true, a fixed cautionary sentence replaces the reviewer's summary; otherwise the summary
        // is returned only when it is a string.
        if (manifest.TryGetProperty("source_kind", out var kind) && kind.GetString() == "cadquery_python_v1" &&
            (!qualification.TryGetProperty("requirements_verified", out var req) || req.ValueKind != System.Text.Json.JsonValueKind.True) &&
            review.TryGetProperty("status", out var status) && status.GetString() == "reviewed")
            return "图片初审未报告明显核心结构问题；实物适配和使用性能仍需判断。";
        return review.TryGetProperty("summary", out var summary) && summary.ValueKind == System.Text.Json.JsonValueKind.String ? summary.GetString() : null;
    }

    /// <summary>
    /// Known visual_review values map to labels; a missing qualification, a non-string or an
    /// unknown value falls through to the unreviewed label.
    /// </summary>
    public static string VisualReviewText(System.Text.Json.JsonElement manifest, bool english = false) =>
        (manifest.TryGetProperty("qualification", out var q) && q.ValueKind == System.Text.Json.JsonValueKind.Object && q.TryGetProperty("visual_review", out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null) switch
        {
            "reviewed" => english ? "Image reviewed" : "图片已初审",
            "issues" => english ? "Image review found issues" : "图片初审发现问题",
            "uncertain" => english ? "Image review inconclusive" : "图片初审无法判断",
            "failed" => english ? "Image review failed" : "图片初审未完成（失败）",
            "outcome_unknown" => english ? "Image review receipt unknown" : "图片初审回执待核实",
            "queued" => english ? "Image review in progress" : "图片初审中",
            _ => english ? "Image unreviewed" : "图片未初审"
        };

}
