/*
 * Judges a CAD Python candidate against the user goals stored with its build manifest, then
 * decides whether it may be adopted, prepared for printing, or only viewed and saved.
 * CadPythonGoals.Evaluate gives one result per goal, each supported, violated or unverified, from
 * explicit parameter values, measured round through-bore facts and overall assembly extents, and
 * CadPythonGoalAssessment folds these into one state. RepairProgress compares a revision's
 * assessment with the one stored in its parent manifest, and CadPythonParameterEffect adds a
 * violation when an identical-source rebuild stopped at a checkpoint. CadPythonQualification
 * checks, in order, manifest validity, safety findings, goal state, printer region, and visual
 * review or user adoption; Adopt and Prepare return edited copies of the manifest.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// One goal's outcome; State holds "supported", "violated" or "unverified", and Evidence names the
/// check that produced it.
/// </summary>
public sealed record CadPythonGoalResult(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("evidence")] string Evidence,
    [property: JsonPropertyName("message")] string Message);

public sealed record CadPythonGoalAssessment([property: JsonPropertyName("results")] CadPythonGoalResult[] Results)
{
    /// <summary>
    /// Any violation wins; "supported" needs a non-empty array in which every result is supported.
    /// For example, supported plus unverified gives "unverified", and an empty array also gives
    /// "unverified".
    /// </summary>
    [JsonPropertyName("state")]
    public string State => Results.Any(r => r.State == "violated") ? "violated" : Results.Length > 0 && Results.All(r => r.State == "supported") ? "supported" : "unverified";
}

public static class CadPythonGoals
{
    /// <summary>
    /// Takes the goal context from the manifest unless one is passed in, then checks each goal in
    /// turn. Goals bound to a parameter are checked for value first, then measured goals, then
    /// extent goals, then the remaining bound goals.
    /// </summary>
    public static CadPythonGoalAssessment Evaluate(CadPythonSource source, JsonElement manifest, CadPythonGoalContext? context = null)
    {
        context ??= CadPythonGoalContext.Read(manifest);
        // Without a context no goal is checked; the single unverified "context" result keeps the
        // assessment from being empty.
        if (context is null) return new([new("context", "unverified", "missing_context", "历史用户重点尚未绑定。")]);
        // Bindings are resolved before the loop so the goals below see their resolved parameters.
        context = context.ResolveMeasuredBindings(source, manifest);
        var results = new List<CadPythonGoalResult>();
        foreach (var goal in context.Goals)
        {
            // SingleOrDefault throws InvalidOperationException if two parameters share the bound
            // id. Unit and value are compared exactly, with no tolerance, so any change to an
            // explicit user value is a violation.
            var bound = goal.Parameter; var parameter = bound is null ? null : source.Parameters.SingleOrDefault(p => p.Id == bound);
            if (parameter is not null && (parameter.Unit != goal.Unit || parameter.Value != goal.Value))
            { results.Add(new(goal.Key, "violated", "explicit_parameter_value", "候选没有保持用户明确指定的参数值。")); continue; }
            if (goal.Measure is "round_through_bore_count" or "round_through_bore_diameter")
            {
                // A missing "measured_facts" or "facts" yields an empty array. The lookup then
                // returns a default element whose ValueKind is Undefined, so the goal is
                // unverified rather than violated.
                var facts = manifest.TryGetProperty("measured_facts", out var measured) && measured.TryGetProperty("facts", out var f) ? f.EnumerateArray().ToArray() : [];
                var count = facts.FirstOrDefault(f => f.GetProperty("id").GetString() == "assembly.round_through_bore_count");
                if (count.ValueKind != JsonValueKind.Object) results.Add(new(goal.Key, "unverified", "measurement_unavailable", "圆形通孔测量超出范围或尚不可用。"));
                else
                {
                    // A count goal compares the single count fact. A diameter goal compares every
                    // fact of kind "round_through_bore_diameter".
                    var observed = goal.Measure == "round_through_bore_count"
                        ? [count.GetProperty("value").GetDouble()]
                        : facts.Where(f => f.GetProperty("kind").GetString() == "round_through_bore_diameter").Select(f => f.GetProperty("value").GetDouble()).ToArray();
                    // Every observed value must lie within 0.02 of the goal; for a goal of 6,
                    // values 6.015 and 5.99 pass. A count fact with no diameter facts leaves the
                    // list empty, so a diameter goal is violated.
                    var ok = observed.Length > 0 && observed.All(v => Math.Abs(v - goal.Value) <= 0.02);
                    results.Add(new(goal.Key, ok ? "supported" : "violated", "independent_cylindrical_clearance", ok ? "指定圆形通孔的有界实体贯通测量满足目标。" : "实际圆形贯通孔的数量或直径不满足明确目标。"));
                }
                continue;
            }
            if (goal.Measure is "x" or "y" or "z")
            {
                // "x", "y" and "z" map to indices 0, 1 and 2. bounds_mm[0] is a part's minimum
                // corner and bounds_mm[1] its maximum.
                var axis = "xyz".IndexOf(goal.Measure, StringComparison.Ordinal); var parts = manifest.GetProperty("parts").EnumerateArray().ToArray();
                // Overall extent is the largest maximum minus the smallest minimum over all parts;
                // x ranges [-10, 5] and [0, 30] give 30 - (-10) = 40. An empty "parts" array makes
                // Max throw.
                var extent = parts.Max(p => p.GetProperty("bounds_mm")[1][axis].GetDouble()) - parts.Min(p => p.GetProperty("bounds_mm")[0][axis].GetDouble());
                var ok = Math.Abs(extent - goal.Value) <= 0.02;
                results.Add(new(goal.Key, ok ? "supported" : "violated", "independent_assembly_extent", $"整体 {goal.Measure} 尺寸 {extent:G6} mm；用户目标 {goal.Value:G6} mm。"));
                continue;
            }
            // Goals that are neither measured nor extent goals can only be judged through a
            // parameter binding.
            if (goal.Parameter is null) { results.Add(new(goal.Key, "unverified", "unbound", "目标尚无可靠几何绑定。")); continue; }
            var parameter2 = source.Parameters.SingleOrDefault(p => p.Id == goal.Parameter);
            if (parameter2 is null) { results.Add(new(goal.Key, "unverified", "binding_missing", "参数已整理，原用户值的对应关系需要核对。")); continue; }
            if (parameter2.Unit != goal.Unit || parameter2.Value != goal.Value) { results.Add(new(goal.Key, "violated", "explicit_parameter_value", "候选没有保持用户明确指定的参数值。")); continue; }
            // A kept value is never enough for "supported". A changed parameter with a recorded
            // effect gets a note on that geometry state, and anything else is "value_only".
            var changed = context.ChangedParameters.Contains(goal.Parameter!, StringComparer.Ordinal);
            if (changed && manifest.TryGetProperty("parameter_effects", out var effects) && effects.TryGetProperty(goal.Parameter!, out var effect))
            {
                var geometry = effect.GetProperty("state").GetString();
                results.Add(new(goal.Key, "unverified", "bounded_geometry_difference", geometry == "no_effect" ? "本次组合中单项回退未改变几何；不能据此判断联动目标失败，请查看候选。" : geometry == "effect" ? "已测到该项改变了几何，但对应局部目标尚未核验，需结合模型判断。" : "该项几何作用未能在预算内独立确认。"));
            }
            else results.Add(new(goal.Key, "unverified", "value_only", "明确数值已保持，其实际几何作用尚未独立核验。"));
        }
        // With no goals at all, one placeholder keeps the assessment non-empty.
        if (results.Count == 0) results.Add(new("design", "unverified", "unbound_request", "设计要求保留在用户动作中，尚无可自动核验的重点。"));
        return new(results.ToArray());
    }

    /// <summary>
    /// Re-evaluates the candidate against its new manifest and compares the result with the
    /// assessment stored under "goal_assessment" in the parent manifest. The checks run from
    /// strictest to weakest, and the first that matches decides.
    /// </summary>
    public static CadPythonGoalResult RepairProgress(CadPythonSource candidate, JsonElement before, JsonElement after)
    {
        var current = Evaluate(candidate, after);
        // Any current violation rejects the revision before it is compared with the parent.
        if (current.State == "violated") return new("repair", "violated", "goal_conflict", "修订违反明确目标。原稿保留。");
        var previous = before.TryGetProperty("goal_assessment", out var old) ? JsonSerializer.Deserialize<CadPythonGoalAssessment>(old) : null;
        // Progress means at least one key that was violated is now supported, and no key that was
        // supported has lost that state.
        if (previous is not null && previous.Results.Any(p => p.State == "violated" && current.Results.Any(c => c.Key == p.Key && c.State == "supported")) && !previous.Results.Any(p => p.State == "supported" && !current.Results.Any(c => c.Key == p.Key && c.State == "supported")))
            return new("repair", "supported", "resolved_measured_goal", "原目标的实测违反已解决，已确认保持项仍满足。");
        // Losing a confirmed key blocks the goal-based claim even when nothing is violated.
        if (previous is not null && previous.Results.Any(p => p.State == "supported" && !current.Results.Any(c => c.Key == p.Key && c.State == "supported")))
            return new("repair", "unverified", "preserved_goal_unverified", "父稿已确认目标没有完整保持。");
        // Only when goal comparison proves nothing is the native repair check consulted; a null
        // from it falls through to the unverified default.
        var native = CadNativeRepairProgress.ObjectiveProgress(candidate, before, after);
        if (native is not null) return native;
        return new("repair", "unverified", "no_target_progress_proof", "修订可以展示，但尚未证实针对原问题及保持项取得进步，原稿保留。");
    }
}

public static class CadPythonParameterEffect
{
    /// <summary>
    /// Starts from the normal goal assessment of the new build. One violation is added only when
    /// the code is unchanged, the new source has no checkpoint, and the manifest's candidate_mode
    /// is "checkpoint".
    /// </summary>
    public static CadPythonGoalAssessment Evaluate(CadPythonSource before, JsonElement oldManifest, CadPythonSource after, JsonElement manifest)
    {
        var combined = CadPythonGoals.Evaluate(after, manifest);
        if (before.Code != after.Code || after.Checkpoint is not null) return combined;
        if (manifest.GetProperty("candidate_mode").GetString() != "checkpoint") return combined;
        // The previously verified artifact does not prove that this identical-source rebuild completed.
        return new(combined.Results.Append(new("execution", "violated", "terminated_execution", "本次同源码重建在检查点后终止，未完成本次修改；原稿保留。")).ToArray());
    }
}

public static class CadPythonQualification
{
    /// <summary>
    /// Part of both the adoption identity and the stored adoption record, so a different value
    /// makes every earlier adoption fail to match.
    /// </summary>
    public const string Policy = "native-actions-v43-3";

    /// <summary>
    /// Each check returns at its first failure: manifest and source validity, safety findings,
    /// violated goals, a printer safety rule, the printer region, then the ready or adopted
    /// outcome. Only the exception types in the catch filter become the invalid-artifact decision;
    /// any other exception propagates.
    /// </summary>
    public static CadPythonDecision Evaluate(CadPythonSource source, JsonElement manifest, CadDesignPrinter? printer)
    {
        try
        {
            CadPythonArtifactManifest.Validate(source, manifest, manifest.GetProperty("runtime_fingerprint").GetString());
            var qualification = manifest.GetProperty("qualification");
            if (!Flag(qualification, "source_verified") || !Flag(qualification, "geometry_checked"))
                return new(false, false, false, "safety", "来源或独立几何尚未核实。");
            if (manifest.TryGetProperty("execution_findings", out var findings) && findings.EnumerateArray().Any(f => f.GetProperty("category").GetString() == "safety"))
                return new(true, false, false, "safety", "执行触及安全或资源限制；当前成果仅供查看和保存。");
            var goals = CadPythonGoals.Evaluate(source, manifest);
            if (goals.State == "violated")
                return new(true, false, false, "design_error", string.Join("；", goals.Results.Where(r => r.State == "violated").Select(r => r.Message)));
            // When "visual_review" is absent, visualReview stays a default element, which fails
            // the String checks below.
            qualification.TryGetProperty("visual_review", out var visualReview);
            if (printer?.HasApprovedSafetyRule != true)
                return new(true, false, false, "device", "请选择具有有效安全范围的当前设备。");
            try { RequireRegion(manifest, printer); }
            catch (InvalidDataException) { return new(true, false, false, "device", "超出当前设备允许区域；可查看和保存，不能按当前设备准备打印。"); }
            // A review counts only if it was recorded against the current source hash and the
            // recorded image hash is well formed.
            var visualReviewable = qualification.TryGetProperty("review_source_hash", out var reviewedSource)
                && reviewedSource.GetString() == manifest.GetProperty("source_hash").GetString()
                && qualification.TryGetProperty("review_image_sha256", out var reviewHash)
                && CadCanonicalJson.IsHash(reviewHash.GetString());
            // Ready also requires fully supported goals and a "complete" candidate mode.
            var reviewed = goals.State == "supported" && manifest.GetProperty("candidate_mode").GetString() == "complete" && visualReviewable
                && visualReview.ValueKind == JsonValueKind.String && visualReview.GetString() == "reviewed";
            // The identity is recomputed here, so a change in source, execution fingerprint,
            // artifacts, goals or printer invalidates a stored adoption.
            var adopted = qualification.TryGetProperty("user_adoption", out var adoption)
                && adoption.GetProperty("policy").GetString() == Policy
                && adoption.GetProperty("identity").GetString() == AdoptionIdentity(source, manifest, printer)
                && adoption.GetProperty("action").GetString() == "adopt_for_trial";
            return new(true, reviewed || adopted, !reviewed && !adopted, adopted ? "adopted" : reviewed ? "ready" : "unverified", adopted ? "已由用户采用当版模型试制；实物适配与使用性能未自动验证。" : reviewed ? "实体、来源和当前设备条件满足；可继续准备试制，实物适配仍需验证。" : visualReview.ValueKind == JsonValueKind.String && visualReview.GetString() == "issues" ? "图片意见提出设计疑问，尚未由几何事实证实。请核对模型；可修订，或明确采用当前版本试制。" : "实体与设备条件满足；部分外观或实物适配未自动核验，可明确采用当前版本继续试制。");
        }
        catch (Exception ex) when (ex is InvalidDataException or KeyNotFoundException or InvalidOperationException or FormatException) { return new(false, false, false, "safety", "源码、产物身份或实际几何无效，不能采用或准备打印。"); }
    }

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 does not.
    /// </summary>
    private static bool Flag(JsonElement value, string name) => value.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.True;
    /// <summary>
    /// The adoption timestamp is not hashed, so re-adopting the same inputs gives the same
    /// identity.
    /// </summary>
    private static string AdoptionIdentity(CadPythonSource source, JsonElement manifest, CadDesignPrinter printer) =>
        CadCanonicalJson.Hash("native-adoption", new { policy = Policy, source = source.InputHash(), fingerprint = manifest.GetProperty("execution_fingerprint"), artifacts = manifest.GetProperty("artifacts"), goals = CadPythonGoalContext.Read(manifest), printer });
    public static JsonElement Adopt(CadPythonSource source, JsonElement manifest, CadDesignPrinter printer)
    {
        // Adoption is allowed only when the full qualification permits it, so a failing check
        // raises instead of writing a record.
        if (!Evaluate(source, manifest, printer).CanAdopt) throw new InvalidDataException("CURRENT_VERSION_CANNOT_BE_ADOPTED");
        var draft = System.Text.Json.Nodes.JsonNode.Parse(manifest.GetRawText())!;
        // The manifest is copied into a mutable node, and the user_adoption record is added or
        // replaced under qualification.
        draft["qualification"]!["user_adoption"] = System.Text.Json.Nodes.JsonNode.Parse(JsonSerializer.Serialize(new { policy = Policy, identity = AdoptionIdentity(source, manifest, printer), action = "adopt_for_trial", at = DateTimeOffset.UtcNow }));
        return JsonSerializer.Deserialize<JsonElement>(draft.ToJsonString());
    }
    /// <summary>
    /// X and Y must lie centred on the origin, and Z between 0 and the allowed height. An allowed X
    /// of 200 gives -100 to 100, and -100.01 still passes.
    /// </summary>
    public static void RequireRegion(JsonElement manifest, CadDesignPrinter printer)
    {
        printer.Validate();
        // The 0.01 mm tolerance only permits measurement/extraction roundoff; it is not a design clearance.
        string[] axes = ["x", "y", "z"];
        foreach (var part in manifest.GetProperty("parts").EnumerateArray())
        {
            var bounds = part.GetProperty("bounds_mm");
            for (var axis = 0; axis < 3; axis++)
            {
                var min = axis == 2 ? 0d : -printer.AllowedDimension(axes[axis]) / 2;
                var max = axis == 2 ? printer.AllowedDimension("z") : -min;
                if (bounds[0][axis].GetDouble() < min - 0.01 || bounds[1][axis].GetDouble() > max + 0.01)
                    throw new InvalidDataException("PRINTER_BOUNDING_BOX_OUTSIDE_ALLOWED_REGION");
            }
        }
    }
    /// <summary>
    /// Unlike Evaluate, Prepare records an out-of-region result as printer_compatible false instead
    /// of refusing. It still throws if the manifest fails validation.
    /// </summary>
    public static JsonElement Prepare(CadPythonSource source, JsonElement manifest, CadDesignPrinter printer)
    {
        CadPythonArtifactManifest.Validate(source, manifest, manifest.GetProperty("runtime_fingerprint").GetString());
        var compatible = true;
        try { RequireRegion(manifest, printer); } catch (InvalidDataException) { compatible = false; }
        var mutable = System.Text.Json.Nodes.JsonNode.Parse(manifest.GetRawText())!;
        var qualification = mutable["qualification"]!;
        qualification["printer_compatible"] = compatible;
        qualification["printer_hash"] = CadCanonicalJson.Hash("draft-printer", printer);
        var issues = qualification["issues"]!.AsArray();
        // The loop walks backwards so RemoveAt does not skip entries. Clearing old "printer:"
        // issues keeps repeated Prepare calls from piling up duplicates.
        for (var i = issues.Count - 1; i >= 0; i--) if (issues[i]!.GetValue<string>().StartsWith("printer:", StringComparison.Ordinal)) issues.RemoveAt(i);
        if (!compatible) issues.Add("printer: outside_or_unverified");
        return JsonSerializer.Deserialize<JsonElement>(mutable.ToJsonString());
    }
    public static bool CanPreparePrint(CadPythonSource source, JsonElement manifest, CadDesignPrinter printer) => Evaluate(source, manifest, printer).CanPreparePrint;
}
