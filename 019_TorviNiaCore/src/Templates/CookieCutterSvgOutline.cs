/*
 * Wraps a JSON object for an outline taken from an SVG resource and exposes typed views of it.
 * FromJson, Create and With all build a key/value set and pass it to the private constructor. The
 * constructor stores the set through the base class and reads the name, rings, keep flag, adoption
 * and unit scale from it, parsing the adoption with CookieCutterSvgAdoption.FromJson.
 */
using System.Text.Json;

namespace TorviNia.Core.Templates;

public sealed class CookieCutterSvgOutline : CookieCutterJsonObject
{
    private CookieCutterSvgOutline(IEnumerable<KeyValuePair<string, JsonElement>> source)
        : base(source)
    {
        Resource = CookieCutterJson.ReadText(Get("res")) ?? "";
        Name = CookieCutterJson.ReadText(Get("name")) ?? "";
        // Missing rings give an empty list, never null.
        Rings = Get("rings") is { } ring ? CookieCutterJson.ReadRings(ring) : Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        Keep = CookieCutterJson.Truthy(Get("keep"));
        // Null when adopt is missing, is not an object or lacks a string key.
        Adoption = CookieCutterSvgAdoption.FromJson(Get("adopt"));
        MillimetersPerUnit = CookieCutterJson.ReadNumber(Get("mmU"));
    }

    public string Resource { get; }

    public string Name { get; }

    public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings { get; }

    public bool Keep { get; }

    public CookieCutterSvgAdoption? Adoption { get; }

    public double? MillimetersPerUnit { get; }

    public static CookieCutterSvgOutline? FromJson(JsonElement element) =>
        element.ValueKind != JsonValueKind.Object
            ? null
            : new CookieCutterSvgOutline(element.EnumerateObject().Select(p => KeyValuePair.Create(p.Name, p.Value.Clone())));

    public static CookieCutterSvgOutline Create(string resource, string name,
        IEnumerable<IEnumerable<CookieCutterPoint>> rings, bool keep,
        CookieCutterSvgAdoption? adoption, double? millimetersPerUnit) =>
        new(new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["res"] = CookieCutterJson.Text(resource),
            ["name"] = CookieCutterJson.Text(name),
            ["rings"] = CookieCutterJson.Rings(rings),
            ["keep"] = CookieCutterJson.Bool(keep),
            ["adopt"] = adoption?.ToJson() ?? CookieCutterJson.Null,
            ["mmU"] = CookieCutterJson.Number(millimetersPerUnit),
        });

    public CookieCutterSvgOutline With(string name, JsonElement value)
    {
        var copy = CopyFields();
        // Re-running the constructor on the copy keeps the typed properties in step with the
        // changed field.
        copy[name] = value;
        return new CookieCutterSvgOutline(copy);
    }
}
