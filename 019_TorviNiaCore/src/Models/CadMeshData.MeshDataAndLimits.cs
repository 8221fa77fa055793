/*
 * Holds a triangle mesh as a vertex array plus a flat index list, three indices per triangle, and
 * checks it against size limits that default to CadMeshLimits.Default. Validate works in order:
 * structure, then the limits themselves, then index bounds, then finite vertex values, throwing at
 * the first failure. CreateWritableCopy reports an estimated byte cost to an optional callback,
 * then copies both arrays into a new record that keeps the same limits.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Models;

public sealed record CadMeshData(CadMeshVertex[] Vertices, int[] TriangleIndices)
{
    private CadMeshLimits _limits = CadMeshLimits.Default;

    public CadMeshData CreateWritableCopy(
        Action<long>? reserve = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Estimate is 256 plus 64 per vertex plus 4 per index, so 1000 vertices and 3000 indices
        // give 76256; checked throws on overflow, and this runs before any array is copied.
        reserve?.Invoke(checked(
            256L + (long)Vertices.Length * 64L + (long)TriangleIndices.Length * sizeof(int)));
        return this with
        {
            Vertices = Vertices.ToArray(),
            TriangleIndices = TriangleIndices.ToArray()
        };
    }

    /// <summary>
    /// Limits are not serialized, so a deserialized mesh keeps the Default limits.
    /// </summary>
    [JsonIgnore]
    public CadMeshLimits Limits
    {
        get => _limits;
        init => _limits = value;
    }

    public void Validate(CancellationToken cancellationToken = default)
    {
        if (Vertices is null || TriangleIndices is null)
        {
            throw new InvalidDataException("组合网格缺少顶点或三角形索引。");
        }
        if (Vertices.Length < 3 || TriangleIndices.Length < 3 || TriangleIndices.Length % 3 != 0)
        {
            throw new InvalidDataException("组合网格必须包含完整三角形。");
        }
        // The init accessor can set null.
        ArgumentNullException.ThrowIfNull(Limits);
        Limits.Validate();
        if (Vertices.Length > Limits.MaximumVertices ||
            TriangleIndices.Length > Limits.MaximumIndices)
        {
            throw new InvalidDataException("组合网格超过项目文件安全上限。");
        }
        for (var index = 0; index < TriangleIndices.Length; index++)
        {
            // Polls cancellation every 4096 items, starting at index 0.
            if ((index & 0xfff) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            // The uint cast turns a negative index into a huge value, so -1 fails this same bound
            // check.
            if ((uint)TriangleIndices[index] >= (uint)Vertices.Length)
            {
                throw new InvalidDataException("组合网格包含越界三角形索引。");
            }
        }
        for (var index = 0; index < Vertices.Length; index++)
        {
            if ((index & 0xfff) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var vertex = Vertices[index];
            if (!IsFinite(vertex.Position) ||
                !IsFinite(vertex.Normal) ||
                !double.IsFinite(vertex.TextureCoordinate.X) ||
                !double.IsFinite(vertex.TextureCoordinate.Y))
            {
                throw new InvalidDataException("组合网格包含无效数值。");
            }
        }
    }

    private static bool IsFinite(CadVector3 value)
    {
        return double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z);
    }
}

public sealed record CadMeshLimits(int MaximumVertices, int MaximumIndices)
{
    public static CadMeshLimits Default { get; } = new(3_000_000, 6_000_000);
    public static CadMeshLimits Desktop { get; } = new(30_000_000, 30_000_000);

    public void Validate()
    {
        // Desktop sits exactly at the 30,000,000 ceiling.
        if (MaximumVertices is < 3 or > 30_000_000 ||
            MaximumIndices is < 3 or > 30_000_000)
        {
            throw new ArgumentOutOfRangeException("MaximumVertices", "网格容量策略超出可表示范围。");
        }
    }
}
