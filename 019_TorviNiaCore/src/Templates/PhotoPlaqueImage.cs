/*
 * Reads an image file's bytes without decoding any pixels, and decides whether the file can be
 * imported. Sniff names the format from its header signature. Inspect then rejects, in this order:
 * empty files, files over the size budget, formats other than PNG or JPEG, files the PNG or JPEG
 * header parser rejects, and images over the pixel budget. If it gets through all of these, it
 * computes the size after orientation and adds a note when the file's extension does not match its
 * real type. The codes class is the single source for the machine codes, the budgets and the
 * reason texts. AdoptKey and ResourceId derive stable keys from a SHA-256 hex string.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;

namespace TorviNia.Core.Templates;

/// <summary>失真包中的一项：代码、名称、变化说明。</summary>
public sealed record PhotoPlaqueLossyInfo(string Code, string Name, string Change);

/// <summary>
/// 位图导入保真的正式规格。
/// 入材不做一切图形变换：原始字节逐字节归档，全部变换只发生在预览与导出的发射层。
/// 本文件只做：字节级读元数据（格式、尺寸、方向、像素预算）、组织预览与 sidecar 所需
/// 的信息、报告失真。它不做色彩管理、不引入 codec 依赖，元数据读取全部为字节级自主解析。
/// </summary>
public static class PhotoPlaqueImageCodes
{
    // 失真代码（进 rec 与报告；逐字照写，单一来源）。
    public const string B16 = "b16";
    public const string Apng = "apng";
    public const string Icc = "icc";
    public const string Gama = "gama";
    public const string Mpf = "mpf";
    public const string OriBad = "oriBad";
    public const string Empty = "empty";
    public const string Unknown = "unknown";
    public const string Gif = "gif";
    public const string Webp = "webp";
    public const string Heif = "heif";
    public const string Bmp = "bmp";
    public const string Tiff = "tiff";
    public const string Corrupt = "corrupt";
    public const string FileBudget = "fileBudget";
    public const string PxBudget = "pxBudget";
    public const string Cmyk = "cmyk";              // JPEG 色彩变换 0（含 YCCK／Adobe）
    public const string Jpeg12 = "jpeg12";          // 12 位样本精度
    public const string JpegKind = "jpegKind";      // 无损／分层／算术编码
    public const string PngKind = "pngKind";        // 类型组合非法
    public const string DecodeFail = "decodeFail";  // 发射期最终兜底
    public const string ZeroSize = "zeroSize";

    /// <summary>预览区与发射共用的资源预算（体积与像素；超过即拒收）。</summary>
    public const long FileBudgetBytes = 25_000_000;
    /// <summary>
    /// Inspect compares width×height against this with a strict greater-than, so a 6000×4000 image
    /// (exactly 24,000,000 pixels) is still accepted.
    /// </summary>
    public const long PixelBudget = 24_000_000;
    public const long NodeBudget = 500_000;         // 发射节点数预算

    /// <summary>失真包的项定义（图像部分）。</summary>
    public static IReadOnlyList<PhotoPlaqueLossyInfo> Lossy { get; } =
    [
        new(B16, "16 位通道降为 8 位编码值", "每通道按 round(v·255/65535) 取 8 位编码值，相邻细微层次可能合并"),
        new(Apng, "动画 PNG 只取默认图像", "只使用文件的默认图像（IDAT，第一帧）；其余帧不参与"),
        new(Icc, "嵌入 ICC 配置不做色彩管理", "按 8 位 sRGB 编码值解释像素，忽略嵌入配置；广色域或非 sRGB 配置的颜色（因而灰度）会与按配置显示时不同"),
        new(Gama, "gAMA 伽马声明被忽略", "文件声明了非 sRGB 的伽马；按 sRGB 编码值解释，亮度层次可能与按声明显示时不同"),
        new(Mpf, "多图 JPEG 只取主图", "文件含多张图像（MPF）：只使用主图"),
        new(OriBad, "方向信息无效", "EXIF 方向值不在 1–8：按未旋转处理"),
    ];

    /// <summary>
    /// This is a linear search that returns null for any code not in the lossy table, including all
    /// of the reject codes such as "empty".
    /// </summary>
    public static PhotoPlaqueLossyInfo? LossyOf(string code) => Lossy.FirstOrDefault(x => x.Code == code);

    /// <summary>拒收清单：代码 → 人话理由原文，可直接进导入提示与报告。</summary>
    public static IReadOnlyDictionary<string, string> Reject { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [Empty] = "文件为空",
        [Unknown] = "无法识别的文件类型（不是 PNG 或 JPEG）",
        [Gif] = "GIF：本轮不公开（原生解码与动画取帧规则待核对）",
        [Webp] = "WebP：本轮不公开（原生解码能力待核对）",
        [Heif] = "HEIC／HEIF／AVIF：本轮不支持",
        [Bmp] = "BMP：本轮不公开",
        [Tiff] = "TIFF：本轮不支持（多页与色彩配置复杂）",
        [Corrupt] = "文件损坏或不完整",
        [FileBudget] = "文件超过资源预算",
        [PxBudget] = "解码后像素超过资源预算",
        [Cmyk] = "CMYK／YCCK JPEG：本轮不支持（需要色彩转换）",
        [Jpeg12] = "12 位 JPEG：本轮不支持",
        [JpegKind] = "无损／分层／算术编码 JPEG：本轮不支持",
        [PngKind] = "PNG 类型组合非法",
        [DecodeFail] = "解码失败",
        [ZeroSize] = "图像尺寸为 0",
    };

    /// <summary>
    /// An unknown code falls back to the DecodeFail text instead of throwing, because DecodeFail is
    /// always a key in Reject.
    /// </summary>
    public static string RejectText(string code) => Reject.TryGetValue(code, out var t) ? t : Reject[DecodeFail];
}

/// <summary>发射期兜底解码失败时抛出（默认代码为 DecodeFail）。</summary>
public sealed class PhotoPlaqueImageException : Exception
{
    public PhotoPlaqueImageException() : this(PhotoPlaqueImageCodes.DecodeFail, PhotoPlaqueImageCodes.RejectText(PhotoPlaqueImageCodes.DecodeFail)) { }
    /// <summary>
    /// A single string argument is taken as the message, not the code, so new
    /// PhotoPlaqueImageException("corrupt") carries code DecodeFail; use the (code, message)
    /// overload to set a code.
    /// </summary>
    public PhotoPlaqueImageException(string message) : this(PhotoPlaqueImageCodes.DecodeFail, message) { }
    public PhotoPlaqueImageException(string message, Exception innerException) : base(message, innerException) => Code = PhotoPlaqueImageCodes.DecodeFail;
    public PhotoPlaqueImageException(string code, string message) : base(message) => Code = code;
    public PhotoPlaqueImageException(string code, string message, Exception innerException) : base(message, innerException) => Code = code;
    public string Code { get; }
}

/// <summary>文件头识别结果（Type 为机器代码，Name 为中文显示名——机器代码是合同值，不翻译）。</summary>
public sealed record PhotoPlaqueImageSniff(string Type, string Name);

/// <summary>按文件头字节签名识别格式（扩展名只做提示、实际以文件头字节签名为准）；序数比较；可预扫整份字节。</summary>
public static class PhotoPlaqueImageFormat
{
    /// <summary>
    /// Only the four bytes at offset 8 are compared, so a brand that appears only later in the ftyp
    /// box is not recognised here.
    /// </summary>
    private static readonly string[] HeifBrands = ["heic", "heix", "hevc", "mif1", "msf1", "avif"];

    /// <summary>由文件头字节识别格式。判定优先级：空文件 → PNG → JPEG → GIF → WebP → HEIF／HEIC／AVIF → BMP → TIFF → 未知。</summary>
    public static PhotoPlaqueImageSniff Sniff(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0) return new(PhotoPlaqueImageCodes.Empty, "空文件");
        // This is the fixed 8-byte PNG signature; a file shorter than 8 bytes can never match it.
        if (bytes.Length >= 8 && bytes[0] == 0x89 && Ascii(bytes, 1, "PNG") && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A) return new("png", "PNG");
        // This is the JPEG SOI marker followed by the 0xFF that starts the next marker.
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return new("jpeg", "JPEG");
        if (bytes.Length >= 6 && (Ascii(bytes, 0, "GIF87a") || Ascii(bytes, 0, "GIF89a"))) return new(PhotoPlaqueImageCodes.Gif, "GIF");
        if (bytes.Length >= 12 && Ascii(bytes, 0, "RIFF") && Ascii(bytes, 8, "WEBP")) return new(PhotoPlaqueImageCodes.Webp, "WebP");
        // An ftyp box at offset 4 whose brand is not in HeifBrands falls through to the later
        // checks.
        if (bytes.Length >= 12 && Ascii(bytes, 4, "ftyp"))
        {
            foreach (var brand in HeifBrands)
            {
                // Every listed brand maps to the same Heif code; only the display name differs,
                // with "avif" shown as AVIF.
                if (Ascii(bytes, 8, brand)) return new(PhotoPlaqueImageCodes.Heif, brand == "avif" ? "AVIF" : "HEIC／HEIF");
            }
        }
        if (bytes.Length >= 2 && Ascii(bytes, 0, "BM")) return new(PhotoPlaqueImageCodes.Bmp, "BMP");
        // Only the byte of 42 that comes first for each byte order is checked: index 2 for "II"
        // (little-endian) and index 3 for "MM" (big-endian).
        if (bytes.Length >= 4 && ((Ascii(bytes, 0, "II") && bytes[2] == 0x2A) || (Ascii(bytes, 0, "MM") && bytes[3] == 0x2A))) return new(PhotoPlaqueImageCodes.Tiff, "TIFF");
        return new(PhotoPlaqueImageCodes.Unknown, "无法识别的格式");
    }

    /// <summary>从 APP1／Exif 段的 TIFF 区读 0x0112 方向值（段体已确认形如 "Exif\0\0"）。</summary>
    public static int? ExifOrientation(ReadOnlySpan<byte> bytes, long offset, long length)
    {
        // offset is where the TIFF header starts inside bytes, and all positions below are
        // relative to it; any first byte other than 'I' is read as big-endian.
        var le = At(bytes, offset) == 0x49;             // 'I' 小端 / 'M' 大端
        if (R16(bytes, offset, 2, le) != 42) return null;
        // This is the offset of the first IFD, relative to the TIFF header; length limits the
        // reads below, and At returns 0 for any read beyond the end of bytes.
        var ifd = R32(bytes, offset, 4, le);
        if (ifd + 2 > length) return null;
        var count = R16(bytes, offset, ifd, le);
        for (var k = 0; k < count; k++)
        {
            // Each IFD entry is 12 bytes and comes after a 2-byte count; for example, with ifd 8,
            // entry 0 starts at 10. The multiply is done in long so a large count cannot overflow.
            var e = ifd + 2 + k * 12L;
            if (e + 12 > length) break;
            // The value is read as 16 bits at entry+8 (entry 0 above → offset 18). It is returned
            // without checking that it lies in 1–8, so the caller must validate it.
            if (R16(bytes, offset, e, le) == 0x0112) return R16(bytes, offset, e + 8, le);
        }
        return null;
    }

    // 字节读取（跨界读 0）。

    internal static int At(ReadOnlySpan<byte> bytes, long index) => index < 0 || index >= bytes.Length ? 0 : bytes[(int)index];

    /// <summary>
    /// Reads big-endian; because At gives 0 outside the span, a read that crosses the end yields a
    /// partial value rather than an exception.
    /// </summary>
    internal static int Be16(ReadOnlySpan<byte> bytes, long index) => (At(bytes, index) << 8) | At(bytes, index + 1);

    /// <summary>
    /// Each byte is cast to long before shifting, so a leading 0xFF gives 0xFF000000 as a positive
    /// value instead of a negative int.
    /// </summary>
    internal static long Be32(ReadOnlySpan<byte> bytes, long index) => ((long)At(bytes, index) << 24) | ((long)At(bytes, index + 1) << 16) | ((long)At(bytes, index + 2) << 8) | At(bytes, index + 3);

    /// <summary>
    /// Returns false when the text would run past the end of the span, so a partial match is never
    /// reported; each byte is compared with the char code.
    /// </summary>
    internal static bool Ascii(ReadOnlySpan<byte> bytes, long index, string text)
    {
        if (index < 0 || index + text.Length > bytes.Length) return false;
        for (var k = 0; k < text.Length; k++)
        {
            if (bytes[(int)index + k] != text[k]) return false;
        }
        return true;
    }

    /// <summary>
    /// Little-endian puts the low byte first: the bytes 0x12, 0x01 read as 0x0112.
    /// </summary>
    private static int R16(ReadOnlySpan<byte> bytes, long offset, long i, bool le)
        => le ? At(bytes, offset + i) | (At(bytes, offset + i + 1) << 8) : Be16(bytes, offset + i);

    private static long R32(ReadOnlySpan<byte> bytes, long offset, long i, bool le)
        => le
            ? At(bytes, offset + i) | ((long)At(bytes, offset + i + 1) << 8) | ((long)At(bytes, offset + i + 2) << 16) | ((long)At(bytes, offset + i + 3) << 24)
            : Be32(bytes, offset + i);
}

/// <summary>预扫清单（与宿主无关、可直接断言）：格式、尺寸、方向、像素预算、失真、降级理由。</summary>
public sealed class PhotoPlaqueImageInspection
{
    /// <summary>
    /// Only Inspect creates this object; bytes is the length of the span that was scanned, and the
    /// other properties are filled in afterwards.
    /// </summary>
    internal PhotoPlaqueImageInspection(string name, long bytes, PhotoPlaqueImageSniff sniff, string @extension)
    {
        Name = name;
        Bytes = bytes;
        Sniff = sniff;
        Extension = @extension;
    }

    public string Name { get; }

    /// <summary>文件字节数。</summary>
    public long Bytes { get; }

    public PhotoPlaqueImageSniff Sniff { get; }

    public string Extension { get; }

    /// <summary>格式可解码时为 "png"／"jpeg"（机器代码）；否则 null。</summary>
    public string? Type { get; internal set; }

    /// <summary>存储尺寸。</summary>
    public long? Width { get; internal set; }

    public long? Height { get; internal set; }

    /// <summary>方向后尺寸：方向 5 及以上时宽高对调。</summary>
    public long? OrientedWidth { get; internal set; }

    public long? OrientedHeight { get; internal set; }

    /// <summary>整体拒收时的机器代码（null＝可解码导入）。</summary>
    public string? Reject { get; internal set; }

    /// <summary>人话理由原文。</summary>
    public string? Why { get; internal set; }

    /// <summary>方向值，无有效方向信息时为 1。</summary>
    public int Orientation { get; internal set; } = 1;

    /// <summary>实际发生的失真代码。</summary>
    public IReadOnlyList<string> Lossy { get; internal set; } = [];

    /// <summary>非失真的注记（扩展名与实际类型不同等）。</summary>
    public IReadOnlyList<string> Notes { get; internal set; } = [];

    /// <summary>
    /// Only one of Png and Jpeg is set, matching Type; both stay null when the file is rejected
    /// before header parsing.
    /// </summary>
    public PhotoPlaquePngHeader? Png { get; internal set; }

    public PhotoPlaqueJpegHeader? Jpeg { get; internal set; }

    /// <summary>整体是否可以导入（无需再读像素）。</summary>
    public bool Accepted => Reject is null;
}

/// <summary>导入链服务（只到字节读取为止；解码与重编码只发生在发射期）。</summary>
public static class PhotoPlaqueImageInspector
{
    /// <summary>文件体积检查（写入路径用；字节级扫描与此无关）。</summary>
    public static string? CheckFileSize(long length) => length <= 0
        ? PhotoPlaqueImageCodes.Empty
        : length > PhotoPlaqueImageCodes.FileBudgetBytes ? PhotoPlaqueImageCodes.FileBudget : null;

    /// <summary>预扫字节并产出清单（含尺寸、方向、像素预算、失真）。</summary>
    public static PhotoPlaqueImageInspection Inspect(ReadOnlyMemory<byte> bytes, string name)
    {
        var span = bytes.Span;
        var sniff = PhotoPlaqueImageFormat.Sniff(span);
        // A null name becomes "", which also leaves the suffix empty.
        var baseName = name ?? "";
        var dot = baseName.LastIndexOf('.');
        // The suffix is the text after the last dot, in lower case: "a.JPG" gives "jpg", while
        // "noext" and "x." both give "".
        var suffix = dot < 0 ? "" : baseName[(dot + 1)..].ToLowerInvariant();
        var result = new PhotoPlaqueImageInspection(baseName, span.Length, sniff, suffix);

        // No Why is set here; callers can get the text through RejectText.
        if (sniff.Type == PhotoPlaqueImageCodes.Empty)
        {
            result.Reject = PhotoPlaqueImageCodes.Empty;
            return result;
        }
        // The size check runs before the format check, so an oversized GIF is reported as
        // fileBudget, not gif; a 30,000,000-byte file gets the Why text "文件 30,000,000 字节，预算
        // 25,000,000".
        if (result.Bytes > PhotoPlaqueImageCodes.FileBudgetBytes)
        {
            result.Reject = PhotoPlaqueImageCodes.FileBudget;
            result.Why = $"文件 {Group(result.Bytes)} 字节，预算 {Group(PhotoPlaqueImageCodes.FileBudgetBytes)}";
            return result;
        }
        if (sniff.Type != "png" && sniff.Type != "jpeg")
        {
            result.Reject = PhotoPlaqueImageCodes.Reject.ContainsKey(sniff.Type) ? sniff.Type : PhotoPlaqueImageCodes.Unknown;
            // Why is only set when there is an extension and the format was recognised; unknown
            // files get no Why here.
            if (suffix.Length > 0 && sniff.Type != PhotoPlaqueImageCodes.Unknown) result.Why = $"扩展名 .{suffix}，文件头实际是 {sniff.Name}";
            return result;
        }
        // Type is set before the header is parsed, so a PNG or JPEG that is rejected later still
        // reports its Type.
        result.Type = sniff.Type;

        string? reject;
        string? why;
        long width;
        long height;
        if (sniff.Type == "png")
        {
            var png = PhotoPlaquePngHeader.Parse(bytes);
            result.Png = png;
            reject = png.Reject;
            why = png.Why;
            width = png.Width;
            height = png.Height;
            // The public Width and Height stay null when the header was not found, while the local
            // width and height are still used below.
            result.Width = png.HasHeader ? png.Width : null;
            result.Height = png.HasHeader ? png.Height : null;
            result.Orientation = png.Orientation;
            result.Lossy = png.Lossy;
            result.Notes = png.Notes;
        }
        else
        {
            var jpeg = PhotoPlaqueJpegHeader.Parse(span);
            result.Jpeg = jpeg;
            reject = jpeg.Reject;
            why = jpeg.Why;
            width = jpeg.Width;
            height = jpeg.Height;
            result.Width = jpeg.Sof is null ? null : jpeg.Width;
            result.Height = jpeg.Sof is null ? null : jpeg.Height;
            result.Orientation = jpeg.Orientation;
            result.Lossy = jpeg.Lossy;
            result.Notes = jpeg.Notes;
        }
        // A rejection from the header parser takes priority and skips the pixel budget and
        // orientation steps.
        if (reject is not null)
        {
            result.Reject = reject;
            result.Why = why;
            return result;
        }

        // The product is computed in decimal so that very large dimensions cannot overflow a long;
        // for example, 6001×4000 = 24,004,000 exceeds the budget and is rejected.
        decimal pixels = width * (decimal)height;
        if (pixels > PhotoPlaqueImageCodes.PixelBudget)
        {
            result.Reject = PhotoPlaqueImageCodes.PxBudget;
            result.Why = $"{Group(width, thousands: false)}×{Group(height, thousands: false)}＝{Group(pixels)} 像素，预算 {Group(PhotoPlaqueImageCodes.PixelBudget)}（可在其它软件里先裁小或缩小再导入）";
            return result;
        }

        // Orientations 5–8 swap the axes: 4000×3000 with orientation 6 becomes 3000×4000.
        var transposed = result.Orientation >= 5;
        result.OrientedWidth = transposed ? height : width;
        result.OrientedHeight = transposed ? width : height;

        // This note is only added to accepted files; for JPEG, the extensions jpg, jpeg and jpe
        // all count as a match.
        if (suffix.Length > 0 && ((sniff.Type == "png" && suffix != "png") || (sniff.Type == "jpeg" && suffix is not ("jpg" or "jpeg" or "jpe"))))
        {
            result.Notes = [.. result.Notes, $"扩展名 .{suffix} 与实际类型 {sniff.Name} 不同：按实际类型解码"];
        }

        return result;
    }

    /// <summary>可采信标记：记录哪几个失真已被用户确认采信。</summary>
    public static string AdoptKey(string sha256, IEnumerable<string> lossy, int rule = 1)
    {
        ArgumentNullException.ThrowIfNull(sha256);
        // Duplicates are removed and the codes sorted ordinally, so the key does not depend on
        // input order: "ab" with ["icc","b16","icc"] gives "ab:r1:b16,icc". A null list gives an
        // empty last part.
        var codes = (lossy ?? []).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal);
        return $"{sha256}:r{rule.ToString(CultureInfo.InvariantCulture)}:{string.Join(",", codes)}";
    }

    /// <summary>
    /// A null key never matches, and a different rule number changes the key, so an earlier
    /// adoption no longer matches.
    /// </summary>
    public static bool AdoptMatches(string? adoptKey, string sha256, IEnumerable<string> lossy, int rule = 1)
        => adoptKey is not null && string.Equals(adoptKey, AdoptKey(sha256, lossy, rule), StringComparison.Ordinal);

    /// <summary>资源 id（图层只持引用，不持字节）：img-前16 → 前24。
    /// <paramref name="existingSha"/> 给出某资源 id 当前已绑的哈希（无则 null）；同名不同字节 → 退前24 → 退整哈希。
    /// </summary>
    public static string ResourceId(string sha256, Func<string, string?>? existingSha = null)
    {
        ArgumentNullException.ThrowIfNull(sha256);
        // The 16-character prefix is tried first, then the 24-character one; an id is returned
        // when it is unbound or already bound to this same hash, otherwise the full hash is used.
        foreach (var n in new[] { 16, 24 })
        {
            // Math.Min keeps the range valid when the hash string is shorter than the prefix
            // length.
            var id = "img-" + sha256[..Math.Min(n, sha256.Length)];
            var existing = existingSha is null ? null : existingSha(id);
            if (existing is null || string.Equals(existing, sha256, StringComparison.Ordinal)) return id;
        }
        return "img-" + sha256;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the form that AdoptKey and ResourceId take as input.
    /// </summary>
    public static string Sha256Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>数字分组（千分位逗号或逐字）。</summary>
    private static string Group(decimal v, bool thousands = true) => v.ToString(thousands ? "#,0" : "0", CultureInfo.InvariantCulture);
}

/// <summary>存储尺寸与方向后尺寸（发射期的可校核中间结果）。</summary>
public readonly record struct PhotoPlaqueTxDims(int Width, int Height, int OrientedWidth, int OrientedHeight);
