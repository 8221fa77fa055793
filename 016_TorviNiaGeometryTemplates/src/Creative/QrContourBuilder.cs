/*
 * Turns text into a printable QR plate mesh. Build checks the parameters, has QRCoder produce the
 * module matrix, strips the library's four-module border and passes the bare matrix to
 * BuildConnectedRelief. That method lays a grid of cells covering the matrix plus the requested
 * quiet zone. Every cell gets an underside at z=0 and a top at BaseThickness, and selected modules
 * are raised by FeatureHeight. Walls are added only along the plate's outer edge. The result
 * carries the mesh, the unflipped matrix, its side length and a lowercase SHA-256 hex of the UTF-8
 * content.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using QRCoder;

namespace TorviNia.Geometry.Templates.Creative;

/// <summary>二维码参数。</summary>
/// <param name="Content">二进制模式文本。</param>
/// <param name="ErrorCorrection">纠错等级。</param>
/// <param name="ModuleSize">单格尺寸 mm。</param>
/// <param name="QuietZoneModules">安静区格数。</param>
/// <param name="BaseThickness">底板厚度 mm。</param>
/// <param name="FeatureHeight">实体高度 mm。</param>
/// <param name="Inverted">是否反色。</param>
public sealed record QrContourParameters(string Content, QrErrorCorrectionLevel ErrorCorrection, double ModuleSize, int QuietZoneModules, double BaseThickness, double FeatureHeight, bool Inverted = false);

/// <summary>二维码构建结果。</summary>
/// <param name="Mesh">连通三角网格。</param>
/// <param name="Matrix">原始 true=暗模块。</param>
/// <param name="ModuleCount">模块数量。</param>
/// <param name="ContentSha256">内容哈希。</param>
public sealed record QrContourResult(CadMeshData Mesh, IReadOnlyList<IReadOnlyList<bool>> Matrix, int ModuleCount, string ContentSha256);

/// <summary>将正式二维码矩阵规范化为量產连通底板及暗模块凸起。</summary>
public static class QrContourBuilder
{
    /// <summary>构建二维码连通网格。</summary>
    public static QrContourResult Build(QrContourParameters parameters, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (string.IsNullOrWhiteSpace(parameters.Content) || parameters.Content.Length > 512) throw new ArgumentException("二维码内容必须为 1-512 个字符。", nameof(parameters));
        // Every bound is inclusive, and NaN or infinite sizes fail the IsFinite checks before any
        // range test.
        if (!double.IsFinite(parameters.ModuleSize) || parameters.ModuleSize < .35 || parameters.ModuleSize > 5 || parameters.QuietZoneModules < 4 || parameters.QuietZoneModules > 16 || !double.IsFinite(parameters.BaseThickness) || parameters.BaseThickness < .4 || parameters.BaseThickness > 20 || !double.IsFinite(parameters.FeatureHeight) || parameters.FeatureHeight < .2 || parameters.FeatureHeight > 10) throw new ArgumentOutOfRangeException(nameof(parameters));
        using var generator = new QRCoder.QRCodeGenerator();
        using var data = generator.CreateQrCode(parameters.Content, ToQRCoderLevel(parameters.ErrorCorrection), forceUtf8: false, utf8BOM: false, QRCoder.QRCodeGenerator.EciMode.Default);
        var full = data.ModuleMatrix.Select(row => row.Cast<bool>().ToArray()).ToArray();
        // The library matrix includes a 4-module quiet zone on each side, so 8 is removed; e.g. a
        // 29-row matrix gives size 21, the side of version 1.
        int size = full.Length - 8; if (size is < 21 or > 177) throw new InvalidDataException("二维码模块数量超出版本 1-40 安全范围。");
        var m = full.Skip(4).Take(size).Select(row => row.Skip(4).Take(size).ToArray()).ToArray();
        // The returned Matrix keeps QRCoder's row order, top row first, even though the mesh flips
        // rows.
        return new QrContourResult(BuildConnectedRelief(m, parameters, cancellationToken), m.Select(r => (IReadOnlyList<bool>)r).ToArray(), size, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(parameters.Content))).ToLowerInvariant());
    }

    static CadMeshData BuildConnectedRelief(bool[][] matrix, QrContourParameters p, CancellationToken token)
    {
        // Cells per side including the quiet zone on both sides; e.g. 21 modules with
        // QuietZoneModules 4 gives 29.
        int total = matrix.Length + p.QuietZoneModules * 2;
        // Each quad appends four new vertices, so faces share no vertices; the triangles are
        // (a,b,c) and (a,c,d), so corner order decides which way the face points.
        void Quad(List<CadMeshVertex> vertices, List<int> indices, CadVector3 a, CadVector3 b, CadVector3 c, CadVector3 d)
        {
            int first = vertices.Count; foreach (var value in new[] { a, b, c, d }) vertices.Add(new(value, CadVector3.Zero, default));
            indices.AddRange([first, first + 1, first + 2, first, first + 2, first + 3]);
        }

        var vertices = new List<CadMeshVertex>(); var indices = new List<int>();
        for (int row = 0; row < total; row++) for (int col = 0; col < total; col++)
        {
            token.ThrowIfCancellationRequested();
            double x0 = col * p.ModuleSize, x1 = (col + 1) * p.ModuleSize, y0 = row * p.ModuleSize, y1 = (row + 1) * p.ModuleSize;
            var baseQuad = new[] { new CadVector3(x0, y0, p.BaseThickness), new CadVector3(x1, y0, p.BaseThickness), new CadVector3(x1, y1, p.BaseThickness), new CadVector3(x0, y1, p.BaseThickness) };
            // mr counts back from the matrix's last row because mesh rows grow upward in y; with
            // quiet zone 4 and 21 modules, row 4 reads matrix row 20 and row 24 reads row 0, while
            // quiet-zone cells fall outside 0..Length-1.
            int mc = col - p.QuietZoneModules, mr = matrix.Length - 1 - (row - p.QuietZoneModules);
            // Comparing with Inverted raises dark modules normally and light ones when Inverted is
            // true; quiet-zone cells stay flat either way.
            if (mr >= 0 && mr < matrix.Length && mc >= 0 && mc < matrix.Length && matrix[mr][mc] != p.Inverted)
            {
                // A 1% inset keeps each raised block just inside its cell, so neighbouring blocks
                // do not share wall faces; with ModuleSize 1 the block is 0.98 mm wide.
                double inset = p.ModuleSize * .01;
                var top = new[] { new CadVector3(x0 + inset, y0 + inset, p.BaseThickness), new CadVector3(x1 - inset, y0 + inset, p.BaseThickness), new CadVector3(x1 - inset, y1 - inset, p.BaseThickness), new CadVector3(x0 + inset, y1 - inset, p.BaseThickness) };
                var raised = top.Select(v => v + new CadVector3(0, 0, p.FeatureHeight)).ToArray();
                // Per edge, this adds one flat strip of the inset ring at BaseThickness and one
                // vertical wall up to the raised level.
                for (int i = 0; i < 4; i++) { int n = (i + 1) % 4; Quad(vertices, indices, baseQuad[i], baseQuad[n], top[n], top[i]); Quad(vertices, indices, top[i], top[n], raised[n], raised[i]); }
                Quad(vertices, indices, raised[0], raised[1], raised[2], raised[3]);
            }
            else Quad(vertices, indices, baseQuad[0], baseQuad[1], baseQuad[2], baseQuad[3]);
            var side = baseQuad.Select(v => v with { Z = 0 }).ToArray();
            // The reversed corner order makes the underside face downward, opposite to the top
            // faces.
            Quad(vertices, indices, side[3], side[2], side[1], side[0]);
            // Edge i runs from corner i to i+1: 0 is the y0 edge, 1 the x1, 2 the y1 and 3 the x0,
            // and a wall is added only where that edge lies on the plate border.
            for (int i = 0; i < 4; i++) if ((i == 0 && row == 0) || (i == 1 && col == total - 1) || (i == 2 && row == total - 1) || (i == 3 && col == 0)) { int n = (i + 1) % 4; Quad(vertices, indices, side[i], side[n], baseQuad[n], baseQuad[i]); }
        }
        // The limit is checked after the whole mesh is built; a flat cell costs 4 triangles, a
        // raised one 20, and each border edge adds 2.
        if (indices.Count / 3 > 250000) throw new InvalidDataException("二维码超过 250000 三角面安全上限。");
        return new(vertices.ToArray(), indices.ToArray());
    }

    static QRCoder.QRCodeGenerator.ECCLevel ToQRCoderLevel(QrErrorCorrectionLevel value) => value switch { QrErrorCorrectionLevel.Low => QRCoder.QRCodeGenerator.ECCLevel.L, QrErrorCorrectionLevel.Medium => QRCoder.QRCodeGenerator.ECCLevel.M, QrErrorCorrectionLevel.Quartile => QRCoder.QRCodeGenerator.ECCLevel.Q, QrErrorCorrectionLevel.High => QRCoder.QRCodeGenerator.ECCLevel.H, _ => throw new ArgumentOutOfRangeException(nameof(value)) };
}
