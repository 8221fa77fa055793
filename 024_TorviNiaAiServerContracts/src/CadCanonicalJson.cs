/*
 * Reads, writes and hashes CAD contract JSON under one shared set of serializer options, and
 * exports a JSON Schema for contract types. Read first parses the bytes and runs the canonical
 * writer over them so that duplicate property names are rejected, then deserializes with strict
 * options. Hash serializes a value, rewrites it in canonical form (ordinally sorted properties,
 * normalized numbers) and takes SHA-256 over a version-and-purpose prefix plus that form, giving
 * the lowercase hex shape that IsHash accepts. Schema exports from the same options and adds enum
 * lists and descriptions for two contract types.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace TorviNia.AiServer.Contracts;

public static class CadCanonicalJson
{
    /// <summary>
    /// Version is part of every Hash envelope, so changing it changes every hash.
    /// </summary>
    public const string Version = "cad-canonical-json-v1";
    /// <summary>
    /// Web defaults give camelCase names; case-sensitive matching plus Disallow means a differently
    /// cased or unknown property fails deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 64,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    public static T Read<T>(ReadOnlySpan<byte> utf8, int maximumBytes = 16777216)
    {
        // The default limit is 16 MiB (16 × 1024 × 1024 bytes), and empty input is rejected before
        // parsing.
        if (utf8.Length == 0 || utf8.Length > maximumBytes) throw new InvalidDataException("RESOURCE_LIMIT");
        try
        {
            using var document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { MaxDepth = 64 });
            // The canonical bytes are discarded; this runs only for its checks, and its
            // InvalidDataException escapes the catch unchanged because it is not a JsonException.
            Canonicalize(document.RootElement);
            // A top-level JSON null deserializes to null and is reported as SCHEMA_INVALID.
            return JsonSerializer.Deserialize<T>(utf8, Options) ?? throw new InvalidDataException("SCHEMA_INVALID");
        }
        catch (JsonException exception) { throw new InvalidDataException("SCHEMA_INVALID", exception); }
    }

    public static byte[] Write<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    public static JsonNode Schema<T>()
    {
        var schema = JsonSchemaExporter.GetJsonSchemaAsNode(
            Options,
            typeof(T),
            new JsonSchemaExporterOptions
            {
                TransformSchemaNode = (context, node) =>
                {
                    if (node is not JsonObject raw ||
                        raw["properties"] is not JsonObject properties) return node;
                    // The origin enum includes null so that an absent override can carry a null
                    // origin.
                    if (context.TypeInfo.Type == typeof(CadExpectedOverride))
                    {
                        SetEnum(properties, "state", "present", "absent");
                        SetEnum(properties, "origin", "user", "ai", null);
                        raw["description"] = "present requires a finite value and user/ai origin; absent requires null value and origin. Read the current direct edit, not the source template.";
                    }
                    else if (context.TypeInfo.Type == typeof(CadParameterChange))
                    {
                        // The op enum is taken from the validator's list, so the schema follows
                        // whatever operations it accepts.
                        SetEnum(properties, "op", CadAssistedOutputValidator.ParameterOperations.ToArray());
                        SetEnum(properties, "coordinateFrame", "object_local", "design_world");
                        SetEnum(properties, "unit", "mm", "deg");
                        SetEnum(properties, "overridePolicy", "preserve", "require_absent", "explicit");
                        raw["description"] = "Expected source, override and effective values are distinct. afterFeatureId identifies the direct edit anchor; effectiveBefore comes from the current output object.";
                    }
                    return node;
                }
            });
        // Set on the returned root after the transform, which only sees individual type nodes.
        schema["$schema"] = "https://json-schema.org/draft/2020-12/schema";
        return schema;
    }

    private static void SetEnum(JsonObject properties, string property, params string?[] values)
    {
        // A property that is missing or whose schema is not an object is skipped without error.
        if (properties[property] is JsonObject node)
            node["enum"] = new JsonArray(values.Select(value => (JsonNode?)JsonValue.Create(value)).ToArray());
    }

    /// <summary>
    /// Output is compact UTF-8; string escaping follows the writer's default encoder.
    /// </summary>
    public static byte[] Canonicalize(JsonElement value)
    {
        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output))
        {
            WriteElement(writer, value);
        }
        return output.ToArray();
    }

    public static string Hash<T>(string purpose, T value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        // Limiting purpose to ASCII letters, digits, '_' and '-' keeps the newline separators in
        // the envelope unambiguous.
        if (purpose.Length > 64 || purpose.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '_' and not '-'))
            throw new ArgumentException("摘要用途无效。", nameof(purpose));
        // Reparsing hashes the canonical form rather than the serializer's member order, so
        // {"b":1,"a":2} and {"a":2,"b":1} hash alike.
        using var document = JsonDocument.Parse(Write(value));
        var canonical = Canonicalize(document.RootElement);
        var envelope = Encoding.UTF8.GetBytes($"{Version}\n{purpose}\n");
        // The hashed bytes are "cad-canonical-json-v1\n" + purpose + "\n" + canonical JSON, so one
        // value under two purposes gives two hashes.
        return Convert.ToHexStringLower(SHA256.HashData([.. envelope, .. canonical]));
    }

    /// <summary>
    /// No envelope is added here, so this never equals Hash for the same content.
    /// </summary>
    public static string ResourceHash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; uppercase hex and null return false.
    /// </summary>
    public static bool IsHash(string? value) => value?.Length == 64 && value.All(c =>
        c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static void WriteElement(Utf8JsonWriter writer, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                var properties = value.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal).ToArray();
                // Duplicates are found by comparing the distinct ordinal name count with the total
                // count.
                if (properties.Select(x => x.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length)
                    throw new InvalidDataException("SCHEMA_INVALID: duplicate property");
                foreach (var property in properties)
                {
                    writer.WritePropertyName(property.Name);
                    WriteElement(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray()) WriteElement(writer, item);
                writer.WriteEndArray();
                break;
            case JsonValueKind.Number:
                // Decimal-range numbers use G29, which drops trailing zeros: 1.50 becomes "1.5",
                // 1e2 becomes "100", and 0.000 or -0 become "0".
                if (value.TryGetDecimal(out var decimalValue))
                    writer.WriteRawValue(
                        decimalValue == 0m ? "0" : decimalValue.ToString("G29", CultureInfo.InvariantCulture),
                        skipInputValidation: false);
                else
                {
                    // Only numbers outside decimal range reach this path, e.g. 1e300, written with
                    // round-trip formatting as "1E+300".
                    var doubleValue = value.GetDouble();
                    if (!double.IsFinite(doubleValue))
                        throw new InvalidDataException("PARAMETER_INVALID: non-finite number");
                    writer.WriteRawValue(
                        doubleValue == 0
                            ? "0"
                            : doubleValue.ToString("R", CultureInfo.InvariantCulture),
                        skipInputValidation: false);
                }
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(value.GetString());
                break;
            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
            default:
                // Reached for Undefined, which has no JSON form.
                throw new InvalidDataException("SCHEMA_INVALID");
        }
    }
}
