/*
 * Models a CAD design intent as a versioned list of requirements, each tying a description and a
 * source quote to the ids of parameters, parts, operations, checks and constraints in an
 * operations graph JSON. Parse checks the exact shape of the raw objects before deserializing.
 * Validate is the strict path: it throws InvalidDataException with a code on the first failing
 * rule and demands that the requirements together cover the graph. ValidateDraft applies similar
 * rules but gathers issue strings, and it also works out which requirement supplies each
 * parameter's value. ReconfirmationReasons compares an accepted graph with a candidate and lists
 * what changed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Deserialization rejects any JSON property that maps to no member, so an unknown key fails
/// instead of being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadDesignIntent(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("requirements")] CadIntentRequirement[] Requirements)
{
    /// <summary>
    /// One lowercase letter followed by up to 47 lowercase letters, digits or underscores, so ids
    /// are 1 to 48 characters long; "wall_1" passes, while "Wall" and "1wall" fail.
    /// </summary>
    private static readonly Regex Identifier = new("^[a-z][a-z0-9_]{0,47}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// In Validate, both Description and SourceText of a printer_context requirement must equal
    /// this exact text.
    /// </summary>
    public const string PrinterRequirementText = "符合本次冻结设备允许打印区域";

    /// <summary>
    /// Hashes this record through CadCanonicalJson under the design-intent-v1 tag.
    /// </summary>
    public string Hash() => CadCanonicalJson.Hash("design-intent-v1", this);

    /// <summary>
    /// Checks the raw shape first: the top level must have exactly schema_version and requirements,
    /// and each requirement must have exactly the field set for its version. A missing or extra key
    /// therefore throws DESIGN_INTENT_INVALID here rather than deserializing to a default.
    /// </summary>
    public static CadDesignIntent Parse(JsonElement json)
    {
        // Requires an object whose property names match fields exactly. The count check catches
        // repeated property names, which the set comparison alone would merge; for example {a, a}
        // checked against [a] fails because 2 != 1.
        void Shape(JsonElement value, string[] fields)
        {
            if (value.ValueKind != JsonValueKind.Object ||
                value.EnumerateObject().Count() != fields.Length ||
                !value.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.Ordinal).SetEquals(fields))
            {
                throw new InvalidDataException("DESIGN_INTENT_INVALID");
            }
        }
        Shape(json, ["schema_version", "requirements"]);
        // Requirements must be an array before enumeration, because EnumerateArray on any other
        // kind throws a different exception type.
        if (json.GetProperty("requirements").ValueKind != JsonValueKind.Array) throw new InvalidDataException("DESIGN_INTENT_INVALID");
        // Version 2 requirements must also carry value_parameters, and every other version uses
        // the ten-field set. GetInt32 throws if schema_version is not an integer that fits in an
        // int.
        foreach (var f in json.GetProperty("requirements").EnumerateArray())
            Shape(f, json.GetProperty("schema_version").GetInt32() == 2
                ? ["requirement_id", "description", "source_text", "verification",
                   "parameters", "parts", "operations", "checks", "constraints",
                   "source_kind", "value_parameters"]
                : ["requirement_id", "description", "source_text", "verification",
                   "parameters", "parts", "operations", "checks", "constraints",
                   "source_kind"]);
        // Turns a null deserialization result into the same error code used for shape failures.
        return JsonSerializer.Deserialize<CadDesignIntent>(json) ?? throw new InvalidDataException("DESIGN_INTENT_INVALID");
    }

    /// <summary>
    /// Strict check against a finished graph that accepts only schema version 1. When userMessages
    /// is null, the conversation-dependent rules are skipped: the quote must appear in a message, a
    /// printer must be given, and the baseline must be preserved.
    /// </summary>
    public void Validate(JsonElement graph, IReadOnlyList<string>? userMessages = null,
        JsonElement? existingGraph = null, CadDesignPrinter? printer = null)
    {
        CadOperationsGraphValidator.Validate(graph);
        // Requires 1 to 64 requirements. An empty list fails here, whereas ValidateDraft accepts
        // it.
        if (SchemaVersion != 1 || Requirements == null || Requirements.Length is < 1 or > 64) throw new InvalidDataException("DESIGN_INTENT_INVALID");
        // Parameter ids are the keys of the graph's parameters object, while the other id sets are
        // read from arrays by their id field.
        var parameters = graph.GetProperty("parameters").EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal);
        HashSet<string> Ids(JsonElement on, string array, string key) =>
            on.GetProperty(array).EnumerateArray().Select(x => x.GetProperty(key).GetString()!).ToHashSet(StringComparer.Ordinal);
        var parts = Ids(graph, "parts", "part_id");
        var operations = Ids(graph, "operations", "id");
        var checks = Ids(graph, "checks", "id");
        var constraints = Ids(graph, "constraints", "id");
        // Each covered set collects the ids that requirements reference, and the sets are compared
        // with the graph's full sets after the loop. Operations have no covered set, so an
        // operation may go unreferenced.
        var requirementIds = new HashSet<string>(StringComparer.Ordinal);
        var printerRequirement = false;
        var covered = new HashSet<string>(StringComparer.Ordinal);
        var coveredParts = new HashSet<string>(StringComparer.Ordinal);
        var coveredChecks = new HashSet<string>(StringComparer.Ordinal);
        var coveredConstraints = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in Requirements)
        {
            // Ids must be unique across requirements because Add returns false on a repeat.
            // Description and SourceText must be non-blank and at most 1000 characters.
            if (r == null || r.Id == null || !Identifier.IsMatch(r.Id) || !requirementIds.Add(r.Id) ||
                string.IsNullOrWhiteSpace(r.Description) || r.Description.Length > 1000 ||
                string.IsNullOrWhiteSpace(r.SourceText) || r.SourceText.Length > 1000 ||
                r.Verification is not ("automated" or "manual") ||
                r.SourceKind is not ("user_text" or "existing_model" or "printer_context" or "design_default"))
                throw new InvalidDataException("DESIGN_REQUIREMENT_INVALID");
            // A user_text quote must appear verbatim, compared by ordinal, inside at least one
            // user message.
            if (userMessages != null && r.SourceKind == "user_text" && !userMessages.Any(text => text.Contains(r.SourceText, StringComparison.Ordinal)))
                throw new InvalidDataException("DESIGN_REQUIREMENT_SOURCE_MISSING");
            // CheckRefs runs before the source-kind branches, so it throws on null lists. This
            // lets the printer branch read Length safely.
            CheckRefs(r.Parameters, parameters, covered);
            CheckRefs(r.Parts, parts, coveredParts);
            CheckRefs(r.Operations, operations, null);
            CheckRefs(r.Checks, checks, coveredChecks);
            CheckRefs(r.Constraints, constraints, coveredConstraints);
            // Design defaults are checked by CadDesignDefaults, which receives the whole intent
            // and both graphs.
            if (r.SourceKind == "design_default")
                CadDesignDefaults.Validate(r, this, graph, existingGraph);
            if (r.SourceKind == "printer_context")
            {
                // Only one printer_context requirement is allowed. It must use the fixed text in
                // both fields, be automated, and reference nothing at all.
                if (printerRequirement ||
                    r.Description != PrinterRequirementText ||
                    r.SourceText != PrinterRequirementText ||
                    r.Verification != "automated" ||
                    r.Parameters.Length + r.Parts.Length + r.Operations.Length +
                    r.Checks.Length + r.Constraints.Length != 0)
                    throw new InvalidDataException("DESIGN_REQUIREMENT_PRINTER_INVALID");
                printerRequirement = true;
                // The printer object is demanded and validated only when messages are supplied;
                // otherwise the requirement passes on its shape alone.
                if (userMessages != null)
                {
                    if (printer == null) throw new InvalidDataException("DESIGN_REQUIREMENT_PRINTER_MISSING");
                    printer.Validate();
                }
                // Skips the check rules below, so a printer requirement counts as automated even
                // though it has no check or constraint.
                continue;
            }
            // An automated requirement needs at least one check or constraint, and a manual one
            // must have none.
            if (r.Verification == "automated" && r.Checks.Length + r.Constraints.Length == 0) throw new InvalidDataException("DESIGN_REQUIREMENT_CHECK_MISSING");
            if (r.Verification == "manual" && r.Checks.Length + r.Constraints.Length != 0) throw new InvalidDataException("DESIGN_REQUIREMENT_MANUAL_CHECK");
            // The part_id of every referenced check must be among the requirement's parts. For
            // example, check c1 on part lid with Parts [base] throws PART_MISMATCH.
            foreach (var check in graph.GetProperty("checks").EnumerateArray().Where(c => r.Checks.Contains(c.GetProperty("id").GetString()!)))
                if (!r.Parts.Contains(check.GetProperty("part_id").GetString()!)) throw new InvalidDataException("DESIGN_REQUIREMENT_PART_MISMATCH");
            if (userMessages != null && r.SourceKind == "existing_model")
            {
                // Preservation needs the baseline graph and the fixed preservation quote as
                // SourceText.
                if (existingGraph is not { } baseline || r.SourceText != "保留已有模型")
                    throw new InvalidDataException("DESIGN_REQUIREMENT_BASELINE_MISSING");
                ValidatePreservedRequirement(r, baseline, graph);
            }
        }
        // Every parameter, part, check and constraint in the graph must be referenced by at least
        // one requirement. Printer requirements add nothing to coverage because their lists are
        // empty.
        if (!parameters.SetEquals(covered) || !parts.SetEquals(coveredParts) || !checks.SetEquals(coveredChecks) || !constraints.SetEquals(coveredConstraints))
            throw new InvalidDataException("DESIGN_REQUIREMENT_COVERAGE_MISSING");
    }

    /// <summary>
    /// Lenient counterpart of Validate that reports intent problems as issue strings instead of
    /// throwing; the graph validator still runs first. It accepts version 1 or 2 and an empty
    /// requirement list.
    /// </summary>
    public string[] ValidateDraft(JsonElement graph, IReadOnlyList<string>? userMessages = null,
        JsonElement? existingGraph = null)
    {
        CadOperationsGraphValidator.Validate(graph);
        // A wrong version or more than 64 requirements short-circuits to a single issue.
        if (SchemaVersion is not 1 and not 2 || Requirements == null || Requirements.Length > 64)
            return ["intent: invalid_or_unverified"];
        var issues = new List<string>();
        var parameters = graph.GetProperty("parameters").EnumerateObject()
            .Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        // Maps each parameter to the source kind that claimed its value. A second claim is
        // reported as a conflict, and any parameter left unclaimed is reported after the loop.
        var verifiedValueSources = new Dictionary<string, string>(StringComparer.Ordinal);
        var requirementIds = new HashSet<string>(StringComparer.Ordinal);
        var identifiers = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Builds the id set of each graph array, keyed by array name, for the reference lookups
        // below.
        foreach (var (array, key) in new[] { ("parts", "part_id"), ("operations", "id"), ("checks", "id"), ("constraints", "id") })
            identifiers[array] = graph.GetProperty(array).EnumerateArray()
                .Select(x => x.GetProperty(key).GetString()!).ToHashSet(StringComparer.Ordinal);
        foreach (var requirement in Requirements)
        {
            // Null lists would make the later scans throw, so such a requirement is reported and
            // skipped.
            if (requirement == null || requirement.Parameters == null || requirement.Parts == null ||
                requirement.Operations == null || requirement.Checks == null || requirement.Constraints == null)
            { issues.Add("intent: invalid_requirement"); continue; }
            if (requirement.Id == null || !Identifier.IsMatch(requirement.Id) ||
                !requirementIds.Add(requirement.Id) || string.IsNullOrWhiteSpace(requirement.Description) ||
                requirement.Description.Length > 1000 || string.IsNullOrWhiteSpace(requirement.SourceText) ||
                requirement.SourceText.Length > 1000 ||
                requirement.Verification is not ("automated" or "manual"))
            { issues.Add("intent: invalid_requirement_identity_or_verification"); continue; }
            // ValueParameters is optional, so a null list is treated as empty for the size and
            // duplicate scan.
            var allReferences = new[] {
                requirement.Parameters, requirement.Parts, requirement.Operations,
                requirement.Checks, requirement.Constraints,
                requirement.ValueParameters ?? Array.Empty<string>() };
            // This issue does not skip the requirement; checking goes on with the same lists.
            if (allReferences.Any(refs => refs.Length > 128 || refs.Any(id => id == null) ||
                refs.Distinct(StringComparer.Ordinal).Count() != refs.Length))
                issues.Add("intent." + requirement.Id + ": duplicate_or_invalid_references");
            // An unknown source kind skips every later check, because the rules below depend on
            // the kind.
            if (requirement.SourceKind is not ("user_text" or "existing_model" or "printer_context" or "design_default"))
                { issues.Add("intent." + requirement.Id + ": source_kind_unverified"); continue; }
            if (requirement.Parameters.Any(p => !parameters.Contains(p)) ||
                new[] { ("parts", requirement.Parts), ("operations", requirement.Operations),
                    ("checks", requirement.Checks), ("constraints", requirement.Constraints) }
                .Any(group => group.Item2.Any(id => !identifiers[group.Item1].Contains(id))))
                issues.Add("intent." + requirement.Id + ": reference_unverified");
            // Applies the same quote rule as Validate but reports an issue instead of throwing.
            if (requirement.SourceKind == "user_text" && userMessages != null &&
                (string.IsNullOrWhiteSpace(requirement.SourceText) ||
                 !userMessages.Any(x => x.Contains(requirement.SourceText, StringComparison.Ordinal))))
                issues.Add("intent." + requirement.Id + ": source_unverified");
            // Decides which parameters this requirement claims as value author. It uses explicit
            // ValueParameters if present; otherwise a design_default claims all its Parameters and
            // any other kind claims none. For example, a version 1 user_text requirement claims
            // nothing, so its parameters stay unclaimed.
            var valueParameters = requirement.ValueParameters ??
                (requirement.SourceKind == "design_default"
                    ? requirement.Parameters : Array.Empty<string>());
            // Version 2 must state value roles explicitly. The fallback above is still used, so
            // the remaining checks continue.
            if (SchemaVersion == 2 && requirement.ValueParameters == null)
                issues.Add("intent." + requirement.Id + ": value_role_unverified");
            foreach (var parameter in valueParameters)
            {
                // A claimed parameter must exist in the graph and also be listed in the
                // requirement's own Parameters.
                if (!parameters.Contains(parameter) || !requirement.Parameters.Contains(
                    parameter, StringComparer.Ordinal))
                    issues.Add("intent." + requirement.Id + ": parameter_unverified");
                else
                {
                    if (verifiedValueSources.TryGetValue(parameter, out _))
                        issues.Add("intent.parameter." + parameter + ": value_source_conflict");
                    // A printer claim is reported and never recorded, so the parameter is also
                    // reported as unclaimed unless another requirement claims it.
                    if (requirement.SourceKind == "printer_context")
                        issues.Add("intent." + requirement.Id +
                            ": printer_is_not_value_author");
                    else
                    {
                        if (requirement.SourceKind == "user_text" && userMessages != null)
                        {
                            // The parameter's value must appear in the quote. Every signed decimal
                            // in SourceText is parsed with the invariant culture and compared
                            // within 1e-9; for example, value 80 matches a quote containing "120 x
                            // 80". Only after that does the role check run.
                            var quotedValue = graph.GetProperty("parameters").GetProperty(parameter)
                                .GetProperty("value").GetDouble();
                            if (!Regex.Matches(requirement.SourceText ?? "",
                                @"[-+]?\d+(?:\.\d+)?").Any(match => double.TryParse(match.Value,
                                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                                out var source) && Math.Abs(source - quotedValue) < 1e-9))
                                issues.Add("intent." + requirement.Id + ": quoted_value_unverified");
                            else if (!HasVerifiedValueMeaning(requirement.SourceText!, parameter, graph, quotedValue))
                                issues.Add("intent." + requirement.Id + ": value_meaning_unverified");
                        }
                        // A design default must pass the narrow rules of HasVerifiedDefault.
                        if (requirement.SourceKind == "design_default" &&
                            !HasVerifiedDefault(requirement, parameter, graph, userMessages, existingGraph))
                            issues.Add("intent." + requirement.Id + ": default_value_unverified");
                        if (requirement.SourceKind == "existing_model" && userMessages != null)
                        {
                            // An existing_model value must equal the baseline value exactly, and
                            // the parameter must exist in the baseline.
                            if (!(existingGraph is { } baseline &&
                                baseline.GetProperty("parameters").TryGetProperty(parameter, out var before) &&
                                before.GetProperty("value").GetDouble() ==
                                    graph.GetProperty("parameters").GetProperty(parameter).GetProperty("value").GetDouble()))
                                issues.Add("intent." + requirement.Id + ": baseline_value_unverified");
                        }
                        // The claim is recorded even if a check above failed, so the same
                        // parameter is not reported as unclaimed as well.
                        verifiedValueSources[parameter] = requirement.SourceKind;
                    }
                }
            }
            // Every part of an existing_model requirement must exist in the baseline under the
            // same part_id.
            if (requirement.SourceKind == "existing_model" && userMessages != null)
            {
                if (existingGraph is not { } baseline || requirement.Parts.Any(id =>
                    !baseline.GetProperty("parts").EnumerateArray().Any(
                        p => p.GetProperty("part_id").GetString() == id)))
                    issues.Add("intent." + requirement.Id + ": baseline_part_unverified");
            }
        }
        // Version 1 cannot state value roles, so it always gets this issue, even when every other
        // check passes.
        if (SchemaVersion == 1) issues.Add("intent: legacy_value_sources_unverified");
        foreach (var missing in parameters.Except(verifiedValueSources.Keys))
            issues.Add("intent.parameter." + missing + ": value_source_unverified");
        // Removes repeats; for example, two bad parameters in one requirement both add the same
        // parameter_unverified string.
        return issues.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Throws BASELINE_CHANGED unless everything an existing_model requirement references matches
    /// the baseline. This covers the referenced items, the parameters reached through their
    /// expressions, the operations upstream of referenced operations, and whether those operations
    /// still feed the referenced parts.
    /// </summary>
    private static void ValidatePreservedRequirement(
        CadIntentRequirement requirement, JsonElement baseline, JsonElement graph)
    {
        // Compares parsed nodes instead of raw text, so whitespace and property order do not count
        // as changes.
        bool JsonEqual(JsonElement x, JsonElement y)
            => JsonNode.DeepEquals(JsonNode.Parse(x.GetRawText()), JsonNode.Parse(y.GetRawText()));
        // The whole parameter definition must be equal, not just its value.
        void Parameter(string id)
        {
            if (!baseline.GetProperty("parameters").TryGetProperty(id, out var before) ||
                !JsonEqual(before, graph.GetProperty("parameters").GetProperty(id)))
                throw new InvalidDataException("DESIGN_REQUIREMENT_BASELINE_CHANGED");
        }
        // Walks objects and arrays recursively, treating any object with a "parameter" key as a
        // reference. Parameters used inside preserved items must therefore be unchanged too.
        void Expressions(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                if (value.TryGetProperty("parameter", out var p)) Parameter(p.GetString()!);
                foreach (var property in value.EnumerateObject())
                    Expressions(property.Value);
            }
            else if (value.ValueKind == JsonValueKind.Array)
                foreach (var item in value.EnumerateArray())
                    Expressions(item);
        }
        foreach (var id in requirement.Parameters) Parameter(id);
        // Each referenced item must exist in the baseline. Parts are compared only by name, so a
        // part may change its root operation here; other items must be equal in full.
        foreach (var group in new[] {
            ("parts", "part_id", requirement.Parts),
            ("checks", "id", requirement.Checks),
            ("constraints", "id", requirement.Constraints),
            ("operations", "id", requirement.Operations) })
        {
            // ToDictionary throws if an array repeats an id.
            var old = baseline.GetProperty(group.Item1).EnumerateArray()
                .ToDictionary(x => x.GetProperty(group.Item2).GetString()!);
            var current = graph.GetProperty(group.Item1).EnumerateArray()
                .ToDictionary(x => x.GetProperty(group.Item2).GetString()!);
            foreach (var id in group.Item3)
            {
                if (!old.TryGetValue(id, out var before) ||
                    (group.Item1 == "parts"
                        ? before.GetProperty("name").GetString() != current[id].GetProperty("name").GetString()
                        : !JsonEqual(before, current[id])))
                    throw new InvalidDataException("DESIGN_REQUIREMENT_BASELINE_CHANGED");
                Expressions(current[id]);
            }
        }
        var oldOperations = baseline.GetProperty("operations").EnumerateArray()
            .ToDictionary(x => x.GetProperty("id").GetString()!);
        var newOperations = graph.GetProperty("operations").EnumerateArray()
            .ToDictionary(x => x.GetProperty("id").GetString()!);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Every operation reachable through inputs from a referenced one must exist in both graphs
        // and be equal. The visited set checks shared inputs once and stops on cycles.
        void OperationClosure(string id)
        {
            if (!visited.Add(id)) return;
            if (!oldOperations.TryGetValue(id, out var before) ||
                !newOperations.TryGetValue(id, out var current) ||
                !JsonEqual(before, current))
                throw new InvalidDataException("DESIGN_REQUIREMENT_BASELINE_CHANGED");
            Expressions(current);
            foreach (var input in current.GetProperty("inputs").EnumerateArray())
                OperationClosure(input.GetString()!);
        }
        foreach (var id in requirement.Operations) OperationClosure(id);
        // Collects every operation id reachable from the part's root operation. Single throws if
        // the part id is absent or appears twice.
        HashSet<string> Dependencies(JsonElement document, Dictionary<string, JsonElement> operations, string partId)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            void Visit(string id)
            {
                if (!result.Add(id)) return;
                foreach (var input in operations[id].GetProperty("inputs").EnumerateArray())
                    Visit(input.GetString()!);
            }
            var part = document.GetProperty("parts").EnumerateArray()
                .Single(p => p.GetProperty("part_id").GetString() == partId);
            Visit(part.GetProperty("operation_id").GetString()!);
            return result;
        }
        foreach (var partId in requirement.Parts)
        {
            var before = Dependencies(baseline, oldOperations, partId);
            var after = Dependencies(graph, newOperations, partId);
            // A referenced operation that fed the part in the baseline must still feed it. For
            // example, an unchanged op that was under part lid before and is detached after still
            // throws.
            if (requirement.Operations.Any(id => before.Contains(id) && !after.Contains(id)))
                throw new InvalidDataException("DESIGN_REQUIREMENT_BASELINE_CHANGED");
        }
    }

    /// <summary>
    /// Throws on a null list, more than 128 ids, any null or unknown id, or a repeated id. Only
    /// when the list passes are its ids added to the optional covered set.
    /// </summary>
    private static void CheckRefs(string[] refs, HashSet<string> allowed, HashSet<string>? covered)
    {
        if (refs == null || refs.Length > 128 || refs.Any(x => x == null || !allowed.Contains(x)) || refs.Distinct(StringComparer.Ordinal).Count() != refs.Length)
            throw new InvalidDataException("DESIGN_REQUIREMENT_REFERENCE_INVALID");
        covered?.UnionWith(refs);
    }

    /// <summary>
    /// Validates the original strictly, letting that exception escape, and checks the candidate
    /// graph. If the candidate breaks the intent, it returns only "requirement_mapping". Otherwise
    /// it lists the changed sections, part roots and protected operations. Validate runs without
    /// messages here, so conversation rules are skipped.
    /// </summary>
    public IReadOnlyList<string> ReconfirmationReasons(JsonElement original, JsonElement candidate)
    {
        bool Same(JsonElement x, JsonElement y) => System.Text.Json.Nodes.JsonNode.DeepEquals(
            System.Text.Json.Nodes.JsonNode.Parse(x.GetRawText()), System.Text.Json.Nodes.JsonNode.Parse(y.GetRawText()));
        Validate(original);
        CadOperationsGraphValidator.Validate(candidate);
        try { Validate(candidate); }
        catch (InvalidDataException) { return ["requirement_mapping"]; }
        var reasons = new List<string>();
        // Whole sections are compared; instances are compared only here and appear in no
        // requirement.
        foreach (var property in new[] { "parameters", "instances", "checks", "constraints" })
            if (!Same(original.GetProperty(property), candidate.GetProperty(property))) reasons.Add(property);
        // Reduces parts to id and name pairs sorted by id, so reordering is not a change but a
        // rename, addition or removal is.
        JsonElement PartIdentity(JsonElement graph) => JsonSerializer.SerializeToElement(graph.GetProperty("parts").EnumerateArray().Select(p =>
            new { id = p.GetProperty("part_id").GetString()!, name = p.GetProperty("name").GetString()! }).OrderBy(p => p.id, StringComparer.Ordinal));
        if (!Same(PartIdentity(original), PartIdentity(candidate))) reasons.Add("parts");
        var candidateParts = candidate.GetProperty("parts").EnumerateArray().ToDictionary(p => p.GetProperty("part_id").GetString()!);
        // Reports each original part that is missing from the candidate or whose root operation
        // was swapped.
        foreach (var part in original.GetProperty("parts").EnumerateArray())
        {
            var id = part.GetProperty("part_id").GetString()!;
            if (!candidateParts.TryGetValue(id, out var changed) ||
                part.GetProperty("operation_id").GetString() != changed.GetProperty("operation_id").GetString())
                reasons.Add("part_root:" + id);
        }
        var oldOperations = original.GetProperty("operations").EnumerateArray().ToDictionary(x => x.GetProperty("id").GetString()!);
        var newOperations = candidate.GetProperty("operations").EnumerateArray().ToDictionary(x => x.GetProperty("id").GetString()!);
        // Protected operations are the closure, over the original inputs, of every operation
        // referenced by requirements and every original part root.
        var protectedOperations = new HashSet<string>(StringComparer.Ordinal);
        void Protect(string id)
        {
            if (!protectedOperations.Add(id)) return;
            foreach (var input in oldOperations[id].GetProperty("inputs").EnumerateArray()) Protect(input.GetString()!);
        }
        foreach (var id in Requirements.SelectMany(r => r.Operations)) Protect(id);
        foreach (var part in original.GetProperty("parts").EnumerateArray()) Protect(part.GetProperty("operation_id").GetString()!);
        // Reported in ordinal order so the output is stable; a protected operation that is missing
        // or differs in any way is listed.
        foreach (var id in protectedOperations.Order(StringComparer.Ordinal))
            if (!newOperations.TryGetValue(id, out var changed) || !Same(oldOperations[id], changed)) reasons.Add("operation:" + id);
        return reasons;
    }

    /// <summary>
    /// Accepts a design default only for three fixed SourceText keys, a value of exactly 2 in mm,
    /// and a label from the key's allowed list.
    /// </summary>
    private bool HasVerifiedDefault(CadIntentRequirement requirement, string parameter, JsonElement graph,
        IReadOnlyList<string>? messages, JsonElement? baseline)
    {
        var definition = graph.GetProperty("parameters").GetProperty(parameter);
        var labels = requirement.SourceText switch
        {
            "unspecified_wall_thickness" => new[] { "外壁厚度", "壁厚" },
            "unspecified_bottom_thickness" => new[] { "底板厚度", "底厚" },
            "unspecified_divider_thickness" => new[] { "隔板厚度", "隔板厚" },
            _ => Array.Empty<string>()
        };
        if (labels.Length == 0 ||
            definition.GetProperty("unit").GetString() != "mm" ||
            definition.GetProperty("value").GetDouble() != 2 ||
            !labels.Contains(definition.GetProperty("label").GetString(), StringComparer.Ordinal))
            return false;
        bool IsParameter(JsonElement expression) =>
            expression.ValueKind == JsonValueKind.Object &&
            expression.TryGetProperty("parameter", out var reference) && reference.GetString() == parameter;
        // Matches a sub whose second argument is a mul containing both the parameter and the
        // literal 2, for example {op: sub, args: [outer, {op: mul, args: [2, {parameter: t}]}]}.
        bool IsInset(JsonElement expression)
        {
            if (expression.ValueKind != JsonValueKind.Object ||
                !expression.TryGetProperty("op", out var op) || op.GetString() != "sub")
                return false;
            var factor = expression.GetProperty("args")[1];
            return factor.ValueKind == JsonValueKind.Object &&
                factor.TryGetProperty("op", out var inner) && inner.GetString() == "mul" &&
                factor.GetProperty("args").EnumerateArray().Any(IsParameter) &&
                factor.GetProperty("args").EnumerateArray().Any(
                    number => number.ValueKind == JsonValueKind.Number && number.GetDouble() == 2);
        }
        // Only operations reachable from part roots count, so an unused operation cannot justify a
        // default.
        var operations = ContributingOperations(graph);
        // Each key needs its own use: wall thickness must inset both width and depth of a box,
        // bottom thickness must be the z translation of a transform, and divider thickness must be
        // a box width or depth.
        var used = requirement.SourceText switch
        {
            "unspecified_wall_thickness" => operations.Any(node =>
                node.GetProperty("type").GetString() == "box" &&
                IsInset(node.GetProperty("params").GetProperty("width")) &&
                IsInset(node.GetProperty("params").GetProperty("depth"))),
            "unspecified_bottom_thickness" => operations.Any(node =>
                node.GetProperty("type").GetString() == "transform" &&
                IsParameter(node.GetProperty("params").GetProperty("translation")[2])),
            "unspecified_divider_thickness" => operations.Any(node =>
                node.GetProperty("type").GetString() == "box" &&
                (IsParameter(node.GetProperty("params").GetProperty("width")) ||
                 IsParameter(node.GetProperty("params").GetProperty("depth")))),
            _ => false
        };
        if (!used) return false;
        // A default must not change the value the baseline already had.
        if (baseline is { } previous &&
            previous.GetProperty("parameters").TryGetProperty(parameter, out var before) &&
            before.GetProperty("value").GetDouble() != definition.GetProperty("value").GetDouble())
            return false;
        // Fails if any user_text requirement claims the same parameter.
        if (Requirements.Any(other => other.SourceKind == "user_text" &&
            (other.ValueParameters ?? Array.Empty<string>()).Contains(parameter, StringComparer.Ordinal)))
            return false;
        // Needs messages, and no message may state a thickness followed by a digit; null messages
        // always return false.
        return messages != null && !messages.Any(message => Regex.IsMatch(message,
            @"(?:壁厚|底厚|底板厚|隔板厚|wall\s*thickness|bottom\s*thickness|divider\s*thickness)度?\s*(?:为|是|采用|=|is)?\s*\d",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
    }

    /// <summary>
    /// Infers how the parameter is used in the geometry, requires a single role, then looks for the
    /// value next to a matching dimension triple or label in the quote.
    /// </summary>
    private static bool HasVerifiedValueMeaning(string quote, string parameter, JsonElement graph, double value)
    {
        bool IsParameter(JsonElement expression) =>
            expression.ValueKind == JsonValueKind.Object &&
            expression.TryGetProperty("parameter", out var reference) && reference.GetString() == parameter;
        bool References(JsonElement expression) =>
            expression.ValueKind == JsonValueKind.Object &&
                (IsParameter(expression) || expression.EnumerateObject().Any(p => References(p.Value))) ||
            expression.ValueKind == JsonValueKind.Array && expression.EnumerateArray().Any(References);
        bool SameValue(string text) =>
            double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var number) &&
            Math.Abs(number - value) < 1e-9;
        var roles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in ContributingOperations(graph))
        {
            var type = node.GetProperty("type").GetString();
            var parameters = node.GetProperty("params");
            // Box width, depth and height give the roles x, y and z only when the field is the
            // bare parameter.
            if (type == "box")
                foreach (var (property, axis) in new[] { ("width", "x"), ("depth", "y"), ("height", "z") })
                    if (IsParameter(parameters.GetProperty(property))) roles.Add(axis);
            // Any reference anywhere inside a translation, even one nested in an expression, gives
            // the offset role.
            if (type == "transform" && parameters.GetProperty("translation").EnumerateArray().Any(References))
                roles.Add("offset");
            // A bare radius gives radius; radius written as the parameter divided by the literal 2
            // gives diameter.
            if (type == "cylinder")
            {
                var radius = parameters.GetProperty("radius");
                if (IsParameter(radius))
                    roles.Add("radius");
                else if (radius.ValueKind == JsonValueKind.Object &&
                    radius.TryGetProperty("op", out var op) && op.GetString() == "div" &&
                    IsParameter(radius.GetProperty("args")[0]) &&
                    radius.GetProperty("args")[1].ValueKind == JsonValueKind.Number &&
                    radius.GetProperty("args")[1].GetDouble() == 2)
                    roles.Add("diameter");
            }
        }
        // Without a geometric role the result is false, even if dimension checks mention the
        // parameter.
        if (roles.Count == 0) return false;
        // Dimension checks whose expected value is the parameter add their axis as a role.
        foreach (var check in graph.GetProperty("checks").EnumerateArray())
            if (check.GetProperty("type").GetString() == "dimension" &&
                check.GetProperty("expected").ValueKind == JsonValueKind.Object &&
                check.GetProperty("expected").TryGetProperty("parameter", out var expected) &&
                expected.GetString() == parameter)
                roles.Add(check.GetProperty("axis").GetString()!);
        // Exactly one role must remain. Box width plus a dimension check on axis x leaves only x,
        // while box width plus box height gives two roles and fails.
        if (roles.Count != 1) return false;
        var role = roles.Single();
        // For axis roles, "120x80x40" style triples are tried first; role y with value 80 matches
        // the middle group.
        if (role is "x" or "y" or "z")
            foreach (Match match in Regex.Matches(quote,
                @"(?<x>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<y>\d+(?:\.\d+)?)(?:\s*[×xX*]\s*(?<z>\d+(?:\.\d+)?))?"))
                if (match.Groups[role].Success && SameValue(match.Groups[role].Value)) return true;
        // Label alternatives per role; the fallback "(?!)" never matches.
        var labels = role switch
        {
            "x" => "长度|长|width_x|length",
            "y" => "宽度|宽|深度|深|depth|width",
            "z" => "高度|高|板厚|厚度|height|thickness",
            "diameter" => "直径|diameter",
            "radius" => "半径|radius",
            "thickness" => "壁厚|底厚|底板厚|隔板厚|厚度|thickness",
            "offset" => "距[^0-9]{0,20}(?:边|edge)|边距|offset",
            _ => "(?!)"
        };
        // Matches a label, an optional connector word or "=", then a number, and accepts it if any
        // captured number equals the value.
        return Regex.Matches(quote, "(?:" + labels + @")\s*(?:为|是|都为|均为|=)?\s*(?<value>\d+(?:\.\d+)?)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Any(match => SameValue(match.Groups["value"].Value));
    }

    /// <summary>
    /// Returns the operations reachable from any part's root through inputs, each once, in visit
    /// order. The lookup throws on an input id that is not in the graph.
    /// </summary>
    private static JsonElement[] ContributingOperations(JsonElement graph)
    {
        var nodes = graph.GetProperty("operations").EnumerateArray()
            .ToDictionary(node => node.GetProperty("id").GetString()!);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        void Visit(string id)
        {
            if (!visited.Add(id)) return;
            foreach (var input in nodes[id].GetProperty("inputs").EnumerateArray())
                Visit(input.GetString()!);
        }
        foreach (var part in graph.GetProperty("parts").EnumerateArray())
            Visit(part.GetProperty("operation_id").GetString()!);
        return visited.Select(id => nodes[id]).ToArray();
    }
}
