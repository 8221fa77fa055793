/*
 * Wraps a JSON object describing a drawing and exposes typed views of its fields. Instances come
 * from FromJson, Create or With, and each path hands a key/value set to the private constructor.
 * The constructor stores that set through the base class, then reads rings, ids, unit and from out
 * of it, so the typed properties match the stored fields.
 */
using System.Text.Json;

namespace TorviNia.Core.Templates;

public sealed class CookieCutterDrawing : CookieCutterJsonObject
{
    private CookieCutterDrawing(IEnumerable<KeyValuePair<string, JsonElement>> source)
        : base(source)
    {
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> rings = Get("rings") is { } ringField
            ? CookieCutterJson.ReadRings(ringField)
            : [];
        Rings = rings;
        // Ids are kept only when the field is an array. String entries keep their text, and any
        // other entry keeps its raw JSON text, so 7 becomes "7".
        RawIds = Get("ids") is { ValueKind: JsonValueKind.Array } idsField
            ? new List<string>(idsField.EnumerateArray().Select(e =>
                e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText())).AsReadOnly()
            : null;
        Unit = CookieCutterJson.ReadText(Get("unit")) ?? "";
        From = CookieCutterJson.ReadText(Get("from"));
    }

    public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings { get; }

    public IReadOnlyList<string>? RawIds { get; }

    public string Unit { get; }

    public string? From { get; }

    /// <summary>
    /// Each value is cloned so the stored elements stay usable after the caller's JsonDocument is
    /// disposed.
    /// </summary>
    public static CookieCutterDrawing? FromJson(JsonElement element) =>
        element.ValueKind != JsonValueKind.Object
            ? null
            : new CookieCutterDrawing(element.EnumerateObject().Select(p => KeyValuePair.Create(p.Name, p.Value.Clone())));

    public static CookieCutterDrawing Create(IEnumerable<IEnumerable<CookieCutterPoint>> rings, IEnumerable<string>? ids = null,
        string unit = "mm", string? from = null)
    {
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["rings"] = CookieCutterJson.Rings(rings),
            ["unit"] = CookieCutterJson.Text(unit),
        };
        // A null ids or from leaves the key out entirely, so reading it back gives null for RawIds
        // or From.
        if (ids is not null) { fields["ids"] = CookieCutterJson.Texts(ids); }
        if (from is not null) { fields["from"] = CookieCutterJson.Text(from); }
        return new CookieCutterDrawing(fields);
    }

    public CookieCutterDrawing With(string name, JsonElement value)
    {
        // Building a new instance from the updated set re-reads every typed property, so a
        // replaced field shows up in Rings, Unit and the others.
        var copy = CopyFields();
        copy[name] = value;
        return new CookieCutterDrawing(copy);
    }
}
