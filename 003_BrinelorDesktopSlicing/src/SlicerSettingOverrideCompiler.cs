/*
 * Checks requested slicer setting overrides against the resolved profile's setting definitions and
 * returns the accepted ones sorted by key. Compile looks up each key's definition and rejects keys
 * that are malformed or not in the profile. It then passes each value to the type-driven
 * ValidateValue. That method branches on the lower-cased value type: free-text types get only
 * length and NUL checks, JSON containers are parsed and arrays are compared item by item with the
 * profile's current value, and numeric types are parsed with invariant culture and checked against
 * optional minimum and maximum bounds. Any failure throws an exception that carries a resource key
 * and its arguments next to an English message, so no partial result is ever returned.
 */
using System.Globalization;
using System.Text.Json;

namespace Brinelor.Desktop.Slicing;

public sealed class SlicerSettingOverrideCompiler
{
    /// <summary>
    /// Upper limit of 32768 UTF-16 characters, shared by the single-line check and the structured
    /// text check.
    /// </summary>
    public const int MaximumValueLength = 32 * 1024;

    /// <summary>
    /// Builds a NativeKey lookup from the resolved settings, then validates every override. The
    /// first failing entry throws, so callers get either all overrides or none. An empty override
    /// map yields an empty result.
    /// </summary>
    public IReadOnlyDictionary<string, string> Compile(
        IReadOnlyList<EngineSettingDefinition> resolvedSettings,
        IReadOnlyDictionary<string, string> requestedOverrides)
    {
        ArgumentNullException.ThrowIfNull(resolvedSettings);
        ArgumentNullException.ThrowIfNull(requestedOverrides);

        // ToDictionary throws on a repeated NativeKey, so the resolved settings must have unique
        // keys. The lookup is case-sensitive, so 'Layer_Height' does not match 'layer_height'.
        var definitions = resolvedSettings.ToDictionary(
            static setting => setting.NativeKey,
            StringComparer.Ordinal);

        // The ordinal sorted map gives the returned overrides a stable order that does not depend
        // on the caller's enumeration order.
        var validatedOverrides = new SortedDictionary<string, string>(StringComparer.Ordinal);

        foreach (var (key, value) in requestedOverrides)
        {
            // The key's shape is checked before the lookup, so a malformed key reports InvalidKey
            // rather than the not-in-profile error.
            ValidateKey(key);
            if (!definitions.TryGetValue(key, out var definition))
                throw new InvalidOperationException($"参数 {key} 不属于当前 resolved Profile。");

            ValidateValue(definition, value);
            validatedOverrides[key] = value;
        }

        return validatedOverrides;
    }

    /// <summary>
    /// Baseline check for single-line values: it rejects more than MaximumValueLength characters
    /// and any NUL, CR or LF. Scalar types reach it only after the branches that allow line breaks
    /// have already returned.
    /// </summary>
    public static void ValidateValue(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        if (value.Length > MaximumValueLength)
        {
            throw ValidationFailure(
                "ParameterEditor.Validation.ValueTooLong",
                $"Setting {key} exceeds {MaximumValueLength} characters.",
                key,
                MaximumValueLength);
        }

        if (value.IndexOfAny(['\0', '\r', '\n']) >= 0)
        {
            throw ValidationFailure(
                "ParameterEditor.Validation.InvalidCharacters",
                $"Setting {key} cannot contain NUL or literal line breaks.",
                key);
        }
    }

    /// <summary>
    /// Validates a profile setting value. Invalid types, numbers, disallowed values,
    /// and literal line breaks in single-line values fail closed.
    /// </summary>
    public static void ValidateValue(EngineSettingDefinition definition, string value)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // Type names match case-insensitively, so 'Int' and 'int' take the same branch. An
        // unrecognised type ends up with only the single-line check.
        var type = definition.ValueType.ToLowerInvariant();
        // G-code and multiline values may span several lines; only the length and NUL limits apply
        // to them.
        if (type is "gcode")
        {
            ValidateStructuredText(definition.NativeKey, value, allowNewLines: true);
            return;
        }

        if (type is "multiline")
        {
            ValidateStructuredText(definition.NativeKey, value, allowNewLines: true);
            return;
        }

        // The literal nil skips every further check. Any other value continues, so a
        // nullable-number such as '12' is still parsed and bounded below.
        if (type is "nullable-number" or "nullable-bool" && value == "nil")
            return;

        // A valid nullable-bool value passes through the remaining steps without further
        // restriction, because its type is not numeric.
        if (type is "nullable-bool" && value is not ("0" or "1" or "true" or "false"))
            throw ValidationFailure(
                "ParameterEditor.Validation.NullableBoolean",
                $"Setting {definition.NativeKey} only accepts nil, 0, 1, true, or false.",
                definition.NativeKey);

        // JSON containers may span several lines. The root must match the declared kind, and
        // arrays must also keep the shape of the profile's current value.
        if (type is "array" or "object")
        {
            ValidateStructuredText(definition.NativeKey, value, allowNewLines: true);
            ValidateJsonContainer(definition.NativeKey, value, type);

            if (type is "array")
                ValidateArrayElements(definition, value);

            return;
        }

        // From this point on, the value must fit on a single line.
        ValidateValue(definition.NativeKey, value);

        if (type is "bool" && value is not ("true" or "false"))
            throw ValidationFailure(
                "ParameterEditor.Validation.Boolean",
                $"Setting {definition.NativeKey} only accepts true or false.",
                definition.NativeKey);

        if (type is "bool-int" && value is not ("0" or "1"))
            throw ValidationFailure(
                "ParameterEditor.Validation.BooleanInteger",
                $"Setting {definition.NativeKey} only accepts 0 or 1.",
                definition.NativeKey);

        // Enum values are restricted only when the definition lists allowed values; with none
        // listed, any single-line string is accepted. The comparison is ordinal, so case must
        // match.
        if (type is "enum" && definition.AllowedValues is { Count: > 0 } &&
            !definition.AllowedValues.Contains(value, StringComparer.Ordinal))
        {
            var allowed = string.Join(", ", definition.AllowedValues);
            throw ValidationFailure(
                "ParameterEditor.Validation.AllowedValues",
                $"Setting {definition.NativeKey} only accepts: {allowed}.",
                definition.NativeKey,
                allowed);
        }

        // Types not listed in RequiresNumericLiteral, such as enum or bool, finish here.
        if (!RequiresNumericLiteral(type))
            return;

        // Only percent types may carry a trailing '%', which is stripped before parsing: '50%'
        // parses as 50 and is bounded as 50. For any other numeric type, '50%' fails to parse.
        var percent = type is "percent" or "float-or-percent" && value.EndsWith('%');
        var numericLiteral = percent
            ? value[..^1]
            : value;
        // NumberStyles.Float accepts surrounding whitespace, a sign, decimals and exponents. An
        // int setting therefore accepts '1e3' as 1000 but rejects '2.5'. Overflowing literals such
        // as '1e400', and the Infinity and NaN strings, fail the finiteness check.
        if (!double.TryParse(
                numericLiteral,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var numericValue) ||
            !double.IsFinite(numericValue) ||
            (type == "int" && numericValue != Math.Truncate(numericValue)))
        {
            throw ValidationFailure(
                "ParameterEditor.Validation.NumericLiteral",
                $"Setting {definition.NativeKey} requires a valid {type} literal.",
                definition.NativeKey,
                type);
        }

        // Bounds are stored on the definition as strings and are compared against the value after
        // any percent sign has been removed.
        ValidateBound(definition.NativeKey, numericValue, definition.MinimumValue, isMinimum: true);
        ValidateBound(definition.NativeKey, numericValue, definition.MaximumValue, isMinimum: false);
    }

    /// <summary>
    /// Types whose value must parse as a number. A nullable-number reaches this check only when its
    /// value is not nil.
    /// </summary>
    private static bool RequiresNumericLiteral(string valueType) =>
        valueType is "int" or "float" or "number" or "number-string" or
            "percent" or "float-or-percent" or "nullable-number";

    /// <summary>
    /// Length and NUL check for types that may span several lines. When allowNewLines is false, it
    /// also rejects CR and LF.
    /// </summary>
    private static void ValidateStructuredText(string key, string value, bool allowNewLines)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length > MaximumValueLength || value.Contains('\0'))
        {
            throw ValidationFailure(
                "ParameterEditor.Validation.StructuredValue",
                $"Setting {key} is too long or contains NUL.",
                key);
        }

        if (!allowNewLines && value.IndexOfAny(['\r', '\n']) >= 0)
        {
            throw ValidationFailure(
                "ParameterEditor.Validation.InvalidCharacters",
                $"Setting {key} cannot contain literal line breaks.",
                key);
        }
    }

    /// <summary>
    /// Parses strictly, with no comments, no trailing commas and nesting capped at 64 levels, then
    /// requires the root to be the declared array or object. A parse error becomes InvalidJson. The
    /// JsonType failure thrown inside the try is not a JsonException, so it passes through
    /// unchanged.
    /// </summary>
    private static void ValidateJsonContainer(string key, string value, string expectedType)
    {
        try
        {
            using var document = JsonDocument.Parse(value, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64
            });
            var expected = expectedType == "array"
                ? JsonValueKind.Array
                : JsonValueKind.Object;
            if (document.RootElement.ValueKind != expected)
                throw ValidationFailure(
                    "ParameterEditor.Validation.JsonType",
                    $"Setting {key} must be a JSON {expectedType}.",
                    key,
                    expectedType);
        }
        catch (JsonException exception)
        {
            throw ValidationFailure(
                "ParameterEditor.Validation.InvalidJson",
                $"Setting {key} is not valid JSON {expectedType}.",
                exception,
                key,
                expectedType);
        }
    }

    /// <summary>
    /// Compares the candidate array with the profile's current value, held in definition.Value. If
    /// either root is not an array, no item checks run. If the baseline itself is not valid JSON,
    /// every override of this setting is rejected with InvalidArrayJson. Item counts must match
    /// exactly: a three-item baseline rejects a two-item candidate.
    /// </summary>
    private static void ValidateArrayElements(EngineSettingDefinition definition, string value)
    {
        try
        {
            using var baselineDocument = JsonDocument.Parse(definition.Value);
            using var candidateDocument = JsonDocument.Parse(value);
            if (baselineDocument.RootElement.ValueKind != JsonValueKind.Array ||
                candidateDocument.RootElement.ValueKind != JsonValueKind.Array)
                return;

            var baseline = baselineDocument.RootElement.EnumerateArray().ToArray();
            var candidate = candidateDocument.RootElement.EnumerateArray().ToArray();
            if (baseline.Length != candidate.Length)
                throw ValidationFailure(
                    "ParameterEditor.Validation.ArrayLength",
                    $"Setting {definition.NativeKey} must keep {baseline.Length} array items.",
                    definition.NativeKey,
                    baseline.Length);

            // Items are paired by position, so each item is checked against the baseline item at
            // the same index.
            for (var index = 0; index < baseline.Length; index++)
                ValidateArrayElement(definition, baseline[index], candidate[index], index);
        }
        catch (JsonException exception)
        {
            throw ValidationFailure(
                "ParameterEditor.Validation.InvalidArrayJson",
                $"The baseline or current array for setting {definition.NativeKey} is not valid JSON.",
                exception,
                definition.NativeKey);
        }
    }

    /// <summary>
    /// Checks one item against its baseline counterpart. JSON kinds must match, numeric strings and
    /// numbers are parsed and held to the setting's minimum and maximum, and string items are
    /// checked against the allowed values.
    /// </summary>
    private static void ValidateArrayElement(
        EngineSettingDefinition definition,
        JsonElement baseline,
        JsonElement candidate,
        int index)
    {
        // A kind mismatch fails first: a baseline of 5 against a candidate of "5" is Number versus
        // String.
        if (baseline.ValueKind != candidate.ValueKind)
            throw ValidationFailure(
                "ParameterEditor.Validation.ArrayItemType",
                 $"Item {index + 1} of setting {definition.NativeKey} must remain {baseline.ValueKind}.",
                definition.NativeKey,
                index + 1,
                baseline.ValueKind);

        // A string item whose baseline parses as a finite number is treated as numeric text. With
        // baseline "200", which is integral, "205" passes but "205.5" fails as an integer. With
        // baseline "0.4", a candidate of "1" is accepted as a number.
        if (baseline.ValueKind == JsonValueKind.String)
        {
            var baselineString = baseline.GetString() ?? string.Empty;
            var candidateString = candidate.GetString() ?? string.Empty;
            if (double.TryParse(
                    baselineString,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var baselineNumber) &&
                double.IsFinite(baselineNumber))
            {
                if (!double.TryParse(
                        candidateString,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var candidateNumber) ||
                    !double.IsFinite(candidateNumber) ||
                    (baselineNumber == Math.Truncate(baselineNumber) &&
                     candidateNumber != Math.Truncate(candidateNumber)))
                {
                    // The reported type follows the baseline, not the candidate.
                    var type = baselineNumber == Math.Truncate(baselineNumber)
                        ? "integer"
                        : "number";
                    throw ValidationFailure(
                        "ParameterEditor.Validation.ArrayItemNumber",
                        $"Item {index + 1} of setting {definition.NativeKey} requires a valid {type}.",
                        definition.NativeKey,
                        index + 1,
                        type);
                }

                // The setting-wide minimum and maximum apply to each numeric item on its own.
                ValidateBound(definition.NativeKey, candidateNumber, definition.MinimumValue, isMinimum: true);
                ValidateBound(definition.NativeKey, candidateNumber, definition.MaximumValue, isMinimum: false);
            }

            // Allowed values apply to every string item, numeric or not, after the numeric checks.
            if (definition.AllowedValues is { Count: > 0 } &&
                !definition.AllowedValues.Contains(candidateString, StringComparer.Ordinal))
            {
                var allowed = string.Join(", ", definition.AllowedValues);
                throw ValidationFailure(
                    "ParameterEditor.Validation.ArrayItemAllowedValues",
                    $"Item {index + 1} of setting {definition.NativeKey} only accepts: {allowed}.",
                    definition.NativeKey,
                    index + 1,
                    allowed);
            }

            return;
        }

        // Number items are bounded like scalar values. Other kinds, such as objects, are accepted
        // once their kind matches.
        if (baseline.ValueKind == JsonValueKind.Number &&
            (!candidate.TryGetDouble(out var candidateElementNumber) || !double.IsFinite(candidateElementNumber)))
        {
            throw ValidationFailure(
                "ParameterEditor.Validation.ArrayItemNumeric",
                $"Item {index + 1} of setting {definition.NativeKey} requires a valid number.",
                definition.NativeKey,
                index + 1);
        }

        if (baseline.ValueKind == JsonValueKind.Number)
        {
            // GetDouble cannot fail here, because the check just above already confirmed that
            // TryGetDouble succeeds for Number items.
            var boundedNumber = candidate.GetDouble();
            ValidateBound(definition.NativeKey, boundedNumber, definition.MinimumValue, isMinimum: true);
            ValidateBound(definition.NativeKey, boundedNumber, definition.MaximumValue, isMinimum: false);
        }
    }

    /// <summary>
    /// Skips the check when the bound is null or does not parse with invariant culture. Otherwise a
    /// value of 0.04 against a minimum of '0.05' throws Minimum with arguments [key, 0.05]. A value
    /// equal to the bound passes, because the comparison is strict.
    /// </summary>
    private static void ValidateBound(
        string key,
        double value,
        string? bound,
        bool isMinimum)
    {
        if (bound is null || !double.TryParse(
                bound,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var boundary))
        {
            return;
        }

        if ((isMinimum && value < boundary) || (!isMinimum && value > boundary))
        {
            var resourceKey = isMinimum
                ? "ParameterEditor.Validation.Minimum"
                : "ParameterEditor.Validation.Maximum";
            // Range failures use a separate type derived from ArgumentOutOfRangeException. A catch
            // for SlicerSettingValidationException alone will not see them, though both types
            // implement ISlicerSettingValidationFailure.
            throw new SlicerSettingRangeValidationException(
                resourceKey,
                [key, boundary],
                "value",
                $"Setting {key} must be {(isMinimum ? "at least" : "at most")} {boundary}.");
        }
    }

    /// <summary>
    /// Native keys must be non-blank and contain only ASCII letters, digits and underscores:
    /// 'layer_height' passes, while 'layer-height' and 'layer height' fail.
    /// </summary>
    private static void ValidateKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key) ||
            key.Any(static character => !char.IsAsciiLetterOrDigit(character) && character != '_'))
        {
            throw new SlicerSettingValidationException(
                "ParameterEditor.Validation.InvalidKey",
                [key],
                $"Invalid native setting key: {key}",
                "key");
        }
    }

    /// <summary>
    /// Builds the common failure with the parameter name 'value', keeping the resource arguments in
    /// the order given.
    /// </summary>
    private static SlicerSettingValidationException ValidationFailure(
        string resourceKey,
        string message,
        params object[] resourceArguments) =>
        new(resourceKey, resourceArguments, message, "value");

    /// <summary>
    /// Same as the overload above, but keeps the JSON parse exception as the inner exception.
    /// </summary>
    private static SlicerSettingValidationException ValidationFailure(
        string resourceKey,
        string message,
        Exception innerException,
        params object[] resourceArguments) =>
        new(resourceKey, resourceArguments, message, "value", innerException);
}

/// <summary>
/// An ArgumentException that also exposes a resource key and its argument list next to the English
/// message.
/// </summary>
public sealed class SlicerSettingValidationException(
    string resourceKey,
    IReadOnlyList<object> resourceArguments,
    string message,
    string parameterName,
    Exception? innerException = null) : ArgumentException(message, parameterName, innerException),
    ISlicerSettingValidationFailure
{
    public string ResourceKey { get; } = resourceKey;
    public IReadOnlyList<object> ResourceArguments { get; } = resourceArguments;
}

/// <summary>
/// Counterpart for range failures. Its base constructor takes the parameter name before the
/// message.
/// </summary>
public sealed class SlicerSettingRangeValidationException(
    string resourceKey,
    IReadOnlyList<object> resourceArguments,
    string parameterName,
    string message) : ArgumentOutOfRangeException(parameterName, message), ISlicerSettingValidationFailure
{
    public string ResourceKey { get; } = resourceKey;
    public IReadOnlyList<object> ResourceArguments { get; } = resourceArguments;
}
