/*
 * Wraps one bridge JSON object. The base class keeps every raw property, and the known fields are
 * decoded into typed properties once, at construction. Instances never change after they are
 * built. FromJson and Create build one, while With, its shorthands and Canon copy the fields,
 * change some and construct a new bridge, so the typed values are re-read after each edit.
 * ReadAnchor decodes the anchor and AnchorElement encodes it.
 */
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// One stencil bridge as a JSON object (<c>{id, cx, cy, ang, len, w, src, anc}</c>).
/// </summary>
public sealed class StencilBridge : CookieCutterJsonObject
{
    private StencilBridge(IEnumerable<KeyValuePair<string, JsonElement>> source)
        : base(source)
    {
        // Text that cannot be read becomes "", and numbers that cannot be read become NaN through
        // Number.
        Id = CookieCutterJson.ReadText(Get("id")) ?? "";
        Cx = Number("cx");
        Cy = Number("cy");
        Angle = Number("ang");
        Length = Number("len");
        Width = Number("w");
        Source = CookieCutterJson.ReadText(Get("src")) ?? "";
        Anchor = ReadAnchor(Get("anc"));
    }

    public string Id { get; }

    public double Cx { get; }

    public double Cy { get; }

    public double Angle { get; }

    public double Length { get; }

    public double Width { get; }

    public string Source { get; }

    public StencilAnchor? Anchor { get; }

    /// <summary>
    /// A value that is not a JSON object yields null rather than throwing.
    /// </summary>
    public static StencilBridge? FromJson(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Cloning each value lets the bridge outlive the JsonDocument the element came from.
        return new StencilBridge(
            element.EnumerateObject()
                .Select(property => new KeyValuePair<string, JsonElement>(property.Name, property.Value.Clone())));
    }

    /// <summary>
    /// A null anchor is written as JSON null, so "anc" is present in a created bridge.
    /// </summary>
    public static StencilBridge Create(
        string id, double cx, double cy, double angle, double length, double width,
        string source, StencilAnchor? anchor) =>
        new StencilBridge(
            new Dictionary<string, JsonElement>(StringComparer.Ordinal)
            {
                ["id"] = CookieCutterJson.Text(id),
                ["cx"] = CookieCutterJson.Number(cx),
                ["cy"] = CookieCutterJson.Number(cy),
                ["ang"] = CookieCutterJson.Number(angle),
                ["len"] = CookieCutterJson.Number(length),
                ["w"] = CookieCutterJson.Number(width),
                ["src"] = CookieCutterJson.Text(source),
                ["anc"] = AnchorElement(anchor),
            });

    public StencilBridge With(string name, JsonElement value)
    {
        // Editing a copy leaves this bridge untouched. Any key may be set, including one outside
        // the known fields, and an existing value is replaced.
        Dictionary<string, JsonElement> copy = CopyFields();
        copy[name] = value;
        return new StencilBridge(copy);
    }

    public StencilBridge WithNumber(string name, double value) => With(name, CookieCutterJson.Number(value));

    public StencilBridge WithId(string id) => With("id", CookieCutterJson.Text(id));

    public StencilBridge WithAnchor(StencilAnchor anchor) => With("anc", AnchorElement(anchor));

    public StencilBridge Canon()
    {
        Dictionary<string, JsonElement> copy = CopyFields();
        // Only known fields that hold a string parsing to a finite number are rewritten as JSON
        // numbers. For example, "cx": "12.5" becomes 12.5. Absent fields and strings whose parsed
        // value is infinite or NaN are left as they are.
        foreach (string name in StencilTemplateDefinition.BridgeFields)
        {
            if (copy.TryGetValue(name, out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                && CookieCutterJson.ReadNumber(value) is { } parsed && double.IsFinite(parsed))
            {
                copy[name] = CookieCutterJson.Number(parsed);
            }
        }

        return new StencilBridge(copy);
    }

    private double Number(string name) => CookieCutterJson.ReadNumber(Get(name)) ?? double.NaN;

    // `anc` is `null` or `{isl, to, fr?}`; `fr` = [ox, oy, scale, rotation].
    private static StencilAnchor? ReadAnchor(JsonElement? e)
    {
        if (e is not { ValueKind: JsonValueKind.Object } a)
        {
            return null;
        }

        // A missing or non-string "isl" or "to" falls back to "".
        string island = a.TryGetProperty("isl", out JsonElement isl) && isl.ValueKind == JsonValueKind.String
            ? isl.GetString() ?? "" : "";
        string to = a.TryGetProperty("to", out JsonElement toProperty) && toProperty.ValueKind == JsonValueKind.String
            ? toProperty.GetString() ?? "" : "";
        StencilFrame? frame = null;
        // The frame is kept only when "fr" is an array of exactly four finite numbers. For
        // example, [1,2,3] or [1,2,"3",4] gives a null frame, but the anchor is still returned.
        if (a.TryGetProperty("fr", out JsonElement fr) && fr.ValueKind == JsonValueKind.Array && fr.GetArrayLength() == 4
            && fr.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Number
                && x.TryGetDouble(out double v) && double.IsFinite(v)))
        {
            frame = new StencilFrame(fr[0].GetDouble(), fr[1].GetDouble(), fr[2].GetDouble(), fr[3].GetDouble());
        }

        return new StencilAnchor(island, to, frame);
    }

    private static JsonElement AnchorElement(StencilAnchor? anchor)
    {
        if (anchor is null)
        {
            return CookieCutterJson.Null;
        }

        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["isl"] = CookieCutterJson.Text(anchor.Island),
            ["to"] = CookieCutterJson.Text(anchor.To),
        };
        if (anchor.Frame is { } frame)
        {
            // The array is built as text and parsed back into an element. Its order (ox, oy,
            // scale, rotation) matches the indexes ReadAnchor reads.
            fields["fr"] = CookieCutterJson.Parse(
                "[" + CookieCutterJson.FormatNumber(frame.Ox) + "," + CookieCutterJson.FormatNumber(frame.Oy) + ","
                + CookieCutterJson.FormatNumber(frame.Scale) + "," + CookieCutterJson.FormatNumber(frame.Rotation) + "]")!.Value;
        }

        return CookieCutterJson.ObjectOf(fields);
    }
}
