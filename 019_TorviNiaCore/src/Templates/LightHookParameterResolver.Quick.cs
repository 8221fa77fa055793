using System.Collections.ObjectModel;

namespace TorviNia.Core.Templates;

public static partial class LightHookParameterResolver
{
    /// <summary>
    /// The quick display path of the settings panel (its siblings' ResolveQuick form): only a model
    /// already in the evaluation cache gives issues; a cache miss evaluates nothing and returns the
    /// active fields alone.
    /// </summary>
    public static TemplateParameterResolution ResolveQuick(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = LightHookTemplateDefinition.Definition;
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var fields = definition.Parameters.ToDictionary(
            p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var issues = TemplateParameterValidator.Validate(definition, copy).Issues;
        var none = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
        // A missing parameter or a structural value error stops before any model is read, with
        // every field inactive.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) ||
            issues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields), issues.ToArray(), none);
        foreach (var key in VisibleKeys(copy))
            if (fields.TryGetValue(key, out var field)) fields[key] = field with { IsActive = true };
        var model = TryCached(copy);
        if (model is null)
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields), Array.Empty<TemplateValidationIssue>(), none);
        var expanded = new List<TemplateValidationIssue>(model.Issues);
        // Each issue is copied onto the other known fields its context names, once per field and code.
        for (var index = 0; index < model.Issues.Count && index < model.Contexts.Count; index++)
            foreach (var also in model.Contexts[index].Also ?? Array.Empty<string>())
                if (fields.ContainsKey(also) && !expanded.Any(i => i.ParameterId == also && i.Code == model.Issues[index].Code))
                    expanded.Add(model.Issues[index] with { ParameterId = also });
        return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(fields), expanded, none);
    }

    /// <summary>
    /// The keys that affect the output (ActiveKeys), the choices that open them (the item switch and
    /// kind, and per style the tape switch, hole basis or slot basis), the "entered" switch of each
    /// optional key among them, and the evidence record.
    /// </summary>
    private static HashSet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var keys = new HashSet<string>(ActiveKeys(values), StringComparer.Ordinal) { "style", "it.use" };
        if (B(values, "it.use")) keys.Add("it.k");
        switch (E(values, "style"))
        {
            case "S01": keys.Add("tp.use"); break;
            case "S02": keys.Add("s.by"); break;
            case "S03": keys.Add("c.by"); break;
        }
        foreach (var key in keys.Where(LightHookTemplateDefinition.IsOptional).ToArray())
            keys.Add(LightHookTemplateDefinition.SetId(key));
        keys.UnionWith(LightHookTemplateDefinition.Definition.Parameters.Select(p => p.Id)
            .Where(id => id.StartsWith("ev.", StringComparison.Ordinal)));
        return keys;
    }
}
