/*
 * Holds image-reference and adopt-decision records, a read-only sampled scalar grid, and a stored
 * grid written by outside code. A stored field is checked by StructureProblem, hashed by
 * ComputeId, and turned into the read-only grid by ToSignalField. Both grids keep (Nx+1)·(Ny+1)
 * floats in row-major order.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Templates;

/// <summary>
/// 采样结果的一处取证。索引仍然存在时它比 artifact 更强；被清理或外部删改后，
/// 必须退回模型提供的 retained 3MF 字节，不能凭空产生“没丢失”的叶子。
/// Sha 是 git blob SHA（包含 blob 头），是素材库 render 索引能直接核对的那种。
/// </summary>
public sealed record PhotoPlaqueImageRef(string Id, string Sha, string Name, string Type,
    int Width, int Height, int Orientation, IReadOnlyList<string> Lossy, int Rule);

/// <summary>入口引用端的证据。Key 会让“换一张”必然拿到另一个 TID。</summary>
public sealed record PhotoPlaqueAdoptDecision(string Key, string Sha, int Rule, IReadOnlyList<string> Lossy);

/// <summary>只读解码现场，供 Core 测试用非平凡的离散场检查 L1 造型合同。</summary>
public sealed class PhotoPlaqueSignalField
{
    public string Key { get; init; } = "";
    public string Hash { get; init; } = "";

    /// <param name="data">(nx+1)·(ny+1) 个单精度节点，i 沿 x 正向变化最快，j 从上（v=1）到下（v=0）。</param>
    public PhotoPlaqueSignalField(int nx, int ny, double wi, double hi, float[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (nx < 1 || ny < 1) throw new ArgumentOutOfRangeException(nameof(nx), "采样区间数必须至少为 1。");
        // The long cast keeps (nx+1)*(ny+1) from overflowing int. For example, nx=2 and ny=1 need
        // exactly 6 nodes.
        if (data.Length != (long)(nx + 1) * (ny + 1))
            throw new ArgumentException("节点数与采样格不一致。", nameof(data));
        Nx = nx;
        Ny = ny;
        Wi = wi;
        Hi = hi;
        Data = data;
    }

    public int Nx { get; }
    public int Ny { get; }
    public double Wi { get; }
    public double Hi { get; }
    public float[] Data { get; }
    /// <summary>
    /// Node spacing: Wi=100 with Nx=4 gives Hx=25.
    /// </summary>
    public double Hx => Wi / Nx;
    public double Hy => Hi / Ny;
    public int Nodes => Data.Length;
    /// <summary>
    /// Rows are Nx+1 nodes wide, so with Nx=2, At(1,1) reads Data[1*3+1] = Data[4].
    /// </summary>
    public float At(int i, int j) => Data[j * (Nx + 1) + i];

    /// <summary>合成图的 L2 防线只须实现，后真图替代它。</summary>
    public bool Proxy { get; init; }
}

/// <summary>
/// 外部写入流的标量场：节点数、范围与有限性由 StructureProblem 检查。
/// </summary>
public sealed record PhotoPlaqueStoredField(
    int Nx, int Ny, double Wi, double Hi, double Pitch,
    string Key, float[] Data)
{
    /// <summary>整场 500k 节点·约 2MB。</summary>
    public const long MaximumNodes = 500_000;

    /// <summary>写入器接受的节点字节长度必须落在单精度宽度的整数倍上。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [CadFingerprintExcluded]
    public byte[]? Trailing { get; init; }

    /// <returns>可展示的拒绝理由；通过时返回 null。</returns>
    public string? StructureProblem()
    {
        if (Nx < 1 || Ny < 1) return "采样格无效";
        // The count is computed in long and checked against the budget before Data is inspected.
        long n = (long)(Nx + 1) * (Ny + 1);
        if (n > MaximumNodes) return "节点数超出预算";
        if (Data == null || Data.Length != n) return "节点数与采样格不一致";
        // Any leftover bytes mean the input length was not a multiple of 4.
        if (Trailing is { Length: > 0 }) return "节点字节长度不是单精度的整数倍";
        // IsFinite rejects NaN and infinities, and the !(x > 0) checks also reject zero and
        // negatives.
        if (!double.IsFinite(Wi) || !(Wi > 0) || !double.IsFinite(Hi) || !(Hi > 0) ||
            !double.IsFinite(Pitch) || !(Pitch > 0))
            return "图像区或节距无效";
        if (Key == null || Key.Length > 8000) return "处理链身份无效";
        // Every node is scanned, and the first non-finite value ends the check.
        foreach (var v in Data)
            if (!float.IsFinite(v)) return "节点值不是有限数";
        return null;
    }

    /// <summary>对采样格头与节点的小端单精度字节做 SHA-256。</summary>
    public string ComputeId() => ComputeId(Nx, Ny, Wi, Hi, Data);

    /// <summary>外部请求须选不同 id；TID 对内容敏感，与次数无关。</summary>
    public static string ComputeId(int nx, int ny, double wi, double hi, ReadOnlySpan<float> data)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The 32-byte header stores Nx and Ny as doubles next to Wi and Hi. The id therefore
        // changes with grid shape and size, not only with node values.
        Span<byte> head = stackalloc byte[32];
        BinaryPrimitives.WriteDoubleLittleEndian(head[..8], nx);
        BinaryPrimitives.WriteDoubleLittleEndian(head[8..16], ny);
        BinaryPrimitives.WriteDoubleLittleEndian(head[16..24], wi);
        BinaryPrimitives.WriteDoubleLittleEndian(head[24..32], hi);
        h.AppendData(head);
        // Node bytes are batched 1024 floats at a time into this 4096-byte buffer, which is
        // flushed whenever it fills.
        Span<byte> buf = stackalloc byte[4096];
        int used = 0;
        foreach (var v in data)
        {
            var s = buf[used..]; BinaryPrimitives.WriteSingleLittleEndian(s[..4], v); used += 4;
            if (used == buf.Length) { h.AppendData(buf); used = 0; }
        }
        // Flushes the partial batch that remains after the loop.
        if (used > 0) h.AppendData(buf[..used]);
        // The id keeps the first 16 lowercase hex characters, which is 8 bytes of the digest.
        return "fld-" + Convert.ToHexStringLower(h.GetHashAndReset())[..16];
    }

    /// <summary>
    /// Pitch and Trailing are not carried over. Hash is recomputed from content, so equal grids get
    /// equal Hash.
    /// </summary>
    public PhotoPlaqueSignalField ToSignalField() =>
        new(Nx, Ny, Wi, Hi, Data) { Key = Key, Hash = ComputeId() };
}
