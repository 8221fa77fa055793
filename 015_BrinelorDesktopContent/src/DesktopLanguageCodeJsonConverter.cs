/*
 * Reads locale codes from JSON through DesktopLanguageCatalog.Normalize and writes them back
 * unchanged. Any non-string token, including null, is read as null rather than failing
 * deserialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.Content;

/// <summary>Normalizes persisted locale identifiers.</summary>
public sealed class DesktopLanguageCodeJsonConverter : JsonConverter<string?>
{
    public override string? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            return DesktopLanguageCatalog.Normalize(reader.GetString());
        }

        // Skip consumes a whole object or array, so the reader stays aligned for the next
        // property.
        reader.Skip();
        return null;
    }

    public override void Write(
        Utf8JsonWriter writer,
        string? value,
        JsonSerializerOptions options) => writer.WriteStringValue(value);
}
