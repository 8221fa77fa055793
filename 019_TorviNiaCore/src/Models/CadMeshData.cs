/*
 * Declares immutable records for mesh vertices, materials and measurements. CadMaterialData
 * carries display colours, rendering factors and optional texture bytes. Nothing checks a material
 * until Validate is called. Validate then throws InvalidDataException at the first rule that
 * fails.
 */
using System.Globalization;
using System.IO;

namespace TorviNia.Core.Models;

/// <summary>视觉网格顶点；Position 与 Normal 均必须有限，且法线应当已归一化。</summary>
public readonly record struct CadMeshVertex(
    CadVector3 Position,
    CadVector3 Normal,
    CadVector2 TextureCoordinate = default);

/// <summary>可导出显示层与 3DM 文件的材质数据，颜色使用 #RRGGBB。</summary>
public sealed record CadMaterialData
{
    /// <summary>
    /// The limit is 12 × 1024 × 1024 = 12,582,912 bytes, and each texture is checked against it on
    /// its own.
    /// </summary>
    private const int MaximumTextureBytes = 12 * 1024 * 1024;

    public string Name { get; init; } = "默认材质";
    public string DiffuseColorHex { get; init; } = "#C9D2DC";
    /// <summary>导入模型或文件读回的实际漫反射代表色；为空表示沿用基础颜色。</summary>
    public string? RepresentativeColorHex { get; init; }
    /// <summary>范围 0-1；1 为完全不透明。</summary>
    public double Opacity { get; init; } = 1.0;
    public string? DiffuseTextureFileName { get; init; }
    public byte[]? DiffuseTextureData { get; init; }
    /// <summary>是否按 glTF 金属度/粗糙度工作流渲染。</summary>
    public bool UsePhysicallyBasedRendering { get; init; }
    /// <summary>非颜色数据，范围 0-1。</summary>
    public double Metalness { get; init; }
    /// <summary>非颜色数据，范围 0-1。</summary>
    public double Roughness { get; init; } = 0.72;
    public string? MetallicRoughnessTextureFileName { get; init; }
    public byte[]? MetallicRoughnessTextureData { get; init; }
    public string? NormalTextureFileName { get; init; }
    public byte[]? NormalTextureData { get; init; }
    public double NormalScale { get; init; } = 1.0;
    public string? OcclusionTextureFileName { get; init; }
    public byte[]? OcclusionTextureData { get; init; }
    public double OcclusionStrength { get; init; } = 1.0;

    /// <summary>
    /// The checks run in a fixed order, and only the first failure is reported. NormalScale has no
    /// upper bound, while the other factors must lie between 0 and 1 inclusive.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 200)
        {
            throw new InvalidDataException("导入材质名称无效。");
        }
        if (!IsValidColorHex(DiffuseColorHex))
        {
            throw new InvalidDataException("导入材质颜色格式无效。");
        }
        if (RepresentativeColorHex is not null && !IsValidColorHex(RepresentativeColorHex))
        {
            throw new InvalidDataException("导入材质代表色格式无效。");
        }
        // double.IsFinite rejects NaN and infinities first. The pattern test then rejects only
        // values outside the closed range, so 0 and 1 both pass.
        if (!double.IsFinite(Opacity) || Opacity is < 0 or > 1)
        {
            throw new InvalidDataException("导入材质透明度必须位于 0 到 1。");
        }
        if (!double.IsFinite(Metalness) || Metalness is < 0 or > 1)
        {
            throw new InvalidDataException("导入材质金属度必须位于 0 到 1。");
        }
        if (!double.IsFinite(Roughness) || Roughness is < 0 or > 1)
        {
            throw new InvalidDataException("导入材质粗糙度必须位于 0 到 1。");
        }
        if (!double.IsFinite(NormalScale) || NormalScale < 0)
        {
            throw new InvalidDataException("导入材质法线强度必须为非负有限数值。");
        }
        if (!double.IsFinite(OcclusionStrength) || OcclusionStrength is < 0 or > 1)
        {
            throw new InvalidDataException("导入材质环境遮蔽强度必须位于 0 到 1。");
        }
        ValidateTexture(DiffuseTextureFileName, DiffuseTextureData, "基础颜色");
        ValidateTexture(MetallicRoughnessTextureFileName, MetallicRoughnessTextureData, "金属度/粗糙度");
        ValidateTexture(NormalTextureFileName, NormalTextureData, "法线");
        ValidateTexture(OcclusionTextureFileName, OcclusionTextureData, "环境遮蔽");
    }

    /// <summary>
    /// Null or empty data passes, and so does a file name with no data. The size check runs before
    /// the name check, so an oversized texture that also has no name is reported as too large.
    /// </summary>
    private static void ValidateTexture(string? fileName, byte[]? data, string textureName)
    {
        if (data is not null && data.Length > MaximumTextureBytes)
        {
            throw new InvalidDataException(textureName + "贴图超过 12 MB 安全上限。");
        }
        if (data is not null && data.Length > 0 && string.IsNullOrWhiteSpace(fileName))
        {
            throw new InvalidDataException(textureName + "贴图缺少文件名。");
        }
    }

    /// <summary>
    /// Needs '#' plus text that parses as unsigned hex, with a total length of 7 or 9. "#C9D2DC"
    /// passes, and "#12345" fails on length. Nine characters give eight hex digits, which still fit
    /// in a uint.
    /// </summary>
    private static bool IsValidColorHex(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length is 7 or 9
        && value[0] == '#'
        && uint.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);
}

/// <summary>
/// Stores one object's id with its local size and its centre relative to the workplane origin.
/// Nothing is validated.
/// </summary>
public sealed record CadMeasurement(
    Guid ObjectId,
    CadVector3 LocalSize,
    CadVector3 CenterFromWorkplaneOrigin);

/// <summary>
/// Holds three distance vectors between a reference object and a target object. The record stores
/// them without checking.
/// </summary>
public sealed record CadPairMeasurement(
    Guid ReferenceObjectId,
    Guid TargetObjectId,
    CadVector3 MinimumEdgeDistance,
    CadVector3 CenterDistance,
    CadVector3 MaximumEdgeDistance);
