using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TorviNia.Core.Templates;

// Everything that rests ON the JSON representation rather than merely on
// `JsonElement`: a tolerant parser, the canonical serializer (the convergence
// regression test hashes it byte-for-byte against TypeScript's
// `Prog.canonical()`), the point and ring readers, and a constructor for
// values the .NET side mints itself.
public static class CookieCutterJson
{
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        // Match JSON.stringify escaping on the wire: control characters are
        // escaped, slashes and non-ASCII are not. The relaxed encoder agrees
        // with V8 about all three.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // Catalogs are small and shallow; a bounded depth turns pathological
    // nesting into a clean message instead of a stack overflow.
    private static readonly JsonDocumentOptions ReaderOptions = new() { MaxDepth = 64 };

    // Blank or malformed text yields null rather than an exception.
    public static JsonElement? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return null; }

        // JsonDocument.Parse throws JsonException on malformed text and on nesting past MaxDepth,
        // so both come back as null from the catch below.
        try
        {
            using var document = JsonDocument.Parse(text, ReaderOptions);
            // The document is disposed when this method returns, so the root is cloned to keep it
            // valid afterwards.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Canonical serialization. Deterministic by CONSTRUCTION — sorted keys,
    // one number format — so hashing the bytes never breaks equality.
    public static string Canonical(JsonElement element) =>
        Write(w => WriteCanonical(w, element));

    /// <summary>
    /// Recursive. Every object level is sorted independently, so nested objects are canonical too.
    /// Array order is kept as it stands, because it carries meaning.
    /// </summary>
    public static void WriteCanonical(Utf8JsonWriter writer, JsonElement element)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // Every number passes through FormatNumber, so 1.0, 1 and 1e0 in the source all come out
        // as the same text.
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Keys are written in ordinal order. For a duplicate key keep
                // the LAST one (a later assignment in a JS object literal
                // overwrites the earlier).
                foreach (var property in element.EnumerateObject()
                                                .GroupBy(p => p.Name, StringComparer.Ordinal)
                                                .Select(g => g.Last())
                                                .OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value);
                }
                writer.WriteEndObject();
                break;

            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteCanonical(writer, item);
                }
                writer.WriteEndArray();
                break;

            case JsonValueKind.Number:
                // A number token that does not fit a double is NaN here.
                WriteNumber(writer, element.TryGetDouble(out var d) ? d : double.NaN);
                break;

            // Strings are re-escaped by the writer rather than copied raw, so equal text written
            // with different escapes in the source serializes identically.
            case JsonValueKind.String:
                writer.WriteStringValue(element.GetString());
                break;

            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            // Undefined is the kind of a default JsonElement.
            default:
                // Null and Undefined both canonicalize to null.
                writer.WriteNullValue();
                break;
        }
    }

    // NaN and Infinity become null because JSON has no representation for
    // them — JSON.stringify does the same thing, so the convergence hash
    // needs it.
    public static void WriteNumber(Utf8JsonWriter writer, double value)
    {
        ArgumentNullException.ThrowIfNull(writer);
        if (!double.IsFinite(value))
        {
            writer.WriteNullValue();
            return;
        }

        // The formatted text is already valid JSON, so validation is skipped. It must stay valid,
        // because the writer will not catch a bad token.
        writer.WriteRawValue(FormatNumber(value), skipInputValidation: true);
    }

    // The one place canonical numbers are formatted: JavaScript's
    // number-to-string form, with `-0` and `0` both written as "0".
    public static string FormatNumber(double value) =>
        value == 0.0 ? "0" : HolidayPendantSvgReader.JsNumber.ToJsString(value);

    // --- Constructors -------------------------------------------------------
    // For values this side mints: the cutter's injectFlags, the Open SVG
    // wrap, and the sanitizer's default replacement line.

    public static JsonElement Null { get; } = Build(w => w.WriteNullValue());

    public static JsonElement Number(double value) =>
        Build(w => WriteNumber(w, value));

    /// <summary>
    /// A null value maps to JSON null rather than an absent field. Line relies on this to always
    /// write "w".
    /// </summary>
    public static JsonElement Number(double? value) =>
        value is { } v ? Number(v) : Null;

    public static JsonElement Text(string? value) =>
        Build(w => { if (value is null) { w.WriteNullValue(); } else { w.WriteStringValue(value); } });

    public static JsonElement Bool(bool value) => Build(w => w.WriteBooleanValue(value));

    public static JsonElement Texts(IEnumerable<string?> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return Build(w =>
        {
            w.WriteStartArray();
            // A null entry is written as JSON null.
            foreach (var s in values) { w.WriteStringValue(s); }
            w.WriteEndArray();
        });
    }

    public static JsonElement Points(IEnumerable<CookieCutterPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        return Build(w => WritePoints(w, points));
    }

    public static JsonElement Rings(IEnumerable<IEnumerable<CookieCutterPoint>> rings)
    {
        ArgumentNullException.ThrowIfNull(rings);
        return Build(w =>
        {
            w.WriteStartArray();
            // Each ring becomes a nested point array, so the shape is [[[x, y], ...], ...].
            foreach (var ring in rings) { WritePoints(w, ring); }
            w.WriteEndArray();
        });
    }

    private static void WritePoints(Utf8JsonWriter w, IEnumerable<CookieCutterPoint> points)
    {
        w.WriteStartArray();
        foreach (var point in points)
        {
            w.WriteStartArray();
            // A non-finite coordinate is written as null. On reading, ReadPoints turns that pair
            // back into a NaN point.
            WriteNumber(w, point.X);
            WriteNumber(w, point.Y);
            w.WriteEndArray();
        }
        w.WriteEndArray();
    }

    // An object with keys written in the canonical (ordinal-sorted) order, so
    // a freshly minted template function hashes the same as a loaded one of
    // the same contents.
    public static JsonElement ObjectOf(IEnumerable<KeyValuePair<string, JsonElement>> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        return Build(w =>
        {
            w.WriteStartObject();
            // Duplicate keys are not merged here. Callers pass already-unique keys, as the sorted
            // dictionary in CookieCutterJsonObject does.
            foreach (var (name, value) in fields.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                w.WritePropertyName(name);
                WriteCanonical(w, value);
            }
            w.WriteEndObject();
        });
    }

    // --- Readers ------------------------------------------------------------

    // A point array [[x, y], ...]: empty when it is not an array at all, and a
    // NaN point for a pair that is too short or not numeric.
    public static IReadOnlyList<CookieCutterPoint> ReadPoints(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Array) { return Array.Empty<CookieCutterPoint>(); }

        // The list is pre-sized to the outer length, because every element adds exactly one point,
        // valid or NaN.
        var points = new List<CookieCutterPoint>(element.GetArrayLength());
        foreach (var pair in element.EnumerateArray())
        {
            // Extra elements past the second are ignored, so [1, 2, 3] reads as (1, 2).
            if (pair.ValueKind == JsonValueKind.Array && pair.GetArrayLength() >= 2
                && pair[0] is { ValueKind: JsonValueKind.Number } x
                && pair[1] is { ValueKind: JsonValueKind.Number } y
                && x.TryGetDouble(out var px) && y.TryGetDouble(out var py))
            {
                points.Add(new CookieCutterPoint(px, py));
                continue;
            }
            // A malformed pair still takes its slot, so point indices stay aligned with the source
            // array and GeometryFinite can reject it.
            points.Add(new CookieCutterPoint(double.NaN, double.NaN));
        }
        return points;
    }

    // Only an array yields rings; anything else reads empty.
    public static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> ReadRings(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        }
        // A non-array ring reads as an empty list, not a skipped one, so ring positions are
        // preserved.
        return [.. element.EnumerateArray().Select(ReadPoints)];
    }

    // --- Value tests --------------------------------------------------------
    // TypeScript truthiness: anything but false / null / NaN / 0 / "" /
    // undefined is true, objects and arrays included.
    public static bool Truthy(JsonElement? element)
    {
        if (element is not { } e) { return false; }
        return e.ValueKind switch
        {
            JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.True => true,
            JsonValueKind.Number => e.TryGetDouble(out var d) && d != 0 && !double.IsNaN(d),
            JsonValueKind.String => (e.GetString() ?? "").Length > 0,
            _ => false,
        };
    }

    // `== null` in the TypeScript sense: absent, JSON null, or an undefined
    // element.
    public static bool IsNullish(JsonElement? element) =>
        element is not { } e || e.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined;

    // A number or a numeric string; null when the field is absent or of any
    // other kind.
    public static double? ReadNumber(JsonElement? element) =>
        element is not { } e ? null : e.ValueKind switch
        {
            JsonValueKind.String => CookieCutterParameterResolver.ParseNumber(e.GetString()),
            JsonValueKind.Number => e.TryGetDouble(out var d) ? d : double.NaN,
            _ => null,
        };

    // A string field's text; null for anything else.
    public static string ReadText(JsonElement? element) =>
        element is { ValueKind: JsonValueKind.String } e ? e.GetString() : null;

    /// <summary>
    /// The writer is disposed, and so flushed, before the buffer is read. Reading first could miss
    /// pending bytes.
    /// </summary>
    private static string Write(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            write(writer);
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    // A standalone value: written into a fresh buffer, then parsed back.
    private static JsonElement Build(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            write(writer);
        }

        // Clone so the element owns its bytes once the buffer is dropped.
        using var document = JsonDocument.Parse(buffer.WrittenMemory, default);
        return document.RootElement.Clone();
    }
}
