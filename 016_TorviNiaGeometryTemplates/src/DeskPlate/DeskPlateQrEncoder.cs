/*
 * Encodes a desk-plate payload into a QR snapshot using QRCoder. Encode uses the library defaults
 * for ASCII text and forced UTF-8 with ECI otherwise. It turns a too-long error into a capacity
 * exception carrying byte counts, strips the quiet zone, and reads the format information back to
 * confirm the level. It then packs, hashes and validates the snapshot; Capacity supplies the limit
 * shown in the exception.
 */
using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text;
using TorviNia.Core.Templates; using QRCoder;

namespace TorviNia.Geometry.Templates.DeskPlate;

/// <summary>桌牌二维码编码。</summary>
public static class DeskPlateQrEncoder
{
    /// <summary>编码器标识。</summary>
    public const string EncoderId = "qrcoder";
    /// <summary>编码器版本。</summary>
    public static string EncoderVersion { get; } = typeof(QRCoder.QRCodeGenerator).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    /// <summary>判断文本是否仅含 ASCII。</summary>
    public static bool IsAscii(string payload) => payload.All(ch => ch <= 0x7f);
    /// <summary>返回指定载荷和纠错等级的最大字节数。</summary>
    public static int Capacity(string errorCorrection, bool eci) => (errorCorrection switch { "L" => 2956, "M" => 2334, "Q" => 1666, "H" => 1276, _ => throw new ArgumentOutOfRangeException(nameof(errorCorrection)) }) - (eci ? 4 : 3);
    /// <summary>编码并返回自包含二维码快照。</summary>
    public static TemplateQrCodeSnapshot Encode(string payload, string contentType, string errorCorrection, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(payload); token.ThrowIfCancellationRequested();
        if (payload.Length == 0) throw new ArgumentException("编码内容为空。", nameof(payload));
        // The capacity is computed up front only for the error message; e.g. level M with
        // non-ASCII text gives 2334 - 4 = 2330 bytes.
        bool ascii = IsAscii(payload); int bytes = Encoding.UTF8.GetByteCount(payload); int capacity = Capacity(errorCorrection, !ascii);
        QRCoder.QRCodeGenerator.ECCLevel level = errorCorrection switch { "L" => QRCoder.QRCodeGenerator.ECCLevel.L, "M" => QRCoder.QRCodeGenerator.ECCLevel.M, "Q" => QRCoder.QRCodeGenerator.ECCLevel.Q, "H" => QRCoder.QRCodeGenerator.ECCLevel.H, _ => throw new ArgumentOutOfRangeException(nameof(errorCorrection)) };
        QRCodeData data;
        // Non-ASCII text is forced to UTF-8 and tagged with the UTF-8 ECI mode, while ASCII uses
        // the default encoding and ECI.
        try { data = ascii ? QRCoder.QRCodeGenerator.GenerateQrCode(payload, level, false, false, QRCoder.QRCodeGenerator.EciMode.Default) : QRCoder.QRCodeGenerator.GenerateQrCode(payload, level, true, false, QRCoder.QRCodeGenerator.EciMode.Utf8); }
        catch (QRCoder.Exceptions.DataTooLongException) { throw new DeskPlateQrCapacityException($"内容 {bytes} 字节超出 {errorCorrection} 纠错最大 {capacity} 字节；不会截断或自动降低纠错。", bytes, capacity); }
        using (data)
        {
            int size = data.ModuleMatrix.Count - 8;
            // After removing 4 modules per side, the side must be 17 + 4 × version for versions 1
            // to 40; e.g. 25 is version 2.
            if (size < 21 || size > 177 || (size - 17) % 4 != 0) throw new InvalidDataException("编码器返回的码阵尺寸无效。");
            // Rows and columns are copied at an offset of 4, keeping QRCoder's top-first row
            // order.
            var matrix = new bool[size][]; for (int r = 0; r < size; r++) { matrix[r] = new bool[size]; for (int c = 0; c < size; c++) matrix[r][c] = data.ModuleMatrix[r + 4][c + 4]; }
            var format = TemplateQrCodeSnapshot.ReadFormat(matrix); if (format is null) throw new InvalidDataException("码阵格式信息无法读回。");
            // The level read back from the matrix must equal the requested level string, or
            // encoding fails instead of returning a snapshot.
            if (format.Value.Item1 != errorCorrection) throw new InvalidDataException("码阵纠错等级与请求不一致。");
            string packed = TemplateQrCodeSnapshot.Pack(matrix.Select(r => (IReadOnlyList<bool>)r).ToArray());
            var snapshot = new TemplateQrCodeSnapshot(payload, contentType, 1, EncoderId, EncoderVersion, ascii ? "ascii" : "utf-8+eci26", errorCorrection, (size - 17) / 4, size, format.Value.Item2, packed, TemplateQrCodeSnapshot.Hash(size, packed));
            snapshot.Validate(); return snapshot;
        }
    }
}
