namespace TorviNia.Core.Templates;

public static partial class HeadphoneStandParameterResolver
{
    /// <summary>Whether the model re-evaluated with <paramref name="key"/> set to <paramref name="value"/>
    /// still has a headphone hit or gap issue.</summary>
    private static bool StillHits(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, double value,
        CancellationToken token)
    {
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        copy[key] = new TemplateNumberValue(value);
        var model = Evaluate(copy, token);
        return model.Contexts.Any(c => c.FixGen is "hpHit" or "hpGap");
    }

    /// <summary>Whether the model re-evaluated with the wall hole height <c>w.za</c> at <paramref name="za"/>
    /// is free of the issue <paramref name="code"/>.</summary>
    private static bool ZaClears(IReadOnlyDictionary<string, TemplateParameterValue> values, string code, double za,
        CancellationToken token)
    {
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        copy["w.za"] = new TemplateNumberValue(za);
        return !Evaluate(copy, token).Issues.Any(i => i.Code == code);
    }
}
