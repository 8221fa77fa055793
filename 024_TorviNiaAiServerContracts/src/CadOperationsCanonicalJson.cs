/*
 * Turns a JSON value into one fixed byte form and hashes it with SHA-256 as lowercase hex, so
 * equal content always gives the same hash. Keys are sorted ordinally, numbers are normalised
 * through decimal and strings use minimal escaping. Input outside set limits throws
 * InvalidDataException instead of being adjusted. Limits cover depth, key names, duplicate keys,
 * counts, number range and precision, broken surrogates and output size.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.AiServer.Contracts;

public static class CadOperationsCanonicalJson
{
    public static byte[] Encode(JsonElement value)
    {
        var builder = new StringBuilder();
        Write(value, builder, 0);
        var bytes = Encoding.UTF8.GetBytes(builder.ToString());
        // The size limit is checked on the finished UTF-8 output, so the whole string is built
        // first.
        return bytes.Length <= 262144 ? bytes : throw new InvalidDataException("RESOURCE_LIMIT");
    }

    public static string Hash(JsonElement value) => Convert.ToHexStringLower(SHA256.HashData(Encode(value)));

    private static void Write(JsonElement value, StringBuilder builder, int depth)
    {
        // The root is depth 0, so nesting deeper than 33 levels throws.
        if (depth > 32) throw new InvalidDataException("RESOURCE_LIMIT");
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // EnumerateObject returns every occurrence of a key, so duplicates in the source
                // text show up here after sorting.
                var properties = value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();
                // More than 4096 properties also reports DUPLICATE_JSON_KEY, not RESOURCE_LIMIT.
                if (properties.Length > 4096 || properties.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length)
                    throw new InvalidDataException("DUPLICATE_JSON_KEY");
                builder.Append('{');
                for (var index = 0; index < properties.Length; index++)
                {
                    var property = properties[index];
                    // Keys must be 1 to 64 ASCII letters, digits or underscores, so they never
                    // need escaping.
                    if (!Regex.IsMatch(property.Name, "^[A-Za-z0-9_]{1,64}$"))
                        throw new InvalidDataException("INVALID_JSON_KEY");
                    if (index > 0) builder.Append(',');
                    WriteString(property.Name, builder);
                    builder.Append(':');
                    Write(property.Value, builder, depth + 1);
                }
                builder.Append('}');
                break;
            case JsonValueKind.Array:
                if (value.GetArrayLength() > 4096) throw new InvalidDataException("RESOURCE_LIMIT");
                builder.Append('[');
                var first = true;
                foreach (var item in value.EnumerateArray())
                {
                    if (!first) builder.Append(',');
                    first = false;
                    Write(item, builder, depth + 1);
                }
                builder.Append(']');
                break;
            case JsonValueKind.Number:
                // Numbers that do not parse as decimal, such as 1e400, and values beyond
                // ±1,000,000,000 are rejected.
                if (!decimal.TryParse(value.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
                    Math.Abs(number) > 1_000_000_000m) throw new InvalidDataException("NUMBER_OUT_OF_RANGE");
                // At most six fractional digits are allowed: 0.000001 scales to 1 and passes,
                // while 0.0000001 scales to 0.1 and throws.
                if (number * 1_000_000m != decimal.Truncate(number * 1_000_000m)) throw new InvalidDataException("NUMBER_PRECISION_EXCEEDED");
                // Trailing zeros and exponents vanish, so 1.50 writes "1.5" and 1e2 writes "100";
                // zero in any written form becomes "0".
                builder.Append(number == 0 ? "0" : number.ToString("0.######", CultureInfo.InvariantCulture));
                break;
            case JsonValueKind.String:
                WriteString(value.GetString()!, builder);
                break;
            case JsonValueKind.True: builder.Append("true"); break;
            case JsonValueKind.False: builder.Append("false"); break;
            case JsonValueKind.Null: builder.Append("null"); break;
            default: throw new InvalidDataException("INVALID_JSON_VALUE");
        }
    }

    private static void WriteString(string value, StringBuilder builder)
    {
        builder.Append('"');
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (char.IsHighSurrogate(character))
            {
                // A high surrogate must be followed by a low one, and both are copied together; a
                // lone surrogate of either kind throws.
                if (index + 1 == value.Length || !char.IsLowSurrogate(value[index + 1])) throw new InvalidDataException("INVALID_UNICODE");
                builder.Append(character).Append(value[++index]);
            }
            else if (char.IsLowSurrogate(character)) throw new InvalidDataException("INVALID_UNICODE");
            else if (character == '"') builder.Append("\\\"");
            else if (character == '\\') builder.Append("\\\\");
            else if (character < 0x20) builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
            else builder.Append(character);
        }
        builder.Append('"');
    }
}
