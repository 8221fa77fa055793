/*
 * Runs NormalizePanelWidth on both read and write, so stored and loaded widths stay within
 * 320–440. Tokens that are not numbers, or numbers TryGetDouble rejects, yield 352 instead of
 * throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Content;

/// <summary>Recovers and clamps persisted panel widths before they reach layout code.</summary>
public sealed class DesktopPanelWidthJsonConverter : JsonConverter<double>
{
    public override double Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var value))
        {
            return DesktopLayoutPreferences.NormalizePanelWidth(value);
        }

        // Skip consumes a string, object or array whole, so deserialization of the enclosing
        // object continues.
        reader.Skip();
        return DesktopLayoutPreferences.DefaultPanelWidth;
    }

    public override void Write(
        Utf8JsonWriter writer,
        double value,
        JsonSerializerOptions options) =>
        writer.WriteNumberValue(DesktopLayoutPreferences.NormalizePanelWidth(value));
}
