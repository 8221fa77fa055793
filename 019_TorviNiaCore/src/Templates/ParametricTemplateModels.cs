/*
 * Checks submitted parameter values against a template's declared parameters and collects every
 * problem as a coded issue instead of stopping at the first one. Validate first flags keys that no
 * descriptor declares. It then walks the descriptors, skipping hidden ones unless they opt in and
 * reporting missing required values. Each present value goes to a per-kind check that pairs the
 * descriptor's kind with the value's runtime type. Numeric kinds share one range check, file-like
 * kinds share one metadata check, and all helpers append to the single issue list created in
 * Validate.
 */
namespace TorviNia.Core.Templates;

using System.Text.RegularExpressions;
using TorviNia.Core.Models;

public static class TemplateParameterValidator
{
    public static TemplateValidationResult Validate(
        ParametricTemplateDefinition definition,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(values);
        var issues = new List<TemplateValidationIssue>();
        // The comparison is ordinal, so an id that differs only in case is unknown; for example,
        // "Width" does not match a declared "width".
        var knownIds = definition.Parameters.Select(parameter => parameter.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var id in values.Keys.Where(id => !knownIds.Contains(id)))
        {
            issues.Add(new(id, "unknown", "模板包含未声明的参数。"));
        }

        foreach (var descriptor in definition.Parameters)
        {
            // Visibility is judged against the submitted values themselves, so a hidden
            // parameter's missing or bad value raises no issue unless ValidateWhenHidden is set.
            if (!descriptor.ValidateWhenHidden && !IsVisible(descriptor, values)) continue;
            if (!values.TryGetValue(descriptor.Id, out var value))
            {
                // A missing optional value is not an error and skips all further checks for that
                // descriptor.
                if (descriptor.IsRequired) issues.Add(new(descriptor.Id, "required", "参数不能为空。"));
                continue;
            }

            ValidateValue(descriptor, value, issues);
        }

        return new(issues);
    }

    public static bool IsVisible(
        TemplateParameterDescriptor descriptor,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(values);
        // A descriptor with no controlling parameter is always visible. Otherwise it is visible
        // only when that parameter is present and its invariant string equals VisibleWhenValue
        // ignoring case; for example, "TRUE" matches "true".
        if (descriptor.VisibleWhenParameterId is null) return true;
        return values.TryGetValue(descriptor.VisibleWhenParameterId, out var value) &&
            string.Equals(value.ToInvariantString(), descriptor.VisibleWhenValue, StringComparison.OrdinalIgnoreCase);
    }

    private static void ValidateValue(
        TemplateParameterDescriptor descriptor,
        TemplateParameterValue value,
        List<TemplateValidationIssue> issues)
    {
        // Matching on the tuple means a value whose runtime type does not fit the declared kind,
        // such as a TemplateTextValue for a Number descriptor, falls to the default "type" issue.
        switch (descriptor.Kind, value)
        {
            case (TemplateParameterKind.Number, TemplateNumberValue number):
                ValidateNumber(descriptor, number.Value, issues);
                break;
            case (TemplateParameterKind.WholeNumber, TemplateIntegerValue whole):
                ValidateNumber(descriptor, whole.Value, issues);
                break;
            case (TemplateParameterKind.Text, TemplateTextValue text):
                // Required text that is blank or whitespace is an error and skips the length
                // check; optional blank text passes.
                if (descriptor.IsRequired && string.IsNullOrWhiteSpace(text.Value))
                {
                    issues.Add(new(descriptor.Id, "required", "文本不能为空。"));
                }
                else if (descriptor.MaxLength is { } maximumLength)
                {
                    // Counting runes treats a surrogate pair as one character, so an emoji counts
                    // as 1 rather than the 2 UTF-16 units that Length reports.
                    var count = descriptor.CountUnicodeScalars
                        ? text.Value.EnumerateRunes().Count()
                        : text.Value.Length;
                    if (count > maximumLength) issues.Add(new(descriptor.Id, "length", $"文本长度不能超过 {maximumLength}。"));
                }
                break;
            case (TemplateParameterKind.Enum or TemplateParameterKind.StandardSize, TemplateEnumValue enumeration):
                // A null allowlist rejects every value, so Enum and StandardSize descriptors need
                // AllowedValues to accept anything.
                if (descriptor.AllowedValues is null ||
                    !descriptor.AllowedValues.Contains(enumeration.Value, StringComparer.Ordinal))
                {
                    issues.Add(new(descriptor.Id, "allowlist", "参数值不在允许列表中。"));
                }
                break;
            case (TemplateParameterKind.Boolean, TemplateBooleanValue):
                break;
            case (TemplateParameterKind.Color, TemplateColorValue color):
                if (!Regex.IsMatch(color.Value, "^#[0-9A-Fa-f]{6}$")) issues.Add(new(descriptor.Id, "color", "颜色必须使用 #RRGGBB 格式。"));
                break;
            case (TemplateParameterKind.Range, TemplateRangeValue range):
                ValidateNumber(descriptor, range.Value, issues);
                break;
            case (TemplateParameterKind.File, TemplateFileValue file):
                ValidateFile(descriptor, file.HandleId, file.FileName, file.MediaType, file.Length,
                    file.ContentSha256, issues);
                break;
            case (TemplateParameterKind.Image, TemplateImageValue image):
                ValidateFile(descriptor, image.HandleId, image.FileName, image.MediaType, image.Length,
                    image.ContentSha256, issues);
                // Each side must be 1 to 8192, and the product is widened to long before the
                // comparison; 5000 by 5000 passes the side limits, but its 25,000,000 pixels
                // exceed the cap.
                if (image.PixelWidth is < 1 or > 8192 || image.PixelHeight is < 1 or > 8192 ||
                    (long)image.PixelWidth * image.PixelHeight > 20_000_000)
                {
                    issues.Add(new(descriptor.Id, "pixels", "图片像素尺寸超过安全上限。"));
                }
                break;
            case (TemplateParameterKind.PathSet, TemplatePathSetValue paths):
                // The path count is checked first and breaks early, so points are only summed when
                // there are 1 to 4096 paths.
                if (paths.Paths.Count is < 1 or > 4096)
                {
                    issues.Add(new(descriptor.Id, "paths", "二维路径数量、点数或坐标无效。"));
                    break;
                }
                var totalPoints = paths.Paths.Sum(path => path.Points.Count);
                // Every path needs at least 3 points, each finite and within ±1000 on both axes,
                // with at most 250,000 points across all paths.
                if (totalPoints > 250_000 || paths.Paths.Any(path =>
                    path.Points.Count < 3 ||
                    path.Points.Any(point =>
                        !double.IsFinite(point.X) || !double.IsFinite(point.Y) ||
                        Math.Abs(point.X) > 1000 || Math.Abs(point.Y) > 1000)))
                {
                    issues.Add(new(descriptor.Id, "paths", "二维路径数量、点数或坐标无效。"));
                }
                break;
            case (TemplateParameterKind.PartSelection, TemplatePartSelectionValue parts):
                if (parts.Selections.Count is < 1 or > 64 ||
                    parts.Selections.Any(item => string.IsNullOrWhiteSpace(item.Key) || string.IsNullOrWhiteSpace(item.Value)))
                {
                    issues.Add(new(descriptor.Id, "parts", "装配零件选择无效。"));
                }
                else if (descriptor.SelectionGroups is not null &&
                    (parts.Selections.Count != descriptor.SelectionGroups.Count ||
                    descriptor.SelectionGroups.Any(group => !parts.Selections.TryGetValue(group.Key, out var selected) ||
                        !group.Value.Contains(selected, StringComparer.Ordinal))))
                {
                    issues.Add(new(descriptor.Id, "parts-allowlist", "装配零件选择不在服务端允许列表中。"));
                }
                break;
            default:
                issues.Add(new(descriptor.Id, "type", "参数类型与模板声明不一致。"));
                break;
        }
    }

    private static void ValidateFile(
        TemplateParameterDescriptor descriptor,
        string handleId,
        string fileName,
        string mediaType,
        long length,
        string contentSha256,
        List<TemplateValidationIssue> issues)
    {
        // The name must be bare: Path.GetFileName leaves it unchanged and it holds no slash,
        // backslash or colon. The length must be 1 byte to 20,971,520 bytes, which is 20 × 1024 ×
        // 1024.
        var invalidMetadata = !Guid.TryParse(handleId, out _) ||
            string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName ||
            fileName.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || string.IsNullOrWhiteSpace(mediaType) ||
            length is < 1 or > 20_971_520;
        // The hash must be exactly 64 hex digits of either case, the hex length of a SHA-256
        // digest. Any metadata fault yields the same single "file" issue.
        if (invalidMetadata || contentSha256.Length != 64 || !contentSha256.All(Uri.IsHexDigit))
        {
            issues.Add(new(descriptor.Id, "file", "文件句柄、名称、类型、大小或 SHA-256 无效。"));
        }
    }

    private static void ValidateNumber(
        TemplateParameterDescriptor descriptor,
        double value,
        List<TemplateValidationIssue> issues)
    {
        // NaN stops here because comparisons with NaN are false, so it would otherwise pass the
        // range check unnoticed.
        if (!double.IsFinite(value))
        {
            issues.Add(new(descriptor.Id, "finite", "数值必须是有限值。"));
            return;
        }

        // Either bound may be absent, and the message shows a missing one as infinity. For
        // example, Minimum 0 with no Maximum and a value of -1 reports the range 0 to +∞.
        if (descriptor.Minimum is { } minimum && value < minimum ||
            descriptor.Maximum is { } maximum && value > maximum)
        {
            issues.Add(new(
                descriptor.Id,
                "range",
                $"数值必须位于 {descriptor.Minimum?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-∞"} 到 " +
                $"{descriptor.Maximum?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "+∞"} 之间。"));
        }
    }
}
