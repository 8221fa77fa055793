/*
 * Checks and runs a plan of B-rep tool calls that arrives as JSON text. The static schemas
 * describe the plan shape for successive versions, each built by copying the one before and adding
 * fields, so their declaration order matters. Parse caps the size, rejects repeated keys,
 * deserializes with unknown members disallowed, then calls Validate. Validate decides which
 * combination of actions, clarification, reference, rollback and view output a plan may carry.
 * ExecuteAsync re-parses the plan and sends each action to the workspace in order, passing along
 * the model fingerprint and edge selections, and stops at the first failed action.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// The optional members are left out of serialized JSON when null; PlanVersion falls back to 1 when
/// the JSON omits it.
/// </summary>
public sealed record DesktopCadBrepToolPlan(
    string Catalog,
    string SourceFingerprint,
    IReadOnlyList<DesktopCadBrepPlannedTool> Actions,
    int PlanVersion = 1,
    string? Clarification = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Completion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Assumptions = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? ReferenceRequest = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DesktopCadBrepRollbackRequest? RollbackTo = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<DesktopCadBrepViewRequest>? ViewRequest = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<DesktopCadBrepVisualFinding>? VisualFindings = null)
{
    /// <summary>
    /// Web defaults match camelCase names case-insensitively. Unknown members are rejected,
    /// constructor parameters without defaults must be present, and nesting beyond 32 levels fails.
    /// The same options serve parsing, schema output and request serialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true, MaxDepth = 32
    };

    /// <summary>
    /// Version-2 plan schema: planVersion is fixed to 2 and clarification is required but nullable.
    /// Action ids and selectionFrom follow the same character rule as ValidId. Clone keeps the
    /// element usable apart from the JsonDocument that parsed it.
    /// </summary>
    public static JsonElement OutputSchema { get; } = JsonDocument.Parse("""
{"type":"object","additionalProperties":false,"required":["catalog","sourceFingerprint","actions","planVersion","clarification"],"properties":{
"planVersion":{"type":"integer","enum":[2]},"clarification":{"type":["string","null"],"maxLength":1600},
"catalog":{"type":"string"},"sourceFingerprint":{"type":"string"},"actions":{"type":"array","maxItems":32,
"items":{"type":"object","additionalProperties":false,"required":["id","tool","argumentsJson","selectionFrom"],"properties":{
"id":{"type":"string","minLength":1,"maxLength":30,"pattern":"^[A-Za-z0-9_-]+$"},"tool":{"type":"string"},"argumentsJson":{"type":"string"},"selectionFrom":{"type":["string","null"],"minLength":1,"maxLength":30,"pattern":"^[A-Za-z0-9_-]+$"}}}}}}
""").RootElement.Clone();

    /// <summary>
    /// Static initializers run in declaration order, and each schema builder reads the schema
    /// declared just above it. OutputSchema, StagedOutputSchema, ReferenceOutputSchema and
    /// VisualOutputSchema must therefore stay in this order.
    /// </summary>
    public static JsonElement StagedOutputSchema { get; } = CreateStagedSchema();

    public static JsonElement ReferenceOutputSchema { get; } = CreateReferenceSchema();

    public static JsonElement VisualOutputSchema { get; } = CreateVisualSchema();

    private static JsonElement CreateStagedSchema()
    {
        // Edits a mutable JsonNode copy of the version-2 schema. The result requires completion
        // and assumptions and accepts only planVersion 3.
        var schema = JsonNode.Parse(OutputSchema.GetRawText())!.AsObject();
        schema["required"]!.AsArray().Add("completion");
        schema["required"]!.AsArray().Add("assumptions");
        var properties = schema["properties"]!.AsObject();
        properties["planVersion"]!["enum"] = new JsonArray((JsonNode)3);
        // Completion allows "stage", "final" or null; Validate decides which of these fits
        // alongside a clarification.
        properties["completion"] = JsonNode.Parse(
            "{\"type\":[\"string\",\"null\"],\"enum\":[\"stage\",\"final\",null]}");
        properties["assumptions"] = JsonNode.Parse(
            "{\"type\":\"array\",\"maxItems\":32,\"items\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":1000}}");
        return JsonSerializer.SerializeToElement(schema, Json);
    }

    /// <summary>
    /// Allowed values for ViewRequest entries as checked by Validate. The visual schema repeats the
    /// same lists as literals, so a change has to be made in both places.
    /// </summary>
    public static readonly IReadOnlyList<string> ViewDirections = [
        "iso", "front", "back", "left", "right", "top", "bottom"];
    public static readonly IReadOnlyList<string> ViewSections = [
        "none", "horizontal"];

    /// <summary>
    /// Public wrapper over StageInvalid, so callers outside this type can raise the same exception
    /// shape with field, expected and actual data.
    /// </summary>
    public static InvalidDataException FieldError(string field, string expected, string actual) =>
        StageInvalid(field, expected, actual);

    private static JsonElement CreateReferenceSchema()
    {
        // Extends the staged schema with referenceRequest (up to 12 lowercase tool names) and
        // rollbackTo, both required but nullable.
        var schema = JsonNode.Parse(StagedOutputSchema.GetRawText())!.AsObject();
        schema["required"]!.AsArray().Add("referenceRequest");
        schema["properties"]!.AsObject()["referenceRequest"] = JsonNode.Parse(
            "{\"type\":[\"array\",\"null\"],\"maxItems\":12,\"items\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":40,\"pattern\":\"^[a-z0-9_]+$\"}}");
        schema["required"]!.AsArray().Add("rollbackTo");
        // The rollback fingerprint must be exactly 64 lowercase hex digits, matching Validate. The
        // plan's own sourceFingerprint, by contrast, also accepts uppercase there.
        schema["properties"]!.AsObject()["rollbackTo"] = JsonNode.Parse(
            "{\"type\":[\"object\",\"null\"],\"additionalProperties\":false,\"required\":[\"sourceFingerprint\",\"reason\"],\"properties\":{\n" +
            "\"sourceFingerprint\":{\"type\":\"string\",\"minLength\":64,\"maxLength\":64,\"pattern\":\"^[0-9a-f]{64}$\"},\"reason\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":1000}}}");
        return JsonSerializer.SerializeToElement(schema, Json);
    }

    private static JsonElement CreateVisualSchema()
    {
        // Builds on the reference schema, so a visual-turn plan must also state referenceRequest
        // and rollbackTo, even if as null.
        var schema = JsonNode.Parse(ReferenceOutputSchema.GetRawText())!.AsObject();
        // A view request replaces the turn's construction actions: it is only
        // valid when the plan is otherwise empty (no tool calls, no
        // clarification, and no referenceRequest/rollbackTo).
        schema["required"]!.AsArray().Add("viewRequest");
        schema["properties"]!.AsObject()["viewRequest"] = JsonNode.Parse(
            "{\"type\":[\"array\",\"null\"],\"maxItems\":3,\"items\":{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"direction\",\"section\"],\"properties\":{\n" +
            "\"direction\":{\"type\":\"string\",\"enum\":[\"iso\",\"front\",\"back\",\"left\",\"right\",\"top\",\"bottom\"]},\"section\":{\"type\":\"string\",\"enum\":[\"none\",\"horizontal\"]}}}}");
        schema["required"]!.AsArray().Add("visualFindings");
        // Each finding needs all six fields, and verdict is one of ok, defect or unclear. The
        // length caps are the same ones Validate checks.
        schema["properties"]!.AsObject()["visualFindings"] = JsonNode.Parse(
            "{\"type\":[\"array\",\"null\"],\"maxItems\":16,\"items\":{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"question\",\"area\",\"view\",\"feature\",\"verdict\",\"suggestedCheck\"],\"properties\":{\n" +
            "\"question\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":40},\"area\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":300},\"view\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":60},\n" +
            "\"feature\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":300},\"verdict\":{\"type\":\"string\",\"enum\":[\"ok\",\"defect\",\"unclear\"]},\"suggestedCheck\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":300}}}}");
        return JsonSerializer.SerializeToElement(schema, Json);
    }

    /// <summary>
    /// Steps run in this order: size limit, duplicate-key walk, strict deserialization, then
    /// Validate. The shown checks fail with an InvalidDataException whose message is a code.
    /// </summary>
    public static DesktopCadBrepToolPlan Parse(string raw)
    {
        // The cap counts UTF-8 bytes, not characters, so 60,000 three-byte characters already
        // reach 180,000. A null input is reported as a limit failure.
        if (raw == null || Encoding.UTF8.GetByteCount(raw) > 180_000) throw new InvalidDataException("BREP_TOOL_PLAN_LIMIT");
        // JsonNode.Parse returns null for the literal null, which is reported as an empty plan.
        var node = JsonNode.Parse(raw) ?? throw new InvalidDataException("BREP_TOOL_PLAN_EMPTY");
        CheckKeys(node);
        var result = JsonSerializer.Deserialize<DesktopCadBrepToolPlan>(node, Json) ?? throw new InvalidDataException("BREP_TOOL_PLAN_EMPTY");
        result.Validate();
        return result;
    }

    /// <summary>
    /// Checks run in a fixed priority. First come identity and version, then visual findings. The
    /// first of viewRequest, rollbackTo or referenceRequest that is set is checked and returns
    /// early. Otherwise the version-3 completion rules, the clarification and finally the action
    /// list are checked. Each special output must come with an empty action list.
    /// </summary>
    public void Validate()
    {
        // The plan fingerprint must be 64 hex digits in either case; a wrong catalog or
        // fingerprint is reported with the version code.
        if (!DesktopCadBrepToolCatalog.IsSupported(Catalog) || SourceFingerprint is not { Length: 64 } || SourceFingerprint.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("BREP_TOOL_PLAN_VERSION");
        if (PlanVersion is not (1 or 2 or 3))
            throw new InvalidDataException("BREP_TOOL_PLAN_VERSION");
        // Completion and Assumptions belong to version 3 only; older plans must leave them null.
        if (PlanVersion != 3 && (Completion is not null || Assumptions is not null))
            throw new InvalidDataException("BREP_TOOL_PLAN_VERSION");
        if (VisualFindings is not null)
        {
            if (PlanVersion != 3)
                throw new InvalidDataException("BREP_TOOL_PLAN_VERSION");
            if (VisualFindings.Count > 16)
                throw StageInvalid("visualFindings", "at most 16 items", $"{VisualFindings.Count} items");
            foreach (var finding in VisualFindings)
            {
                // Bounded returns true when a value fails its limit, so each call here rejects
                // text that is blank or longer than 300 characters.
                if (finding is null || finding.Question is not { Length: >= 1 and <= 40 } ||
                    Bounded(finding.Area) || Bounded(finding.Feature) || Bounded(finding.SuggestedCheck) ||
                    finding.View is not { Length: >= 1 and <= 60 } ||
                    finding.Verdict is not ("ok" or "defect" or "unclear"))
                    throw StageInvalid("visualFindings", "question id, area, view, feature, verdict ok|defect|unclear, suggestedCheck (all non-empty)", "incomplete item");
            }
        }
        if (ViewRequest is not null)
        {
            if (PlanVersion != 3)
                throw new InvalidDataException("BREP_TOOL_PLAN_VERSION");
            // Entries are compared as "direction/section" keys. front/none and front/horizontal
            // are therefore distinct, while two top/none entries give 1 key for 2 entries and
            // fail. The null test runs first, so Select never sees a null entry.
            if (ViewRequest.Count is < 1 or > 3 ||
                ViewRequest.Any(v => v is null || !ViewDirections.Contains(v.Direction) || !ViewSections.Contains(v.Section)) ||
                ViewRequest.Select(v => $"{v.Direction}/{v.Section}").Distinct(StringComparer.Ordinal).Count() != ViewRequest.Count)
                throw StageInvalid("viewRequest", "1..3 distinct {direction: iso|front|back|left|right|top|bottom, section: none|horizontal}", $"{ViewRequest?.Count ?? 0} entries");
            if (Actions is not []
                || Clarification is not null || Completion is not null || ReferenceRequest is not null || RollbackTo is not null)
                throw StageInvalid("viewRequest", "actions [], clarification null, completion null, referenceRequest null, rollbackTo null", "combined with other output");
            // A view turn must also carry the findings gathered so far, even as an empty list.
            if (VisualFindings is null)
                throw StageInvalid("visualFindings", "the findings so far, marking what is unclear", "null");
            if (Assumptions is null)
                throw StageInvalid("assumptions", "array (may be empty)", "null");
            // This return and the two below skip the version-3 block. For view, rollback and
            // reference turns, only the presence of assumptions is checked, not their content.
            return;
        }
        if (RollbackTo is not null)
        {
            if (PlanVersion != 3)
                throw new InvalidDataException("BREP_TOOL_PLAN_VERSION");
            var restored = RollbackTo.SourceFingerprint;
            // Only lowercase hex passes here, unlike the top-level fingerprint check.
            if (restored is not { Length: 64 } || !restored.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                throw StageInvalid("rollbackTo.sourceFingerprint", "a sourceFingerprint from rollbackTargets", "invalid");
            if (string.IsNullOrWhiteSpace(RollbackTo.Reason) || RollbackTo.Reason.Length > 1000)
                throw StageInvalid("rollbackTo.reason", "why the current method cannot work, 1..1000 characters", "empty or too long");
            if (Actions is not [] || Clarification is not null || Completion is not null || ReferenceRequest is not null)
                throw StageInvalid("rollbackTo", "actions [], clarification null, completion null, referenceRequest null", "combined with other output");
            if (Assumptions is null) throw StageInvalid("assumptions", "array (may be empty)", "null");
            return;
        }
        if (ReferenceRequest is not null)
        {
            if (PlanVersion != 3)
                throw new InvalidDataException("BREP_TOOL_PLAN_VERSION");
            // Names must be 1..40 characters from a-z, 0-9 and underscore, with no repeats under
            // ordinal comparison. ["x_1","x_1"] has 1 distinct name for 2 entries and fails.
            if (ReferenceRequest.Count is < 1 or > 12 ||
                ReferenceRequest.Distinct(StringComparer.Ordinal).Count() != ReferenceRequest.Count ||
                ReferenceRequest.Any(name => name is not { Length: >= 1 and <= 40 } || !name.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')))
                throw StageInvalid("referenceRequest", "1..12 distinct tool names from toolIndex", $"{ReferenceRequest.Count} entries");
            if (Actions is not [])
                throw StageInvalid("actions", "[] when referenceRequest is set", $"{Actions?.Count ?? 0} actions");
            if (Clarification is not null)
                throw StageInvalid("clarification", "null when referenceRequest is set", "text");
            if (Completion is not null) throw StageInvalid("completion", "null when referenceRequest is set", Completion);
            if (Assumptions is null) throw StageInvalid("assumptions", "array (may be empty)", "null");
            return;
        }
        if (PlanVersion == 3)
        {
            if (Assumptions is null) throw StageInvalid("assumptions", "array (may be empty)", "null");
            if (Assumptions.Count > 32 || Assumptions.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 1000 ||
                x.Any(c => char.IsControl(c) && c is not '\n' and not '\r' and not '\t')))
                throw StageInvalid("assumptions", "at most 32 non-empty items of at most 1000 characters", $"{Assumptions.Count} items");
            // Without a clarification, a version-3 plan must say "stage" or "final". With one,
            // completion must stay null and assumptions must be empty.
            if (Clarification is null && Completion is not ("stage" or "final"))
                throw StageInvalid("completion", "\"stage\" or \"final\" for construction", Completion ?? "null");
            if (Clarification is not null && Completion is not null)
                throw StageInvalid("completion", "null with clarification", Completion);
            if (Clarification is not null && Assumptions.Count != 0)
                throw StageInvalid("assumptions", "[] with clarification", $"{Assumptions.Count} items");
        }
        if (Clarification is not null)
        {
            // A clarification is a text-only answer. It needs version 2 or 3, non-blank text of at
            // most 1600 characters, no control characters besides newline, carriage return and
            // tab, and no actions.
            if (PlanVersion is not (2 or 3) ||
                string.IsNullOrWhiteSpace(Clarification) || Clarification.Length > 1600 ||
                Clarification.Any(c => char.IsControl(c) && c is not '\n' and not '\r' and not '\t') ||
                Actions is not [])
                throw new InvalidDataException("BREP_TOOL_CLARIFICATION_INVALID");
            return;
        }
        // An empty action list passes only for version 3 with completion "final". Versions 1 and
        // 2, and "stage", need at least one action.
        if (Actions is null || Actions.Count > 32 ||
            Actions.Count == 0 && (PlanVersion != 3 || Completion != "final"))
            throw new InvalidDataException("BREP_TOOL_PLAN_LIMIT");
        // Maps each action id seen so far to its tool. Because it fills in list order, a
        // selectionFrom can only resolve to an earlier action.
        Dictionary<string, string> selectorOrigin = new(StringComparer.Ordinal);
        int total = 0;
        foreach (var action in Actions)
        {
            // A repeated id fails here because TryAdd returns false for a key already present.
            if (action is null || !ValidId(action.Id) || !selectorOrigin.TryAdd(action.Id, action.Tool) || action.ArgumentsJson == null)
                throw new InvalidDataException("BREP_TOOL_PLAN_IDENTITY");
            var definition = DesktopCadBrepToolCatalog.Get(action.Tool, Catalog);
            // The running total uses checked arithmetic and is updated before the test, so the
            // 131,072-byte budget covers every action up to this one. A single action may use at
            // most 60,000 bytes.
            total = checked(total + Encoding.UTF8.GetByteCount(action.ArgumentsJson));
            if (total > 131_072 || Encoding.UTF8.GetByteCount(action.ArgumentsJson) > 60_000)
                throw new InvalidDataException("BREP_TOOL_PLAN_LIMIT");
            var document = JsonNode.Parse(action.ArgumentsJson) as JsonObject ?? throw new InvalidDataException("BREP_TOOL_ARGUMENTS");
            CheckKeys(document);
            // The selection argument is filled by ExecuteAsync from an earlier select or find
            // result, so a plan may not supply it directly.
            if (document.ContainsKey("selection")) throw new InvalidDataException("BREP_TOOL_PLAN_HOST_TOKEN");
            // An action needs a selection when its catalog definition has an edge kind or its tool
            // is one of the four named here.
            bool producer = definition.EdgeKind is not null ||
                action.Tool is "measure" or "inspect_continuity" or "list_variable_starts" or "variable_fillet";
            // Such an action must name an earlier select_edges or find_edges action, not itself;
            // any other action must leave selectionFrom null. For example, [s1 select_edges, m1
            // measure from s1] passes, but with m1 listed first the lookup of s1 fails.
            if (producer
                ? action.SelectionFrom is null || action.SelectionFrom == action.Id ||
                    !selectorOrigin.TryGetValue(action.SelectionFrom, out var sourceTool) || sourceTool is not ("select_edges" or "find_edges")
                : action.SelectionFrom is not null) throw new InvalidDataException("BREP_TOOL_PLAN_SELECTION_DEPENDENCY");
        }
    }

    /// <summary>
    /// The Data entries tell the caller which field failed, what was expected and what was found,
    /// with actual cut to its first 80 characters.
    /// </summary>
    private static InvalidDataException StageInvalid(
        string field, string expected, string actual)
    {
        InvalidDataException exception = new("BREP_TOOL_PLAN_STAGE_INVALID")
        {
            Data =
            {
                ["field"] = field,
                ["expected"] = expected,
                ["actual"] = actual.Length <= 80 ? actual : actual[..80]
            }
        };
        return exception;
    }

    /// <summary>
    /// Returns one receipt per planned action, in order. After the first non-success, every
    /// remaining action gets a not-executed receipt. A clarification plan has no actions and yields
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<DesktopCadBrepToolReceipt>> ExecuteAsync(DesktopCadBrepToolWorkspace workspace, Guid hostBatchId, CancellationToken cancellationToken = default)
    {
        // Serializing and parsing again re-runs every check and yields a separate copy, so later
        // changes to the caller's lists do not reach the loop.
        var frozen = Parse(JsonSerializer.Serialize(this, Json));
        if (frozen.Catalog != workspace.CatalogVersion) throw new InvalidDataException("BREP_TOOL_PLAN_VERSION");
        if (hostBatchId == Guid.Empty) throw new InvalidDataException("BREP_TOOL_BATCH_ID");
        // The fingerprint is compared with the workspace only for clarification plans; action
        // plans pass the plan fingerprint in their first request instead.
        if (frozen.Clarification is not null && frozen.SourceFingerprint != workspace.SourceFingerprint)
            throw new InvalidDataException("BREP_ACTION_STALE_PLAN");
        // Each successful receipt replaces this value, so every request names the model state left
        // by the action before it.
        string fingerprint = frozen.SourceFingerprint;
        List<DesktopCadBrepToolReceipt> receipts = [];
        Dictionary<string, string> selections = new(StringComparer.Ordinal);
        for (var index = 0; index < frozen.Actions.Count; index++)
        {
            var action = frozen.Actions[index];
            cancellationToken.ThrowIfCancellationRequested();
            var arguments = JsonNode.Parse(action.ArgumentsJson)!.AsObject();
            // Validate guarantees the dependency is an earlier select or find action, and the loop
            // stops at any failure. Its selection token is therefore already stored when this
            // runs.
            if (action.SelectionFrom is { } dependency) arguments["selection"] = selections[dependency];
            // The request id joins the batch id, written as 32 hex digits without hyphens, to the
            // action id with an underscore. Version 1 and "mm-degrees" are fixed for every
            // request.
            DesktopCadBrepToolRequest request = new(
                hostBatchId.ToString("N") + "_" + action.Id, frozen.Catalog, fingerprint,
                action.Tool, 1, "mm-degrees", JsonSerializer.SerializeToElement(arguments, Json));
            var receipt = await workspace.ExecuteAsync(JsonSerializer.Serialize(request, Json), cancellationToken).ConfigureAwait(false);
            receipts.Add(receipt);
            if (receipt.Status != "success")
            {
                // Skipped actions carry the failed receipt's fingerprint and a data object naming
                // their tool and the action that stopped the run.
                foreach (var skipped in frozen.Actions.Skip(index + 1))
                    receipts.Add(new(hostBatchId.ToString("N") + "_" + skipped.Id,
                        NotExecutedStatus, NotExecutedCode, receipt.SourceFingerprint, null,
                        JsonSerializer.SerializeToElement(new { Tool = skipped.Tool, PriorAction = action.Id }, Json)));
                break;
            }
            fingerprint = receipt.SourceFingerprint;
            // Only select and find results are kept, keyed by action id, for later actions to
            // reference.
            if (action.Tool is "select_edges" or "find_edges") selections[action.Id] = receipt.Data.GetProperty("selection").GetString()!;
        }
        return receipts.AsReadOnly();
    }

    internal static bool Bounded(string value) => string.IsNullOrWhiteSpace(value) || value.Length > 300;
    /// <summary>
    /// Same rule as the schema's id pattern: 1..30 ASCII letters, digits, hyphens or underscores.
    /// </summary>
    private static bool ValidId(string id) => id is { Length: >= 1 and <= 30 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    public const string NotExecutedStatus = "not-executed", NotExecutedCode = "BREP_TOOL_NOT_EXECUTED";
    /// <summary>
    /// Walks every object and array in the tree, skipping null values. An ArgumentException raised
    /// while enumerating is reported as a duplicate property.
    /// </summary>
    private static void CheckKeys(JsonNode node)
    {
        try
        {
            if (node is JsonObject obj) { foreach (var child in obj) if (child.Value is not null) CheckKeys(child.Value); }
            else if (node is JsonArray array) foreach (var child in array) if (child is not null) CheckKeys(child);
        }
        catch (ArgumentException exception) { throw new InvalidDataException("BREP_TOOL_DUPLICATE_PROPERTY", exception); }
    }
}
