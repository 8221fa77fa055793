using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad.DesignTemplates.Online;

public sealed record OnlineTemplatePreviewScene(
    string Family,
    OnlineTemplateDrawLayout? DrawLayout,
    string Text,
    string FontId,
    IReadOnlyList<IReadOnlyList<bool>> QrMatrix,
    int QrQuietZone,
    IReadOnlyList<TemplatePath> Paths,
    OnlinePhotoPreviewAdjustments PhotoAdjustments,
    string Revision,
    string Error)
{
    public OnlineTemplatePreviewErrorKind ErrorKind { get; init; }

    public int ErrorValue { get; init; }

    public bool IsValid => string.IsNullOrWhiteSpace(Error);
}

public static class OnlineTemplatePreviewComposer
{
    private static OnlineTemplateDrawLayout? ResolveDrawLayout(
        OnlineTemplateExecutionDescriptor execution,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        OnlineTemplatePreviewResources? resources = execution.PreviewResources;
        if (resources is null)
        {
            return null;
        }

        // A missing, non-enum or empty sourceMesh selection falls back to the template-wide
        // layout.
        if (parameters.GetValueOrDefault("sourceMesh") is not TemplateEnumValue { Value: { Length: > 0 } selectedSourceMesh })
        {
            return resources.DrawLayout;
        }

        OnlineTemplateImageResource? sourceMesh =
            resources.SourceMeshes.FirstOrDefault(item => item.StableId == selectedSourceMesh);
        // An unmatched stable id also falls back to the template-wide layout.
        return sourceMesh?.DrawLayout ?? resources.DrawLayout;
    }

    /// <summary>
    /// Returns at the first failure, so Remaining is nonzero only for the uncovered-dots result.
    /// </summary>
    private static (string Error, OnlineTemplatePreviewErrorKind Kind, int Remaining) ValidateLinkPoints(IReadOnlyList<TemplatePath> paths)
    {
        if (paths.Count == 0)
        {
            return ("请在 7×7 点阵上绘制连接路径。", OnlineTemplatePreviewErrorKind.LinkPathRequired, 0);
        }

        HashSet<(int Row, int Column)> connected = [];
        foreach (TemplatePath path in paths)
        {
            if (path.Points.Count is < 2 or > 12)
            {
                return ("每条连接路径需要包含 2 到 12 个点。", OnlineTemplatePreviewErrorKind.LinkPathPointCount, 0);
            }

            (int Row, int Column)? previous = null;
            foreach (CadVector2 point in path.Points)
            {
                // Grid points sit 12 units apart with the centre dot at the origin, so X = -36
                // maps to column 0 and X = 36 to column 6. The checked cast throws
                // OverflowException for coordinates too large for an int rather than wrapping into
                // the grid.
                int column = checked((int)Math.Round(point.X / 12d)) + 3;
                // Row 0 is the top row because Y grows upward; for example Y = 24 rounds to 2 and
                // gives row 1.
                int row = 3 - checked((int)Math.Round(point.Y / 12d));
                // Rounding alone would accept points near a dot, so each point must also lie
                // within 0.01 of the exact dot position.
                if (row is < 0 or > 6 || column is < 0 or > 6 ||
                    Math.Abs(point.X - ((column - 3) * 12d)) > .01d ||
                    Math.Abs(point.Y - ((3 - row) * 12d)) > .01d)
                {
                    return ("连接路径必须落在 7×7 点阵上。", OnlineTemplatePreviewErrorKind.LinkPathOutsideGrid, 0);
                }

                // Adjacency allows diagonal steps, since both deltas only need to be at most 1. A
                // point equal to the previous one is rejected here before it reaches the repeat
                // check.
                if (previous is { } last &&
                    (Math.Abs(row - last.Row) > 1 || Math.Abs(column - last.Column) > 1 ||
                     row == last.Row && column == last.Column))
                {
                    return ("连接路径只能连接相邻点。", OnlineTemplatePreviewErrorKind.LinkPathNotAdjacent, 0);
                }

                // The set spans all paths, so a dot may appear in only one path and only once in
                // it.
                if (!connected.Add((row, column)))
                {
                    return ("点阵中的每个点只能使用一次。", OnlineTemplatePreviewErrorKind.LinkPointRepeated, 0);
                }

                previous = (row, column);
            }
        }

        // Every one of the 7×7 = 49 dots must be covered, for example 45 connected dots leave 4
        // remaining.
        int remaining = 49 - connected.Count;
        if (remaining != 0)
        {
            return ($"还需连接 {remaining} 个点。", OnlineTemplatePreviewErrorKind.LinkPointsRemaining, remaining);
        }

        return (string.Empty, OnlineTemplatePreviewErrorKind.None, 0);
    }

    private static string CreateRevision(
        string templateId,
        string? family,
        OnlineTemplateDrawLayout? layout,
        string text,
        string font,
        IReadOnlyList<IReadOnlyList<bool>> matrix,
        IReadOnlyList<TemplatePath> paths,
        OnlinePhotoPreviewAdjustments photo,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        StringBuilder builder = new(2048);
        // Layout, photo adjustments and parameter values enter through their string form, so the
        // revision changes only when that text changes.
        builder.Append(templateId).Append('|').Append(family).Append('|').Append(layout).Append('|').Append(text).Append('|').Append(font).Append('|').Append(photo).Append('|');
        foreach (IReadOnlyList<bool> row in matrix)
        {
            foreach (bool value in row)
            {
                builder.Append(value ? '1' : '0');
            }
        }
        foreach (TemplatePath path in paths)
        {
            builder.Append('|').Append(path.IsHole ? 'H' : 'S');
            foreach (CadVector2 point in path.Points)
            {
                // Round-trip formatting with the invariant culture keeps the hash independent of
                // the current culture and distinguishes nearby coordinates.
                builder.Append(':').Append(point.X.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(point.Y.ToString("R", CultureInfo.InvariantCulture));
            }
        }
        // Ordinal key order makes the hash independent of dictionary enumeration order.
        foreach ((string id, TemplateParameterValue value) in parameters.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            builder.Append('|').Append(id).Append('=').Append(value);
        }
        // Only the first 16 hex digits, or 64 bits, of the SHA-256 digest are kept.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant()[..16];
    }

    private static string ReadText(IReadOnlyDictionary<string, TemplateParameterValue> parameters, string id) =>
        parameters.GetValueOrDefault(id) is TemplateTextValue text ? text.Value : string.Empty;

    private static double ReadNumber(IReadOnlyDictionary<string, TemplateParameterValue> parameters, string id, double fallback) =>
        parameters.GetValueOrDefault(id) switch
        {
            TemplateNumberValue value => value.Value,
            TemplateRangeValue value => value.Value,
            TemplateIntegerValue value => value.Value,
            _ => fallback
        };

    /// <summary>
    /// Values are rounded to the nearest even integer on ties, for example 2.5 becomes 2, and
    /// values outside the int range throw.
    /// </summary>
    private static int ReadInteger(IReadOnlyDictionary<string, TemplateParameterValue> parameters, string id, int fallback) =>
        checked((int)Math.Round(ReadNumber(parameters, id, fallback)));

    private static bool ReadBoolean(IReadOnlyDictionary<string, TemplateParameterValue> parameters, string id) =>
        parameters.GetValueOrDefault(id) is TemplateBooleanValue { Value: true };
}
