using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorviNia.Core.Templates;

/// <summary>
/// Scalar-only codec between a template's invariant-culture inputs and the trimmed
/// text recorded in a solid's <c>Template.params</c>. Every parameter kind is either
/// a lossless scalar codec or rejected, so values the user never confirmed are not
/// fabricated.
/// </summary>
public static class TemplateParameterRecordCodec
{
    /// <summary>
    /// Whether a parameter kind is in the scalar subset: text that round-trips
    /// losslessly under invariant formatting (a number, a string token, a named option,
    /// a flag or a color). Path, Image, Part and File are not scalar.
    /// </summary>
    public static bool IsScalarKind(TemplateParameterKind kind) => kind switch
    {
        TemplateParameterKind.Number
            or TemplateParameterKind.Range
            or TemplateParameterKind.WholeNumber
            or TemplateParameterKind.Text
            or TemplateParameterKind.Enum
            or TemplateParameterKind.StandardSize
            or TemplateParameterKind.Boolean
            or TemplateParameterKind.Color => true,
        TemplateParameterKind.PathSet
            or TemplateParameterKind.Image
            or TemplateParameterKind.PartSelection
            or TemplateParameterKind.File => false,
        _ => false,
    };

    /// <summary>
    /// A definition is re-editable only when its mesh is wholly described by invariant
    /// scalar inputs. Templates carrying online execution records are excluded, and
    /// every non-scalar parameter kind (Path, Image, Part, File) is rejected rather
    /// than defaulted.
    /// </summary>
    public static bool SupportsRecordedReedit(ParametricTemplateDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // The nameplate template is excluded from the generic re-edit route.
        return definition.ResultKind == TemplateResultKind.GeneratedMesh &&
            definition.OnlineExecution is null &&
            definition.Id != NameplateTemplateDefinition.Definition.Id &&
            definition.Parameters.Count > 0 &&
            definition.Parameters.All(parameter => IsScalarKind(parameter.Kind));
    }

    /// <summary>
    /// Recorded text to a typed scalar value, or null when the text cannot be read
    /// losslessly. Numbers and ranges use <see cref="CultureInfo.InvariantCulture"/>;
    /// Number and Range stay distinct so the exact kind is reproduced.
    /// </summary>
    public static TemplateParameterValue? TryParse(
        TemplateParameterDescriptor descriptor, string text)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (text is null)
        {
            return null;
        }
        switch (descriptor.Kind)
        {
            case TemplateParameterKind.Number:
                // NumberStyles.Float accepts exponents but not thousands separators, and
                // infinities or NaN are rejected after parsing.
                if (!double.TryParse(
                    text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
                    !double.IsFinite(number))
                {
                    return null;
                }
                return new TemplateNumberValue(number);
            case TemplateParameterKind.Range:
                if (!double.TryParse(
                    text, NumberStyles.Float, CultureInfo.InvariantCulture, out var range) ||
                    !double.IsFinite(range))
                {
                    return null;
                }
                return new TemplateRangeValue(range);
            case TemplateParameterKind.WholeNumber:
                // Values outside the int range fail to parse and fall back to the default in
                // Restore.
                if (!int.TryParse(text, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var integer))
                {
                    return null;
                }
                return new TemplateIntegerValue(integer);
            case TemplateParameterKind.Text:
                // Text, enum and color values are taken as they are; whether they are valid
                // options is not checked here.
                return new TemplateTextValue(text);
            case TemplateParameterKind.Enum:
            case TemplateParameterKind.StandardSize:
                return new TemplateEnumValue(text);
            case TemplateParameterKind.Boolean:
                // Only the exact lowercase tokens "true" and "false" are read; "True" or "1" give
                // null.
                return text switch
                {
                    "true" => new TemplateBooleanValue(true),
                    "false" => new TemplateBooleanValue(false),
                    _ => null,
                };
            case TemplateParameterKind.Color:
                return new TemplateColorValue(text);
            case TemplateParameterKind.PathSet:
            case TemplateParameterKind.Image:
            case TemplateParameterKind.PartSelection:
            case TemplateParameterKind.File:
                // Non-scalar kinds are never reconstructed from recorded text.
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Every definition parameter mapped to its parsed recorded value. A missing or
    /// unparsable entry keeps the descriptor default so mixed-version markers degrade
    /// without guessing; recorded entries for unknown ids are ignored.
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> Restore(
        ParametricTemplateDefinition definition,
        IReadOnlyDictionary<string, string> recorded)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(recorded);
        var restored = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        foreach (var descriptor in definition.Parameters)
        {
            // An unparsable recorded value falls back to the default just as a missing one does,
            // so Restore always returns every defined parameter.
            restored[descriptor.Id] = recorded.TryGetValue(descriptor.Id, out var text)
                ? TryParse(descriptor, text) ?? descriptor.DefaultValue
                : descriptor.DefaultValue;
        }
        return restored;
    }
}
