/*
 * Turns a parametric template session into the list of upload parts that a modeling request
 * carries, picking the part builder by the template's execution family. Photo families pass
 * through a stored image after re-checking its length and SHA-256 against the session. Path-based
 * families render the drawn contours as one SVG path. QR families render the module matrix as unit
 * squares. Every part ends in CreatePart, which hashes the final bytes and wraps them in a stream
 * factory.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Creative;
using PriraFen.Modeling.Http;

namespace Brinelor.Desktop.Cad.DesignTemplates.Online;

/// <summary>
/// 将参数会话转换为建模服务公开契约所需的文件集合。
/// </summary>
public sealed class OnlineModelingUploadBuilder
{
    private const string SvgMediaType = "image/svg+xml";
    /// <summary>
    /// Source of the raw image bytes, looked up by the image value's handle; only BuildImage uses
    /// it.
    /// </summary>
    private readonly DesignTemplateAssetStore _assetStore;

    public OnlineModelingUploadBuilder(DesignTemplateAssetStore assetStore)
    {
        _assetStore = assetStore ?? throw new ArgumentNullException(nameof(assetStore));
    }

    public IReadOnlyList<ModelingUploadPart> Build(
        ParametricTemplateDefinition definition,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(parameters);
        cancellationToken.ThrowIfCancellationRequested();
        // A template with no online execution section fails here the same way as one whose family
        // is null.
        var executionFamily = definition.OnlineExecution?.ExecutionFamily
            ?? throw new InvalidOperationException("在线模板缺少执行族。");
        // Family names are matched exactly and case-sensitively; any other family yields an empty
        // list rather than an error.
        return executionFamily switch
        {
            "LocalPhotoEmboss" => [BuildImage(parameters)],
            "Stamp" => [BuildSvg("Stamp.svg", ReadPaths(parameters), cancellationToken)],
            "Cookie" => [BuildSvg("CookieCutter.svg", ReadPaths(parameters), cancellationToken)],
            "ChristmasOrnaments" => [BuildSvg("ChristmasOrnaments.svg", ReadPaths(parameters), cancellationToken)],
            "QrCode" => [BuildQrSvg(parameters, cancellationToken)],
            _ => [],
        };
    }

    private ModelingUploadPart BuildImage(
        IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        // A missing "image" entry and an entry of another value type both end in this exception.
        var image = parameters.GetValueOrDefault("image") as TemplateImageValue
            ?? throw new InvalidOperationException("照片浮雕必须先选择图片。");
        if (!_assetStore.TryGetImageFile(image, out var bytes) || bytes is null)
        {
            throw new InvalidOperationException("在线任务图片句柄已经失效，请重新选择图片。");
        }
        // The bytes must match both the session's recorded length and its SHA-256. Hash emits
        // lowercase hex, so the comparison ignores case to accept an uppercase digest.
        if (bytes.Length != image.Length ||
            !string.Equals(Hash(bytes), image.ContentSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("在线任务图片与会话摘要不一致。");
        }
        return CreatePart(image.FileName, image.MediaType, bytes);
    }

    private static ModelingUploadPart BuildQrSvg(
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        CancellationToken cancellationToken)
    {
        var content = (parameters.GetValueOrDefault("content") as TemplateTextValue)?.Value;
        if (content is null)
        {
            throw new InvalidOperationException("二维码内容不能为空。");
        }
        // Defaults apply when a key is missing or holds another value type. Enum.Parse is
        // case-sensitive, so a level string that names no QrErrorCorrectionLevel member throws
        // ArgumentException.
        var level = (parameters.GetValueOrDefault("errorCorrection") as TemplateEnumValue)?.Value ?? "Medium";
        int border = (parameters.GetValueOrDefault("quietZone") as TemplateIntegerValue)?.Value ?? 4;
        bool inverted = (parameters.GetValueOrDefault("inverted") as TemplateBooleanValue)?.Value ?? false;
        var qr = QrContourBuilder.Build(new QrContourParameters(
            content,
            Enum.Parse<QrErrorCorrectionLevel>(level, ignoreCase: false),
            1,
            border,
            1,
            1,
            inverted), cancellationToken);
        // The view box is the module grid plus the quiet zone on every side. For example, 21
        // modules and a border of 4 give "0 0 29 29".
        int outer = qr.ModuleCount + border * 2;
        var svg = new StringBuilder(4096);
        svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ")
            .Append(outer).Append(' ').Append(outer).Append("\">");
        svg.Append("<path fill=\"#000000\" d=\"");
        for (int y = 0; y < qr.ModuleCount; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int x = 0; x < qr.ModuleCount; x++)
            {
                // Without inversion, set modules are drawn; with inversion, unset ones are. The
                // quiet-zone margin is left blank in both cases.
                if ((!inverted && qr.Matrix[y][x]) || (inverted && !qr.Matrix[y][x]))
                {
                    int svgX = x + border;
                    int svgY = y + border;
                    // Each chosen module becomes its own closed 1×1 square in the path's user
                    // units, offset by the border. For example, x=0 and y=2 with border 4 give "M4
                    // 6h1v1h-1z".
                    svg.Append('M').Append(svgX).Append(' ').Append(svgY)
                        .Append("h1v1h-1z");
                }
            }
        }
        svg.Append("\"/></svg>");
        return CreatePart("QRCode.svg", SvgMediaType, Encoding.UTF8.GetBytes(svg.ToString()));
    }

    private static TemplatePathSetValue ReadPaths(
        IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        return parameters.GetValueOrDefault("paths") as TemplatePathSetValue
            ?? throw new InvalidOperationException("在线绘制模板缺少二维轮廓。");
    }

    private static ModelingUploadPart BuildSvg(
        string fileName,
        TemplatePathSetValue pathSet,
        CancellationToken cancellationToken)
    {
        // Caps the total point count across all contours at 20,000 before any array is built. An
        // empty path set is rejected too.
        if (pathSet.Paths.Count == 0 || pathSet.Paths.Sum(path => path.Points.Count) > 20_000)
        {
            throw new InvalidDataException("在线 SVG 轮廓为空或超过复杂度上限。");
        }
        var points = pathSet.Paths.SelectMany(path => path.Points).ToArray();
        // NaN or infinite coordinates would poison the bounding box and the number formatting
        // below.
        if (points.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Y)))
        {
            throw new InvalidDataException("在线 SVG 轮廓包含无效坐标。");
        }
        double minX = points.Min(point => point.X);
        double minY = points.Min(point => point.Y);
        // The size is floored at 0.001 so that a set of collinear or coincident points still gives
        // a positive view box.
        double width = Math.Max(0.001, points.Max(point => point.X) - minX);
        double height = Math.Max(0.001, points.Max(point => point.Y) - minY);
        var svg = new StringBuilder(4096);
        svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"")
            .Append(F(minX)).Append(' ').Append(F(minY)).Append(' ')
            .Append(F(width)).Append(' ').Append(F(height)).Append("\">")
            .Append("<path fill=\"#000000\" fill-rule=\"evenodd\" d=\"");
        foreach (var path in pathSet.Paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This check runs per contour while writing, so one short contour anywhere fails the
            // whole part.
            if (path.Points.Count < 3)
            {
                throw new InvalidDataException("在线 SVG 每条轮廓至少需要 3 个点。");
            }
            svg.Append('M').Append(F(path.Points[0].X)).Append(' ').Append(F(path.Points[0].Y));
            foreach (var point in path.Points.Skip(1))
            {
                svg.Append('L').Append(F(point.X)).Append(' ').Append(F(point.Y));
            }
            // Z closes each contour back to its first point, so the input need not repeat that
            // point.
            svg.Append('Z');
        }
        svg.Append("\"/></svg>");
        return CreatePart(fileName, SvgMediaType, Encoding.UTF8.GetBytes(svg.ToString()));
    }

    private static ModelingUploadPart CreatePart(string fileName, string mediaType, byte[] bytes)
    {
        // The digest covers the exact bytes that the stream serves.
        string hash = Hash(bytes);
        return new ModelingUploadPart(
            fileName,
            mediaType,
            bytes.LongLength,
            _ => ValueTask.FromResult<Stream>(new MemoryStream(bytes, writable: false)),
            hash);
    }

    /// <summary>
    /// Gives at most six decimals with trailing zeros dropped and a culture-independent '.'
    /// separator. For example, 1.2345678 becomes "1.234568" and 3.0 becomes "3".
    /// </summary>
    private static string F(double value) =>
        value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives 64 lowercase hex characters, the same form that BuildImage compares against the
    /// session digest.
    /// </summary>
    private static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
