/*
 * Turns a template definition, its generation context and the caller's parameter values into a
 * lowercase hex SHA-256 string that changes whenever any encoded input changes. Compute first
 * rejects invalid parameters or context. It then writes a fixed tag, the encoding version, the
 * definition's identity and the context into one binary stream, followed by each visible parameter
 * in ordinal id order. WriteValue encodes each value by its runtime type, and WriteNumber and
 * WriteAsset normalize numbers and asset digests so equal inputs give identical bytes.
 */
using TorviNia.Core.Models;
using System.Security.Cryptography;
using System.Text;
namespace TorviNia.Core.Templates;

/// <summary>
/// Builds a deterministic fingerprint for validated template inputs, including
/// all tessellation-affecting context.
/// </summary>
public static class TemplateInputFingerprint
{
    /// <summary>
    /// Encoding version 2: each path keeps its points and hole flag together.
    /// </summary>
    public const int EncodingVersion = 2;

    /// <summary>Computes SHA-256 over provider identity, context and asset digests.</summary>
    public static string Compute(
        ParametricTemplateDefinition definition,
        TemplateGenerationContext context,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(parameters);
        // Invalid parameters throw with every issue message joined, so only values the validator
        // accepts are ever hashed.
        var validation = TemplateParameterValidator.Validate(definition, parameters);
        if (!validation.IsValid)
        {
            throw new ArgumentException(string.Join(
                "；", validation.Issues.Select(issue => issue.Message)), nameof(parameters));
        }
        if (!double.IsFinite(context.WorkspaceWidth) || context.WorkspaceWidth <= 0 ||
            !double.IsFinite(context.WorkspaceDepth) || context.WorkspaceDepth <= 0 ||
            context.QualityLevel < 0 || string.IsNullOrWhiteSpace(context.FontAssetFingerprint))
        {
            throw new ArgumentException(
                "模板生成上下文包含无效尺寸、质量或字体身份。", nameof(context));
        }

        using var stream = new MemoryStream();
        // leaveOpen is true, so disposing the writer at the end of this block flushes it without
        // closing the stream that the hash reads afterwards.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // BinaryWriter prefixes each string with its length, so adjacent fields cannot run
            // together: ids "ab" then "c" give different bytes from "a" then "bc". Changing any
            // written field, its order or EncodingVersion changes every fingerprint.
            writer.Write("brinelor.template-input");
            writer.Write(EncodingVersion);
            writer.Write(definition.ProviderId);
            writer.Write(definition.Id);
            writer.Write(definition.Version);
            writer.Write(definition.GeneratorId);
            writer.Write(definition.GeneratorVersion);
            writer.Write(definition.ParameterSchemaVersion);
            writer.Write(context.WorkspaceWidth);
            writer.Write(context.WorkspaceDepth);
            writer.Write(context.QualityLevel);
            writer.Write(context.FontAssetFingerprint);
            // Sorting by ordinal id makes the bytes independent of the order in which the
            // definition declares its parameters.
            foreach (var descriptor in definition.Parameters.OrderBy(
                p => p.Id, StringComparer.Ordinal))
            {
                // Hidden parameters and ids without a supplied value are skipped, so editing a
                // hidden value leaves the fingerprint unchanged.
                if (!TemplateParameterValidator.IsVisible(descriptor, parameters) ||
                    !parameters.TryGetValue(descriptor.Id, out var value))
                {
                    continue;
                }
                writer.Write(descriptor.Id);
                // Kind is written as its numeric enum value, so renumbering the enum changes
                // existing fingerprints.
                writer.Write((int)descriptor.Kind);
                WriteValue(writer, value);
            }
        }
        // GetBuffer returns the whole backing array, including unused capacity, so only the first
        // Length bytes are hashed; checked throws rather than truncating a stream longer than
        // int.MaxValue.
        return Convert.ToHexString(SHA256.HashData(
            stream.GetBuffer().AsSpan(0, checked((int)stream.Length)))).ToLowerInvariant();
    }

    private static void WriteValue(BinaryWriter writer, TemplateParameterValue value)
    {
        switch (value)
        {
            case TemplateNumberValue number:
                WriteNumber(writer, number.Value);
                break;
            case TemplateIntegerValue integer:
                writer.Write(integer.Value);
                break;
            case TemplateRangeValue range:
                WriteNumber(writer, range.Value);
                break;
            case TemplateTextValue text:
                writer.Write(text.Value);
                break;
            case TemplateEnumValue item:
                writer.Write(item.Value);
                break;
            case TemplateBooleanValue boolean:
                writer.Write(boolean.Value);
                break;
            case TemplateColorValue color:
                // Colors are uppercased, so "#ff0000" and "#FF0000" hash alike.
                writer.Write(color.Value.ToUpperInvariant());
                break;
            case TemplatePathSetValue paths:
                writer.Write(paths.Paths.Count);
                // Paths and their points keep the caller's order, so reordering them changes the
                // fingerprint; each path's hole flag is written right before its own points.
                foreach (var path in paths.Paths)
                {
                    writer.Write(path.IsHole);
                    writer.Write(path.Points.Count);
                    foreach (CadVector2 point in path.Points)
                    {
                        WriteNumber(writer, point.X);
                        WriteNumber(writer, point.Y);
                    }
                }
                break;
            case TemplatePartSelectionValue selection:
                writer.Write(selection.Selections.Count);
                // Selections are written as a count and then as pairs sorted by ordinal key, so
                // dictionary enumeration order does not affect the bytes.
                foreach (var group in selection.Selections.OrderBy(
                    p => p.Key, StringComparer.Ordinal))
                {
                    writer.Write(group.Key);
                    writer.Write(group.Value);
                }
                break;
            case TemplateFileValue file:
                WriteAsset(writer, file.ContentSha256, file.Length, file.MediaType);
                break;
            case TemplateImageValue image:
                WriteAsset(writer, image.ContentSha256, image.Length, image.MediaType);
                writer.Write(image.PixelWidth);
                writer.Write(image.PixelHeight);
                break;
            // Any value type without a case here throws, so a new value type needs an encoding
            // added before it can be fingerprinted.
            default:
                throw new NotSupportedException("模板输入类型尚未登记内容摘要编码。");
        }
    }

    private static void WriteNumber(BinaryWriter writer, double number)
    {
        if (!double.IsFinite(number))
        {
            throw new ArgumentException("摘要不接受非有限坐标或参数。");
        }
        // -0.0 compares equal to 0d and is written as +0.0; without this the two zeros would
        // produce different bytes and different fingerprints.
        writer.Write(number == 0d ? 0d : number);
    }

    private static void WriteAsset(
        BinaryWriter writer, string hash, long length, string mediaType)
    {
        // Only the content hash is lowercased; the media type is written as given, so a difference
        // in its case still changes the fingerprint.
        writer.Write(hash.ToLowerInvariant());
        writer.Write(length);
        writer.Write(mediaType);
    }
}
