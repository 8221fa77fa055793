/*
 * Turns a model's draft response into a normalized CAD graph. It checks the response's top-level
 * fields and inlines derived parameters (those whose spec holds an expression object under
 * "value") wherever they are referenced. Each derived parameter's bounds become a pair of
 * constraints. Check or constraint entries whose numbers fail canonical encoding are kept as raw
 * JSON text. Failures are thrown as InvalidDataException with a code as the message. When anything
 * changed, the result also carries a replay record that links the provider's original graph text
 * to the normalized graph by hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorviNia.AiServer.Contracts;

public static class CadDraftContractProjection
{
    /// <summary>
    /// Each of these must appear exactly once. "intent" is handled separately because the response
    /// object may repeat that key.
    /// </summary>
    private static readonly string[] ExecutionFields = ["state", "reply", "graph"];

    public static CadDraftProjection Prepare(JsonElement response)
    {
        if (response.ValueKind != JsonValueKind.Object) throw new InvalidDataException("MODEL_OUTPUT_INVALID");
        var fields = response.EnumerateObject().ToArray();
        // EnumerateObject yields repeated keys individually, so this rejects unknown keys and any
        // missing or repeated state, reply or graph.
        if (fields.Any(p => p.Name is not ("state" or "reply" or "graph" or "intent")) || ExecutionFields.Any(name => fields.Count(p => p.Name == name) != 1))
            throw new InvalidDataException("MODEL_OUTPUT_INVALID");
        var intents = fields.Where(p => p.Name == "intent").Select(p => p.Value.Clone()).ToArray();
        if (intents.Length is < 1 or > 64) throw new InvalidDataException("MODEL_OUTPUT_INVALID");
        // A single intent is used as it is. Two or more become a JSON array, so three intent keys
        // give a three-element array.
        var execution = intents.Length == 1 ? intents[0] : JsonSerializer.SerializeToElement(intents);
        var graphText = response.GetProperty("graph");
        if (graphText.ValueKind != JsonValueKind.Object) throw new InvalidDataException("CONTRACT_INVALID");
        // This is a mutable copy. specs below is part of this tree, so removing entries from specs
        // also edits graph.
        var graph = JsonNode.Parse(graphText.GetRawText())!.AsObject();
        var specs = graph["parameters"] as JsonObject;
        if (specs is null) throw new InvalidDataException("CONTRACT_INVALID");
        if (specs.Count > 32) throw new InvalidDataException("RESOURCE_LIMIT");
        if (specs.Any(p => !Regex.IsMatch(p.Key, "^[a-z][a-z0-9_]{0,47}$"))) throw new InvalidDataException("CONTRACT_INVALID");
        // A parameter counts as derived only when its spec's value is a JSON object, meaning an
        // expression. A plain numeric value leaves it an ordinary parameter.
        var derived = specs.Where(p => p.Value is JsonObject { } spec && spec["value"] is JsonObject)
            .ToDictionary(p => p.Key, p => p.Value!["value"]!.DeepClone(), StringComparer.Ordinal);
        var substitutions = new List<string>();
        if (intents.Length != 1) substitutions.Add("intent: duplicate_sources_unverified");
        var replacements = new JsonArray();
        // Expand and NormalizeReferences share this counter. Each limit therefore applies to the
        // running total of nodes visited in this call, not to one expression.
        int expandedNodes = 0;
        // Inlines derived references recursively. stack holds the derived names on the current
        // path, so a name that reappears within its own expansion is a cycle. References to
        // non-derived parameters are copied unchanged.
        JsonNode? Expand(JsonNode? value, HashSet<string> stack, int depth)
        {
            if (++expandedNodes > 8192 || depth > 12) throw new InvalidDataException("DERIVED_EXPRESSION_LIMIT");
            if (value is JsonObject { Count: 1 } reference && reference["parameter"] is JsonValue { } nameNode && nameNode.TryGetValue<string>(out var name))
            {
                if (!specs.ContainsKey(name)) throw new InvalidDataException("DERIVED_PARAMETER_NOT_FOUND");
                if (!derived.TryGetValue(name, out var expression)) return reference.DeepClone();
                if (!stack.Add(name)) throw new InvalidDataException("DERIVED_PARAMETER_CYCLE");
                var expanded = Expand(expression, stack, depth + 1);
                stack.Remove(name);
                return expanded;
            }
            // Accepts only an object with exactly op and args. sub and div take exactly two args,
            // and the other operators take 2 to 8.
            if (value is JsonObject { Count: 2 } node
                && node["op"] is JsonValue { } opNode && opNode.TryGetValue<string>(out var op)
                && op is "add" or "sub" or "mul" or "div" or "min" or "max"
                && node["args"] is JsonArray args && args.Count is >= 2 and <= 8 && (op is not ("sub" or "div") || args.Count == 2))
                return new JsonObject { ["op"] = op, ["args"] = new JsonArray(args.Select(x => Expand(x, stack, depth + 1)).ToArray()) };
            // Literal numbers must be finite with magnitude at most 1,000,000. Any other value,
            // including strings and booleans, falls through to the error.
            if (value is JsonValue number && number.TryGetValue<double>(out var numeric) && double.IsFinite(numeric) && Math.Abs(numeric) <= 1_000_000) return number.DeepClone();
            throw new InvalidDataException("DERIVED_EXPRESSION_INVALID");
        }
        // Copies arbitrary JSON. Each single-key parameter object naming a derived parameter is
        // replaced by its expansion, and other objects and arrays are rebuilt child by child.
        JsonNode? NormalizeReferences(JsonNode? value, int depth)
        {
            if (++expandedNodes > 16_384 || depth > 32) throw new InvalidDataException("DERIVED_EXPRESSION_LIMIT");
            if (value is JsonObject reference)
            {
                if (reference.Count == 1 && reference["parameter"] is JsonValue { } nameNode
                    && nameNode.TryGetValue<string>(out var name) && derived.TryGetValue(name, out var expression))
                    return Expand(expression, [name], 0);
                var obj = new JsonObject();
                foreach (var (key, child) in reference)
                    obj[key] = NormalizeReferences(child, depth + 1);
                return obj;
            }
            if (value is JsonArray array) return new JsonArray(array.Select(child => NormalizeReferences(child, depth + 1)).ToArray());
            return value?.DeepClone();
        }
        foreach (var (name, expression) in derived)
        {
            var spec = specs[name]!.AsObject();
            // The spec must hold exactly value plus these four keys. label must be non-blank and
            // at most 80 characters, unit must be mm or deg, and minimum and maximum must be
            // finite with minimum not above maximum.
            if (spec.Count != 5 || !spec.ContainsKey("label") || !spec.ContainsKey("unit") || !spec.ContainsKey("minimum") || !spec.ContainsKey("maximum")
                || spec["label"] is not JsonValue label || !label.TryGetValue<string>(out var labelText) || string.IsNullOrWhiteSpace(labelText) || labelText.Length > 80
                || spec["unit"] is not JsonValue unit || !unit.TryGetValue<string>(out var unitText) || unitText is not ("mm" or "deg")
                || spec["minimum"] is not JsonValue minValue || !minValue.TryGetValue<double>(out var min) || !double.IsFinite(min)
                || spec["maximum"] is not JsonValue maxValue || !maxValue.TryGetValue<double>(out var max) || !double.IsFinite(max) || min > max)
                throw new InvalidDataException("DERIVED_PARAMETER_INVALID");
            // Seeding the stack with the parameter's own name makes a direct self-reference fail
            // as a cycle.
            var normalized = Expand(expression, [name], 0);
            replacements.Add(new JsonObject { ["parameter"] = name, ["expression"] = normalized!.DeepClone(), ["original_spec"] = spec.DeepClone() });
            if (graph["constraints"] is not JsonArray constraints) throw new InvalidDataException("CONTRACT_INVALID");
            foreach (var (suffix, comparison, bound) in new[] { ("lo", "ge", "minimum"), ("hi", "le", "maximum") })
            {
                // For a parameter named width this gives derived_width_lo (expression ≥ minimum)
                // and derived_width_hi (expression ≤ maximum). The prefix and suffix add 11
                // characters, so names longer than 37 exceed the 48 limit.
                var constraintId = $"derived_{name}_{suffix}";
                // The duplicate check also sees constraints added earlier in this loop, including
                // those for other derived parameters.
                if (constraintId.Length > 48 || constraints.Any(c => c is JsonObject { } o && o["id"] is JsonValue { } id && id.TryGetValue<string>(out var existing) && existing == constraintId))
                    throw new InvalidDataException("DERIVED_CONSTRAINT_ID_INVALID");
                constraints.Add(new JsonObject { ["id"] = constraintId, ["left"] = normalized.DeepClone(), ["operator"] = comparison, ["right"] = spec[bound]!.DeepClone() });
            }
        }
        if (derived.Count > 0)
        {
            // This runs after the bound constraints are added, so they are walked again. Their
            // expressions contain only non-derived references and come out equal.
            foreach (var child in new[] { "operations", "checks", "constraints" })
                graph[child] = NormalizeReferences(graph[child], 0);
            // Dropping the derived specs leaves only parameters that the rewritten graph can still
            // reference.
            foreach (var name in derived.Keys)
                specs.Remove(name);
            substitutions.Add("intent: derived_parameter_projection_retained");
        }
        foreach (var child in new[] { "checks", "constraints" })
        {
            if (graph[child] is not JsonArray array) throw new InvalidDataException("CONTRACT_INVALID");
            // Only a precision failure is tolerated: the entry is replaced by its own JSON text as
            // a string, and the index is recorded. Any other encoding error propagates.
            for (int i = 0; i < array.Count; i++)
                try { _ = CadOperationsCanonicalJson.Encode(JsonSerializer.SerializeToElement(array[i])); }
                catch (InvalidDataException ex) when (ex.Message == "NUMBER_PRECISION_EXCEEDED")
                {
                    var raw = array[i]!.ToJsonString();
                    array[i] = raw;
                    substitutions.Add($"graph.{child}[{i}]: NUMBER_PRECISION_EXCEEDED; original_json_retained");
                }
        }
        var normalizedGraphElement = JsonSerializer.SerializeToElement(graph);
        var normalizedGraphBytes = Encoding.UTF8.GetByteCount(normalizedGraphElement.GetRawText());
        // The limit is 131072 bytes (128 KiB) of UTF-8 in the normalized graph, measured after
        // every rewrite.
        if (normalizedGraphBytes > 131072) throw new InvalidDataException("RESOURCE_LIMIT");
        // An unchanged draft returns the execution intent in both the second and third positions,
        // with no substitutions and no replay record.
        if (derived.Count == 0 && intents.Length == 1 && substitutions.Count == 0)
            return new(normalizedGraphElement, execution, execution, []);
        var providerGraphText = graphText.GetRawText();
        var providerGraphBytes = Encoding.UTF8.GetBytes(providerGraphText);
        // The replay record keeps the provider's graph text verbatim, with hashes of both the
        // original and the normalized graph, the original intents and one replacement entry per
        // derived parameter.
        var providerReplay = JsonSerializer.SerializeToElement(new
        {
            kind = "draft_contract_projection_v1",
            provider_graph = providerGraphText,
            provider_graph_hash = CadCanonicalJson.ResourceHash(providerGraphBytes),
            normalized_graph_hash = CadOperationsCanonicalJson.Hash(normalizedGraphElement),
            original_intents = intents,
            replacements
        });
        var derivedGraph = JsonNode.Parse(providerReplay.GetRawText())!.AsObject();
        // The serialized intent objects are swapped for their raw JSON text as strings, so each
        // original intent is carried as text rather than as a nested object.
        derivedGraph["original_intents"] = new JsonArray(intents.Select(i => JsonValue.Create(i.GetRawText())).ToArray());
        return new(
            normalizedGraphElement,
            JsonSerializer.SerializeToElement(derivedGraph),
            execution,
            substitutions.ToArray());
    }
}
