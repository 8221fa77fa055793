/*
 * Holds a QR code snapshot whose module grid is stored as Base64 bits in row-major order, plus two
 * desk records. Pack and Hash produce the Modules and MatrixSha256 values. Validate checks the
 * fields first, then the Base64 length and hash, and only then rebuilds the grid with Matrix. It
 * then re-reads the format bits with ReadFormat and compares the level and mask with the recorded
 * ones. The desk records derive a measure's length from its endpoints and a zone's fixed flag from
 * its Kind.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>模块09小票二维码快照；码阵只保存模块位，格式信息用于确定性重解码校验。</summary>
/// <param name="Payload">小票快照负载文本。</param>
/// <param name="ContentType">负载类型，当前仅允许 text、url 与 wifi。</param>
/// <param name="ProtocolVersion">负载协议版本，必须与策略版本一致。</param>
/// <param name="EncoderId">产生矩阵的编码器标识。</param>
/// <param name="EncoderVersion">产生矩阵的编码器版本。</param>
/// <param name="Charset">负载实际编码字符集，仅允许 ascii 或 utf-8+eci26。</param>
/// <param name="ErrorCorrection">容错等级 L/M/Q/H，必须与格式信息一致。</param>
/// <param name="Version">二维码版本 1-40。</param>
/// <param name="Size">模块数/行列数，必须等于 17+4×Version。</param>
/// <param name="Mask">数据掩码 0-7，必须与格式信息中的二进制 BCH 校验严格一致。</param>
/// <param name="Modules">按行主序打包为 Base64 的模块位，高位在前，深色位=1。</param>
/// <param name="MatrixSha256">size:modules 文本的 SHA-256，绑定尺寸、顺序和全部像素位。</param>
public sealed record TemplateQrCodeSnapshot(string Payload, string ContentType, int ProtocolVersion,
    string EncoderId, string EncoderVersion, string Charset, string ErrorCorrection, int Version,
    int Size, int Mask, string Modules, string MatrixSha256)
{
    public int PolicyVersion { get; init; } = 1;
    /// <summary>
    /// Counts UTF-8 bytes, so it can exceed Payload.Length, which counts UTF-16 units and is what
    /// Validate caps at 4096.
    /// </summary>
    public int PayloadBytes => System.Text.Encoding.UTF8.GetByteCount(Payload);
    public bool[][] Matrix()
    {
        var bits = Convert.FromBase64String(Modules);
        var matrix = new bool[Size][];
        for (var row = 0; row < Size; row++)
        {
            matrix[row] = new bool[Size];
            for (var col = 0; col < Size; col++)
            {
                // Example with Size 21: row 1, col 3 gives bit 24, which is byte 3 under mask
                // 0x80.
                var bit = row * Size + col;
                matrix[row][col] = (bits[bit >> 3] & (0x80 >> (bit & 7))) != 0;
            }
        }
        return matrix;
    }

    /// <summary>
    /// Every row must have at least Count entries, because columns are read only up to the row
    /// count. For size 21 there are 441 bits in 56 bytes, and the 7 trailing pad bits stay zero.
    /// </summary>
    public static string Pack(IReadOnlyList<IReadOnlyList<bool>> matrix)
    {
        var size = matrix.Count;
        var bits = new byte[(size * size + 7) / 8];
        for (var r = 0; r < size; r++)
        {
            for (var c = 0; c < size; c++)
            {
                if (!matrix[r][c]) continue;
                var bit = r * size + c;
                bits[bit >> 3] |= (byte)(0x80 >> (bit & 7));
            }
        }
        return Convert.ToBase64String(bits);
    }
    public static string Hash(int size, string modules) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(size + ":" + modules))).ToLowerInvariant();

    /// <summary>重新读取格式区并确认 BCH(15,5)；损坏时必须拒绝，而不是接受快照自报的等级。</summary>
    public static (string Level, int Mask)? ReadFormat(bool[][] matrix)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        // Version 1 is 21 modules, so smaller grids cannot hold the format area read below.
        if (matrix.Length < 21) return null;
        var bits = 0;
        void Copy(int row, int col) => bits = (bits << 1) | (matrix[row][col] ? 1 : 0);
        // Column 6 is skipped, so 15 bits are read: 6 along row 8, three at the corner, and 6 up
        // column 8.
        for (var col = 0; col < 6; col++) Copy(8, col);
        Copy(8, 7); Copy(8, 8); Copy(7, 8);
        for (var row = 5; row >= 0; row--) Copy(row, 8);
        // Tries all 32 five-bit values and computes each one's BCH remainder. A read must match a
        // masked codeword exactly; no bit errors are corrected.
        for (var raw = 0; raw < 32; raw++)
        {
            var data = raw << 10;
            var rem = data;
            for (var i = 14; i >= 10; i--)
                if ((rem & (1 << i)) != 0) rem ^= 0x537 << (i - 10);
            if (((data | rem) ^ 0x5412) != bits) continue;
            // The top two bits select the level (01 L, 00 M, 11 Q, 10 H) and the low three give
            // the mask.
            return ((raw >> 3) switch { 1 => "L", 0 => "M", 3 => "Q", _ => "H" }, raw & 7);
        }
        return null;
    }

    public void Validate()
    {
        // Payload is null-checked before its Length through short-circuiting. Version 1 or more
        // guarantees Size of at least 21 for ReadFormat.
        if (PolicyVersion != 1 ||
            ProtocolVersion != 1 || Payload == null ||
            Payload.Length > 4096 || Payload.Length == 0 ||
            ContentType is not ("text" or "url" or "wifi") ||
            Charset is not ("ascii" or "utf-8+eci26") || ErrorCorrection is not ("L" or "M" or "Q" or "H") ||
            Version is < 1 or > 40 || Size != 17 + 4 * Version ||
            Mask is < 0 or > 7 ||
            string.IsNullOrWhiteSpace(EncoderId) || EncoderId.Length > 64 ||
            string.IsNullOrWhiteSpace(EncoderVersion) || EncoderVersion.Length > 64 || Modules == null)
            throw new InvalidDataException("二维码快照版本、负载或码阵尺寸无效。");
        if (Charset == "ascii" && Payload.Any(ch => ch > 127))
            throw new InvalidDataException("二维码字符集策略与负载不一致。");
        byte[] packed;
        try { packed = Convert.FromBase64String(Modules); }
        catch (FormatException ex) { throw new InvalidDataException("二维码码阵编码损坏。", ex); }
        // This length check must come before Matrix(), which indexes bytes up to Size*Size bits
        // without bounds checks of its own.
        if (packed.Length != (Size * Size + 7) / 8 || MatrixSha256 != Hash(Size, Modules))
            throw new InvalidDataException("二维码码阵摘要不一致。");
        var parsed = ReadFormat(Matrix());
        if (parsed == null || parsed.Value.Level != ErrorCorrection || parsed.Value.Mask != Mask)
            throw new InvalidDataException("二维码格式信息与快照记录不一致。");
    }
}

/// <summary>放在世界模型桌布上的测量线；Length 始终由线段端点重新计算。</summary>
/// <param name="A">线段起点世界坐标。</param>
/// <param name="B">线段终点世界坐标。</param>
/// <param name="Kind">测量语义类型。</param>
/// <param name="Locked">测量线是否锁定。</param>
public sealed record DeskTrayMeasure(CadVector2 A, CadVector2 B, string Kind, bool Locked)
{
    /// <summary>
    /// Euclidean distance, for example A(0,0) and B(3,4) give 5.
    /// </summary>
    public double Length => Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y));
}

/// <summary>单个桌布区域；Kind 为 lock 的区域视为固定。</summary>
/// <param name="Id">区域标识。</param>
/// <param name="Kind">区域语义类型。</param>
/// <param name="Polygon">区域边界多边形。</param>
/// <param name="Width">桌布宽边长度。</param>
/// <param name="Depth">桌布深边长度。</param>
/// <param name="Measures">世界坐标测量线。</param>
public sealed record DeskTrayZone(string Id, string Kind, CadVector2[] Polygon, double Width, double Depth,
    IReadOnlyList<DeskTrayMeasure> Measures)
{
    /// <summary>
    /// The comparison is exact and case-sensitive.
    /// </summary>
    public bool IsFixed => Kind == "lock";
}
