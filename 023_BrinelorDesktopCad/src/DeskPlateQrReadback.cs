/*
 * Checks whether a desk-plate QR code decodes back to its saved payload, first from the stored
 * module matrix and then from the generated mesh. Decode renders a module matrix as a Gray8 bitmap
 * with a white quiet zone and runs the ZXing reader on it. If that fails, it passes the raw
 * modules to the internal QR decoder. Verify runs Decode on the stored matrix alone. VerifyMesh
 * samples modules from the output mesh, compares them one by one with the stored matrix, and only
 * then decodes the sampled grid. Each outcome is reported as a DeskPlateReadbackResult with a kind
 * that says why it passed or failed.
 */
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace Brinelor.Desktop.Cad;

/// <summary>二维码读回判定结果。</summary>
/// <param name="Passed">判定是否通过。</param>
/// <param name="Decoded">独立解码得到的文本；为 Null 表示解码失败或未解码。</param>
/// <param name="Detail">人读的结论说明。</param>
/// <param name="Kind">判定结果的归因类型。</param>
/// <param name="Mismatches">输出网格逐模块比对发现的不一致数。</param>
public sealed record DeskPlateReadbackResult(
    bool Passed, string? Decoded, string Detail,
    DeskPlateReadbackKind Kind = DeskPlateReadbackKind.Unknown, int Mismatches = 0);

/// <summary>
/// 桌面铭牌二维码的<b>正式判定口</b>：用<b>标准码图解码器</b>独立判定编码载体。
/// </summary>
/// <remarks>
/// 码阵先<b>渲染为规范码图</b>（黑/白二值位图、条码四周留静区），再交给 ZXing.Net 解码。
/// </remarks>
public static class DeskPlateQrReadback
{
    /// <summary>判定所用解码器的名称与版本（写进判定说明）。</summary>
    public static string DecoderName { get; } =
        "ZXing.Net " + (typeof(MultiFormatReader).Assembly.GetName().Version?.ToString(3) ?? "?");

    /// <summary>
    /// 将布尔码阵（true=黑）渲染为<b>规范码图</b>后解码。
    /// </summary>
    /// <remarks>
    /// 规范码图：每个模块放大成 <paramref name="scale"/>×<paramref name="scale"/> 个灰度像素，
    /// 整个条码四周围 <paramref name="quiet"/> 个白模块的静区。
    /// <para>
    /// 码图解码失败时，再把码阵直接交给 QR 解码器解码一次。
    /// </para>
    /// <para>
    /// 返回解出的文本；解码失败返回 <see langword="null"/>。
    /// </para>
    /// </remarks>
    public static string? Decode(bool[][] matrix, int quiet = 4, int scale = 8)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        // The matrix is treated as square: the row count is also used as the column count, so
        // every row needs at least size entries.
        int size = matrix.Length;
        // Example: a 21-module code with quiet 4 and scale 8 gives (21 + 8) × 8 = 232 pixels per
        // side, which is 53,824 bytes.
        int px = (size + 2 * quiet) * scale;            // 方阵：边长相同
        var pixels = new byte[px * px];
        Array.Fill(pixels, (byte)255);                  // 默认白

        for (int r = 0; r < size; r++)
        {
            for (int c = 0; c < size; c++)
            {
                if (!matrix[r][c])
                {
                    continue;  // 留白（模块 = 背景）
                }

                for (int dy = 0; dy < scale; dy++)
                {
                    // Each dark module fills scale consecutive bytes on each of its scale pixel
                    // rows, offset by the quiet zone. With quiet 4 and scale 8, module (0,0)
                    // starts at byte 32 × 232 + 32.
                    Array.Fill(pixels, (byte)0, ((r + quiet) * scale + dy) * px + (c + quiet) * scale, scale);
                }
            }
        }

        var source = new RGBLuminanceSource(pixels, px, px,
            RGBLuminanceSource.BitmapFormat.Gray8);
        // The hints limit the reader to QR codes and ask it to try harder, and the fallback
        // decoder reuses the same dictionary.
        var hints = new Dictionary<DecodeHintType, object>
        {
            [DecodeHintType.POSSIBLE_FORMATS] = new List<BarcodeFormat> { BarcodeFormat.QR_CODE },
            [DecodeHintType.TRY_HARDER] = true
        };
        // Only ReaderException is caught, so other exceptions from the reader reach the caller. A
        // null text also falls through to the fallback.
        try
        {
            var result = new MultiFormatReader().decode(
                new BinaryBitmap(new HybridBinarizer(source)), hints);
            string? text = result?.Text;
            if (text is not null)
            {
                return text;
            }
        }
        catch (ReaderException)
        {
        }

        // 码图解码失败：直接用 QR 解码器解码模块矩阵；仍失败则返回 null。
        var matrixModules = new BitMatrix(size);
        // BitMatrix is indexed as [x, y], so the column comes first. No quiet zone is added here,
        // because the internal decoder reads the modules directly.
        for (int r = 0; r < size; r++)
        {
            for (int c = 0; c < size; c++)
            {
                if (matrix[r][c])
                {
                    matrixModules[c, r] = true;
                }
            }
        }

        try
        {
            return new Decoder().decode(matrixModules, hints)?.Text;
        }
        catch (ReaderException)
        {
            return null;
        }
    }

    /// <summary>用<b>标准解码器</b>独立解码码图，与报文逐字比对。</summary>
    public static DeskPlateReadbackResult Verify(TemplateQrCodeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The stored matrix is decoded with the default quiet zone of 4 and scale of 8.
        string? got = Decode(snapshot.Matrix());
        if (got is null)
        {
            return new(false, null,
                "独立解码失败：未能从码图读出内容。",
                DeskPlateReadbackKind.DecodeFailed);
        }

        // This is an exact ordinal string comparison, so any difference in characters, case or
        // whitespace fails.
        if (got != snapshot.Payload)
        {
            return new(false, got, "独立解码内容与负载不一致。",
                DeskPlateReadbackKind.ContentMismatch);
        }

        return new(true, got,
            $"{DecoderName} 独立解码内容与负载逐字一致（{snapshot.PayloadBytes} 字节，{snapshot.Charset}）。",
            DeskPlateReadbackKind.Passed);
    }

    /// <summary>
    /// <b>验收入口</b>：对桌面铭牌<b>输出后的码面网格</b>按面解码，并与实例保存的<b>规范码阵</b>做逐模块比对。
    /// </summary>
    /// <remarks>
    /// <para>
    /// 与 <see cref="Verify"/> 的区别在于被解码的对象：不是码阵本身，而是几何生成器输出的码面网格，
    /// 从中采样出码阵（见 <see cref="DeskPlateGeometryKit.SampleQrModules"/>），再交给独立解码器。
    /// </para>
    /// <para>
    /// 因此本入口判定两件事，缺一不可：
    /// </para>
    /// <list type="number">
    /// <item><description><b>输出一致</b>：网格码面与实例保存的码阵逐模块一致——证明输出忠实反映码阵。</description></item>
    /// <item><description><b>码本身可读</b>：该码阵可被标准解码器读回，且内容等于负载。</description></item>
    /// </list>
    /// </remarks>
    /// <param name="instance">桌面铭牌模板实例（提供码阵、码形尺寸與面局部系）。</param>
    /// <param name="face">码面名。</param>
    public static DeskPlateReadbackResult VerifyMesh(CadPartSetTemplateInstance instance, string face)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // A face without a stored code fails as NoCode before any geometry is read.
        if (!instance.QrCodes.TryGetValue(face, out var snapshot))
        {
            return new(false, null, "该面没有二维码。", DeskPlateReadbackKind.NoCode);
        }

        // FaceFrame gives the member whose mesh carries this face and the face's local frame,
        // which the sampling uses.
        var (member, frame) = DeskPlateGenerator.FaceFrame(instance.Parameters, face);
        var output = instance.Output(member);
        if (output is null)
        {
            return new(false, null, "缺少码面所属成员。", DeskPlateReadbackKind.MissingMember);
        }

        // Missing measurements read as 0 through GetValueOrDefault, so an absent module size or
        // origin is passed on as zero instead of failing here.
        double module = instance.Measurements.GetValueOrDefault(face + ".qr.module");
        // The relief mode decides which parameter sets the sampling height: qrDepth for engraved
        // codes, otherwise qrRaise. The cast throws if qrRelief is not an enum value.
        bool engrave = ((TemplateEnumValue)instance.Parameters["qrRelief"]).Value == "engrave";
        double height = DeskPlateParameterResolver.N(instance.Parameters, engrave ? "qrDepth" : "qrRaise");
        // The cast truncates the quiet-zone parameter to a whole number of modules.
        int quiet = (int)DeskPlateParameterResolver.N(instance.Parameters, "qrQuietZone");

        bool[][] grid = DeskPlateGeometryKit.SampleQrModules(
            output.Mesh, frame,
            instance.Measurements.GetValueOrDefault(face + ".qr.x"),
            instance.Measurements.GetValueOrDefault(face + ".qr.y"),
            snapshot.Size, quiet, module, engrave, height);

        bool[][] expected = snapshot.Matrix();

        int mismatches = 0;
        var details = new List<string>();
        // Only the snapshot.Size × snapshot.Size area is compared, so the sampled grid must have
        // at least that many rows and columns.
        for (int r = 0; r < snapshot.Size; r++)
        {
            for (int c = 0; c < snapshot.Size; c++)
            {
                if (grid[r][c] != expected[r][c])
                {
                    mismatches++;
                    // Every mismatch is counted, but only the first six are described, which keeps
                    // the message short.
                    if (details.Count < 6)
                    {
                        details.Add($"({r},{c}) 网格{(grid[r][c] ? "深" : "浅")}/码阵{(expected[r][c] ? "深" : "浅")}");
                    }
                }
            }
        }

        if (mismatches > 0)
        {
            return new(false, null,
                $"输出网格码面与所存码阵有 {mismatches} 个模块不一致：{string.Join("，", details)}。",
                DeskPlateReadbackKind.ModuleMismatch, mismatches);
        }

        // 逐模块一致只能证明“输出反映码阵”；读回的码阵还须能解码，且内容等于负载。
        string? decoded = Decode(grid);
        // A null decode also differs from the payload, so decode failure and wrong content both
        // report MeshMismatch.
        if (decoded != snapshot.Payload)
        {
            return new(false, decoded, "输出网格码面读回后解码失败或内容不一致。",
                DeskPlateReadbackKind.MeshMismatch);
        }

        return new(true, decoded,
            $"输出网格码面 {snapshot.Size}×{snapshot.Size} 逐模块与所存码阵一致，读回码图经 {DecoderName} 解码一致。",
            DeskPlateReadbackKind.MeshPassed);
    }
}
