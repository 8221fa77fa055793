/*
 * Wraps a JSON object for a referenced SVG resource, exposing its name, keep flag, adoption, unit
 * scale and scale as typed properties. FromJson, Create and With all feed a key/value set to the
 * private constructor. The constructor stores the set through the base class and parses each
 * field, with a malformed adoption giving null rather than an error.
 */
using System.Text.Json;

namespace TorviNia.Core.Templates;

public sealed class CookieCutterSvgReference : CookieCutterJsonObject
{
    private CookieCutterSvgReference(IEnumerable<KeyValuePair<string, JsonElement>> source)
        : base(source)
    {
        Resource = CookieCutterJson.ReadText(Get("res")) ?? "";
        Name = CookieCutterJson.ReadText(Get("name")) ?? "";
        Keep = CookieCutterJson.Truthy(Get("keep"));
        Adoption = CookieCutterSvgAdoption.FromJson(Get("adopt"));
        MillimetersPerUnit = CookieCutterJson.ReadNumber(Get("mmU"));
        // Scale stays null when the field is absent, although Create always writes one.
        Scale = CookieCutterJson.ReadNumber(Get("scale"));
    }

    public string Resource { get; }

    public string Name { get; }

    public bool Keep { get; }

    public CookieCutterSvgAdoption? Adoption { get; }

    public double? MillimetersPerUnit { get; }

    public double? Scale { get; }

    public static CookieCutterSvgReference? FromJson(JsonElement element) =>
        element.ValueKind != JsonValueKind.Object
            ? null
            : new CookieCutterSvgReference(element.EnumerateObject().Select(p => KeyValuePair.Create(p.Name, p.Value.Clone())));

    public static CookieCutterSvgReference Create(string resource, string name, bool keep,
        CookieCutterSvgAdoption? adoption, double? millimetersPerUnit, double scale) =>
        new(new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["res"] = CookieCutterJson.Text(resource),
            ["name"] = CookieCutterJson.Text(name),
            ["keep"] = CookieCutterJson.Bool(keep),
            ["adopt"] = adoption?.ToJson() ?? CookieCutterJson.Null,
            ["mmU"] = CookieCutterJson.Number(millimetersPerUnit),
            ["scale"] = CookieCutterJson.Number(scale),
        });

    public CookieCutterSvgReference With(string name, JsonElement value)
    {
        // The new instance re-reads every property from the copy, so a changed scale or adoption
        // is parsed again.
        var copy = CopyFields();
        copy[name] = value;
        return new CookieCutterSvgReference(copy);
    }
}
