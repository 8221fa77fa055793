/*
 * Builds the realtime 2D preview scene of an online template from its current parameter values.
 * Compose reads the template's online execution descriptor, picks a draw layout, and then,
 * depending on the execution family, reads text, encodes a QR matrix, or takes drawn paths. It
 * validates only the first problem found and stores it in the scene. It also hashes the template
 * id, the produced content and every parameter value into a short revision string, so equal inputs
 * yield equal revisions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Creative;

namespace Brinelor.Desktop.Cad.DesignTemplates.Online;

/// <summary>
/// Immutable result of Compose; an empty or whitespace Error marks a usable scene, while ErrorKind
/// and ErrorValue classify the problem.
/// </summary>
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

    /// <summary>
    /// Only a LinkPointsRemaining problem sets this to a nonzero number, the count of grid points
    /// still unconnected; every other kind leaves it 0.
    /// </summary>
    public int ErrorValue { get; init; }

    public bool IsValid => string.IsNullOrWhiteSpace(Error);
}

public static class OnlineTemplatePreviewComposer
{
    /// <summary>
    /// The realtime 2D preview scene of an online template for the current values: text and font
    /// of the text families, the QR matrix, the drawn paths, the photo adjustments, and the first
    /// problem found, which leaves the scene invalid.
    /// </summary>
    public static OnlineTemplatePreviewScene Compose(
        ParametricTemplateDefinition contract,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(contract);
        ArgumentNullException.ThrowIfNull(values);
        // Templates without an online execution descriptor are rejected outright rather than
        // producing an invalid scene.
        OnlineTemplateExecutionDescriptor execution = contract.OnlineExecution
            ?? throw new ArgumentException("模板不是在线模板。", nameof(contract));
        string family = execution.ExecutionFamily;
        OnlineTemplateDrawLayout? layout = ResolveDrawLayout(execution, values);
        string text = string.Empty;
        // The font is read for every family, so it feeds the revision even where no text is drawn.
        string font = values.GetValueOrDefault("font") is TemplateEnumValue { } fontValue ? fontValue.Value : string.Empty;
        IReadOnlyList<IReadOnlyList<bool>> matrix = [];
        int quietZone = 0;
        IReadOnlyList<TemplatePath> paths = [];
        // Missing or wrongly typed values fall back to brightness 0, contrast 1 and gamma 1;
        // invert is false unless a true boolean is stored.
        var photo = new OnlinePhotoPreviewAdjustments(
            ReadNumber(values, "brightness", 0), ReadNumber(values, "contrast", 1), ReadNumber(values, "gamma", 1),
            ReadBoolean(values, "invert"));
        (string Error, OnlineTemplatePreviewErrorKind Kind, int Value) problem = (string.Empty, OnlineTemplatePreviewErrorKind.None, 0);
        // Families not listed here keep empty content and stay valid.
        switch (family)
        {
            case "TextEngrave" or "TextEngrave2":
                text = ReadText(values, "text");
                // A missing layout is checked before the text, so an empty text on a layout-less
                // template reports MissingTextLayout.
                if (layout is null) problem = ("模板没有文字排版区域，无法预览文字。", OnlineTemplatePreviewErrorKind.MissingTextLayout, 0);
                else if (string.IsNullOrWhiteSpace(text)) problem = ("请输入文字。", OnlineTemplatePreviewErrorKind.TextRequired, 0);
                break;
            case "QrCode":
                text = ReadText(values, "content");
                // Defaults to 4 modules; fractional values are rounded to the nearest integer.
                quietZone = ReadInteger(values, "quietZone", 4);
                try
                {
                    // The same encoding as the upload (level, quiet zone, inversion), so the
                    // preview shows the matrix that is modeled.
                    var level = values.GetValueOrDefault("errorCorrection") is TemplateEnumValue { } levelValue ? levelValue.Value : "Medium";
                    // The level name is parsed case-sensitively, so an unknown name throws
                    // ArgumentException and lands in the catch below; only the matrix of the build
                    // result is kept.
                    matrix = QrContourBuilder.Build(new QrContourParameters(text,
                        Enum.Parse<QrErrorCorrectionLevel>(level, ignoreCase: false), 1, quietZone, 1, 1,
                        ReadBoolean(values, "inverted"))).Matrix;
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
                {
                    // The encoder's own message is appended so the user sees why the content
                    // failed to encode.
                    problem = ("二维码内容无法编码：" + exception.Message, OnlineTemplatePreviewErrorKind.InvalidQrCode, 0);
                }
                break;
            case "LinkPoints":
                paths = (values.GetValueOrDefault("paths") as TemplatePathSetValue)?.Paths ?? [];
                problem = ValidateLinkPoints(paths);
                break;
            case "Cookie" or "Stamp" or "ChristmasOrnaments":
                paths = (values.GetValueOrDefault("paths") as TemplatePathSetValue)?.Paths ?? [];
                if (paths.Count == 0) problem = ("请先绘制或导入轮廓。", OnlineTemplatePreviewErrorKind.OutlineRequired, 0);
                break;
            case "LocalPhotoEmboss":
                if (values.GetValueOrDefault("image") is not TemplateImageValue)
                    problem = ("请选择一张图片。", OnlineTemplatePreviewErrorKind.ImageRequired, 0);
                break;
        }
        string revision = CreateRevision(contract.Id, family, layout, text, font, matrix, paths, photo, values);
        return new OnlineTemplatePreviewScene(family, layout, text, font, matrix, quietZone, paths, photo, revision, problem.Error)
        {
            ErrorKind = problem.Kind,
            ErrorValue = problem.Value
        };
    }

    /// <summary>
    /// Returns null when the template has no preview resources. A non-empty sourceMesh choice
    /// selects the source mesh with that StableId, but if none matches or it has no layout, the
    /// shared default layout is used.
    /// </summary>
    private static OnlineTemplateDrawLayout? ResolveDrawLayout(
        OnlineTemplateExecutionDescriptor execution,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        OnlineTemplatePreviewResources? resources = execution.PreviewResources;
        if (resources is null)
        {
            return null;
        }

        if (parameters.GetValueOrDefault("sourceMesh") is not TemplateEnumValue { Value: { Length: > 0 } selectedSourceMesh })
        {
            return resources.DrawLayout;
        }

        OnlineTemplateImageResource? sourceMesh =
            resources.SourceMeshes.FirstOrDefault(item => item.StableId == selectedSourceMesh);
        return sourceMesh?.DrawLayout ?? resources.DrawLayout;
    }

    /// <summary>
    /// Checks drawn paths against a 7×7 dot grid centered on the origin with 12-unit spacing, where
    /// every dot must be used exactly once across all paths.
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
            // Each path must hold 2 to 12 points; the first path outside this range fails the
            // whole set.
            if (path.Points.Count is < 2 or > 12)
            {
                return ("每条连接路径需要包含 2 到 12 个点。", OnlineTemplatePreviewErrorKind.LinkPathPointCount, 0);
            }

            (int Row, int Column)? previous = null;
            foreach (CadVector2 point in path.Points)
            {
                // Maps a coordinate to a grid index: point (12, -24) gives column round(1)+3 = 4
                // and row 3-round(-2) = 5. The checked casts throw OverflowException for
                // coordinates beyond the int range.
                int column = checked((int)Math.Round(point.X / 12d)) + 3;
                int row = 3 - checked((int)Math.Round(point.Y / 12d));
                // Besides the 0–6 range, a point must sit within .01 of its dot: X = 11.5 rounds
                // to column 4 but lies .5 away, so it is rejected.
                if (row is < 0 or > 6 || column is < 0 or > 6 ||
                    Math.Abs(point.X - ((column - 3) * 12d)) > .01d ||
                    Math.Abs(point.Y - ((3 - row) * 12d)) > .01d)
                {
                    return ("连接路径必须落在 7×7 点阵上。", OnlineTemplatePreviewErrorKind.LinkPathOutsideGrid, 0);
                }

                // Consecutive points may differ by at most one row and one column, diagonals
                // included; staying on the same dot is rejected.
                if (previous is { } last &&
                    (Math.Abs(row - last.Row) > 1 || Math.Abs(column - last.Column) > 1 ||
                     row == last.Row && column == last.Column))
                {
                    return ("连接路径只能连接相邻点。", OnlineTemplatePreviewErrorKind.LinkPathNotAdjacent, 0);
                }

                // The set is shared by all paths, so a dot reused by another path, or a path
                // closed back onto its start, fails here.
                if (!connected.Add((row, column)))
                {
                    return ("点阵中的每个点只能使用一次。", OnlineTemplatePreviewErrorKind.LinkPointRepeated, 0);
                }

                previous = (row, column);
            }
        }

        // All 49 dots must be covered; with 40 connected the result is LinkPointsRemaining with
        // value 9.
        int remaining = 49 - connected.Count;
        if (remaining != 0)
        {
            return ($"还需连接 {remaining} 个点。", OnlineTemplatePreviewErrorKind.LinkPointsRemaining, remaining);
        }

        return (string.Empty, OnlineTemplatePreviewErrorKind.None, 0);
    }

    /// <summary>
    /// Joins the inputs with '|' into one string, hashes it with SHA-256 and keeps the first 16
    /// lowercase hex characters, which are 64 bits. Layout and photo adjustments are added through
    /// their ToString form, so only what that text shows affects the revision.
    /// </summary>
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
        builder.Append(templateId).Append('|').Append(family).Append('|').Append(layout).Append('|').Append(text).Append('|').Append(font).Append('|').Append(photo).Append('|');
        // Matrix cells are written as '1' and '0' with no row separators.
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
                // The "R" format with the invariant culture writes coordinates the same way on
                // every machine.
                builder.Append(':').Append(point.X.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(point.Y.ToString("R", CultureInfo.InvariantCulture));
            }
        }
        // Parameters are sorted by ordinal key, so the dictionary's enumeration order does not
        // change the revision.
        foreach ((string id, TemplateParameterValue value) in parameters.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            builder.Append('|').Append(id).Append('=').Append(value);
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// Any value other than a text value, including a missing key, reads as an empty string.
    /// </summary>
    private static string ReadText(IReadOnlyDictionary<string, TemplateParameterValue> parameters, string id) =>
        parameters.GetValueOrDefault(id) is TemplateTextValue text ? text.Value : string.Empty;

    /// <summary>
    /// Number, range and integer values are all accepted as doubles; anything else yields the
    /// fallback.
    /// </summary>
    private static double ReadNumber(IReadOnlyDictionary<string, TemplateParameterValue> parameters, string id, double fallback) =>
        parameters.GetValueOrDefault(id) switch
        {
            TemplateNumberValue value => value.Value,
            TemplateRangeValue value => value.Value,
            TemplateIntegerValue value => value.Value,
            _ => fallback
        };

    /// <summary>
    /// Math.Round uses round-half-to-even, so 2.5 becomes 2; values outside the int range throw
    /// OverflowException.
    /// </summary>
    private static int ReadInteger(IReadOnlyDictionary<string, TemplateParameterValue> parameters, string id, int fallback) =>
        checked((int)Math.Round(ReadNumber(parameters, id, fallback)));

    /// <summary>
    /// Only a boolean value holding true reads as true; missing or other types read as false.
    /// </summary>
    private static bool ReadBoolean(IReadOnlyDictionary<string, TemplateParameterValue> parameters, string id) =>
        parameters.GetValueOrDefault(id) is TemplateBooleanValue { Value: true };
}
