/*
 * Defines the typed values a template parameter can hold, serialized to JSON as one polymorphic
 * family tagged by a "$parameter" property. Each value renders itself as a string that does not
 * depend on the current culture. File and image values render as a content fingerprint built from
 * their hash, size and media type.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Templates;

/// <summary>
/// Each tag string below picks the subtype on deserialization, so renaming a tag changes what
/// stored JSON maps to.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$parameter")]
[JsonDerivedType(typeof(TemplateNumberValue), "number")]
[JsonDerivedType(typeof(TemplateIntegerValue), "integer")]
[JsonDerivedType(typeof(TemplateTextValue), "text")]
[JsonDerivedType(typeof(TemplateEnumValue), "enum")]
[JsonDerivedType(typeof(TemplateBooleanValue), "boolean")]
[JsonDerivedType(typeof(TemplateColorValue), "color")]
[JsonDerivedType(typeof(TemplateRangeValue), "range")]
[JsonDerivedType(typeof(TemplateFileValue), "file")]
[JsonDerivedType(typeof(TemplateImageValue), "image")]
[JsonDerivedType(typeof(TemplatePathSetValue), "paths")]
[JsonDerivedType(typeof(TemplatePartSelectionValue), "parts")]
public abstract record TemplateParameterValue
{
    /// <summary>
    /// Implementations must give the same text under any thread culture.
    /// </summary>
    public abstract string ToInvariantString();
}

public sealed record TemplateNumberValue(double Value) : TemplateParameterValue
{
    /// <summary>
    /// "R" with the invariant culture gives a dot separator and text that parses back to the same
    /// double, e.g. 0.1 gives "0.1".
    /// </summary>
    public override string ToInvariantString() =>
        Value.ToString("R", CultureInfo.InvariantCulture);
}

public sealed record TemplateIntegerValue(int Value) : TemplateParameterValue
{
    public override string ToInvariantString() =>
        Value.ToString(CultureInfo.InvariantCulture);
}

public sealed record TemplateTextValue(string Value) : TemplateParameterValue
{
    public override string ToInvariantString() => Value;
}

public sealed record TemplateEnumValue(string Value) : TemplateParameterValue
{
    public override string ToInvariantString() => Value;
}

public sealed record TemplateBooleanValue(bool Value) : TemplateParameterValue
{
    public override string ToInvariantString() => Value ? "true" : "false";
}

public sealed record TemplateColorValue(string Value) : TemplateParameterValue
{
    /// <summary>
    /// Upper-casing makes "#ff00aa" and "#FF00AA" render identically.
    /// </summary>
    public override string ToInvariantString() => Value.ToUpperInvariant();
}

public sealed record TemplateRangeValue(double Value) : TemplateParameterValue
{
    public override string ToInvariantString() =>
        Value.ToString("R", CultureInfo.InvariantCulture);
}

public sealed record TemplateFileValue(
    string HandleId,
    string FileName,
    string MediaType,
    long Length,
    string ContentSha256) : TemplateParameterValue
{
    /// <summary>
    /// HandleId and FileName are left out, so two uploads of the same bytes and media type render
    /// alike; the hash is lower-cased so its letter case cannot change the result.
    /// </summary>
    public override string ToInvariantString() =>
        $"sha256:{ContentSha256.ToLowerInvariant()};bytes:{Length};type:{MediaType}";
}

public sealed record TemplateImageValue(
    string HandleId,
    string FileName,
    string MediaType,
    long Length,
    string ContentSha256,
    int PixelWidth,
    int PixelHeight) : TemplateParameterValue
{
    /// <summary>
    /// Pixel size is added as width x height, e.g. "pixels:640x480".
    /// </summary>
    public override string ToInvariantString() =>
        $"sha256:{ContentSha256.ToLowerInvariant()};bytes:{Length};pixels:{PixelWidth}x{PixelHeight};type:{MediaType}";
}
