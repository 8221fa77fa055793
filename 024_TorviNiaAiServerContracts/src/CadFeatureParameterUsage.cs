/*
 * Collects the parameter names that geometry depends on by walking back from each output's feature
 * through feature inputs. Each reached feature's params tree is scanned for parameter references
 * and derived references into the plan's derived table. Features or derived entries unreachable
 * from outputs contribute nothing.
 */
using System.Text.Json;

namespace TorviNia.AiServer.Contracts;

/// <summary>Reachable parameters for geometry, excluding dead derived output or operation values.</summary>
public static class CadFeatureParameterUsage
{
    public static IReadOnlySet<string> GeometryParameters(JsonElement plan)
    {
        _ = CadFeaturePlanCompilerV1.Compile(plan);
        JsonElement features = plan.GetProperty("features");
        // Duplicate feature ids make ToDictionary throw; lookups are case-sensitive.
        Dictionary<string, JsonElement> byId = features.EnumerateArray()
            .ToDictionary(f => f.GetProperty("id").GetString()!, StringComparer.Ordinal);
        JsonElement derived = plan.GetProperty("derived");
        HashSet<string> parameters = new(StringComparer.Ordinal);
        HashSet<string> visitedFeatures = new(StringComparer.Ordinal);
        HashSet<string> visitedDerived = new(StringComparer.Ordinal);

        foreach (JsonElement output in plan.GetProperty("outputs").EnumerateArray())
            Collect(output.GetProperty("feature").GetString()!);
        return parameters;

        void CollectValue(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                if (value.TryGetProperty("parameter", out JsonElement parameter))
                    parameters.Add(parameter.GetString()!);
                // Each derived entry is expanded once, which also stops reference cycles from
                // recursing forever.
                if (value.TryGetProperty("derived", out JsonElement derivedRef) &&
                    visitedDerived.Add(derivedRef.GetString()!))
                    CollectValue(derived.GetProperty(derivedRef.GetString()!));
                // Every nested object and array is still searched, so references at any depth are
                // found.
                foreach (JsonProperty property in value.EnumerateObject()) CollectValue(property.Value);
            }
            else if (value.ValueKind == JsonValueKind.Array)
                foreach (JsonElement item in value.EnumerateArray()) CollectValue(item);
        }

        void Collect(string id)
        {
            // Shared inputs are scanned once, and cyclic inputs terminate.
            if (!visitedFeatures.Add(id)) return;
            // An input naming an unknown id throws KeyNotFoundException.
            JsonElement feature = byId[id];
            CollectValue(feature.GetProperty("params"));
            foreach (JsonElement input in feature.GetProperty("inputs").EnumerateArray()) Collect(input.GetString()!);
        }
    }
}
