namespace TorviNia.Core.Templates;

public static partial class StencilParameterResolver
{
    /// <summary>Chinese wording table: issue phrases and status phrases, keyed by code.</summary>
    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    /// <summary>Joins BasePhrases, IssuePhrases and StatusPhrases into one ordinal table; a repeated key is a defect.</summary>
    private static Dictionary<string, string> BuildPhrases()
    {
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, phrase) in BasePhrases.Concat(IssuePhrases).Concat(StatusPhrases))
            if (!table.TryAdd(key, phrase))
                throw new InvalidOperationException("F31 词语键重复：" + key);
        return table;
    }

    /// <summary>A library shape's readable name; an unknown key is shown as it is.</summary>
    private static string ParamShapeName(string key) => StencilTemplateDefinition.ParamShape(key)?.Name ?? key;

    /// <summary>One changed condition: its breakdown when there is one, else its old and new values.</summary>
    private static string RecordDiff(StencilEvidenceChange c)
        => c.Detail is { Length: > 0 } d
            ? Phrase("ev.detail", c.Name, d)
            : Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To));

    /// <summary>The shared scanner's read with the stencil's wording for the kept fill and stroke
    /// entries, and element tags in place of internal ids.</summary>
    private static CookieCutterSvgRead Localize(CookieCutterSvgRead read)
    {
        var byId = read.Parsed.Items.GroupBy(i => i.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var keep = new List<(string Key, string Name)>();
        foreach (var item in read.Parsed.Items)
        {
            if (item.Fill && item.Rings.Count > 0) keep.Add((item.Id, Phrase("svg.keepFill", item.Tag)));
            if (item.StrokeStyle is { Width: > 0 } stroke && (item.Rings.Count > 0 || item.Open.Count > 0)) keep.Add((item.Id, Phrase("svg.keepStroke", item.Tag, R(stroke.Width, 3))));
        }
        // The rebuilt list replaces the read's only when it matches it entry for entry.
        if (keep.Count != read.Keep.Count || keep.Where((k, i) => k != read.Keep[i]).Any()) keep = read.Keep.ToList();
        var loss = read.Loss.Select(x => x with { Element = byId.TryGetValue(x.Element, out var i) ? i.Tag : x.Element }).ToList();
        var diag = read.Diagnostics.Select(d => d with { Element = byId.TryGetValue(d.Element, out var i) ? i.Tag : d.Element }).ToList();
        return read with { Keep = keep, Loss = loss, Diagnostics = diag };
    }

    /// <summary>The outer's readable name: the SVG's name, the drawn outer, or the library shape's name.</summary>
    public static string OuterLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => OuterSource(values) switch
        {
            "svg" => Phrase("label.outerSvg", SvgOutline(values)?.Name is { Length: > 0 } name ? name : "—"),
            DrawNamespace => Phrase("label.outerDraw"),
            _ => ParamShapeName(OuterLibraryKey(values))
        };
}
