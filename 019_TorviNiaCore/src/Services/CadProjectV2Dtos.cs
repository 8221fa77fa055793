/*
 * Plain init-only records that System.Text.Json reads and writes as the v2 project body. Mesh
 * records go through CadMeshDtoJsonConverter rather than default property mapping, and the
 * DomainMesh reference is ignored by JSON. Groups refer to their parent group and member objects
 * only by Guid.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

/// <summary>
/// Gzip 解压后的 v2 专用正文契约。
/// 这些类型只服务于项目文件落盘，不参与参数系统或构件业务逻辑。
/// </summary>
internal sealed record CadProjectV2Vector3
{
    public double X { get; init; }

    public double Y { get; init; }

    public double Z { get; init; }
}

internal sealed record CadProjectV2Vector2
{
    public double X { get; init; }

    public double Y { get; init; }
}

[JsonConverter(typeof(CadMeshDtoJsonConverter))]
internal sealed record CadProjectV2MeshData
{
    // 导出选项替换顶点局部坐标时会派生新的 DTO。
    // 运行时仍然持有同一份领域网格，避免把统计或材质引用留在 DTO 内部。
    [JsonIgnore]
    public CadMeshData? DomainMesh { get; init; }

    /// <summary>
    /// Vertices and TriangleIndices have no initializer, so a record built without them holds null
    /// arrays.
    /// </summary>
    public CadProjectV2MeshVertex[] Vertices { get; init; }

    public int[] TriangleIndices { get; init; }
}

internal sealed record CadProjectV2MeshVertex
{
    /// <summary>
    /// Each vector starts as a new zero vector, so a vertex created without values still has
    /// non-null Position, Normal and TextureCoordinate.
    /// </summary>
    public CadProjectV2Vector3 Position { get; init; } = new();

    public CadProjectV2Vector3 Normal { get; init; } = new();

    public CadProjectV2Vector2 TextureCoordinate { get; init; } = new();
}

internal sealed record CadProjectV2MaterialData
{
    /// <summary>
    /// When the JSON leaves out a property, deserialization keeps these initializer values. For
    /// example, an empty object gives Opacity 1.0 and Roughness 0.72.
    /// </summary>
    public string Name { get; init; } = "默认材质";

    public string DiffuseColorHex { get; init; } = "#C9D2DC";

    public string? RepresentativeColorHex { get; init; }

    public double Opacity { get; init; } = 1.0;

    public string? DiffuseTextureFileName { get; init; }

    /// <summary>
    /// Texture bytes are stored beside their file name, and System.Text.Json writes byte arrays as
    /// Base64 strings.
    /// </summary>
    public byte[]? DiffuseTextureData { get; init; }

    public bool UsePhysicallyBasedRendering { get; init; }

    public double Metalness { get; init; }

    public double Roughness { get; init; } = 0.72;

    public string? MetallicRoughnessTextureFileName { get; init; }

    public byte[]? MetallicRoughnessTextureData { get; init; }

    public string? NormalTextureFileName { get; init; }

    public byte[]? NormalTextureData { get; init; }

    public double NormalScale { get; init; } = 1.0;

    public string? OcclusionTextureFileName { get; init; }

    public byte[]? OcclusionTextureData { get; init; }

    public double OcclusionStrength { get; init; } = 1.0;
}

internal sealed record CadProjectV2Group
{
    public Guid? ParentGroupId { get; init; }

    public bool IsBooleanDisabled { get; init; }

    public Guid Id { get; init; }

    /// <summary>
    /// Name and MemberObjectIds have no initializer and stay null when the JSON leaves them out.
    /// </summary>
    public string Name { get; init; }

    public Guid[] MemberObjectIds { get; init; }

    public bool IsLocked { get; init; }
}
