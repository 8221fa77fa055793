using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.Core.Geometry;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

/// <summary>
/// 描述过程化程序使用的输入资产（截面或路径）及其来源信息。
/// </summary>
public sealed record CadProceduralInputAsset(
    Guid Id,
    string Name,
    CadProceduralInputKind Kind,
    long Revision)
{
    /// <summary>提供使用方读取该 source summary 的契约数据。</summary>
    public string SourceSummary { get; init; } = "";
    /// <summary>提供使用方读取该 source object ID 的契约数据。</summary>
    public Guid? SourceObjectId { get; init; }
    /// <summary>提供使用方读取该 source fingerprint 的契约数据。</summary>
    public string SourceFingerprint { get; init; } = "";
    /// <summary>提供使用方读取该 sampling tolerance 的契约数据。</summary>
    public double SamplingTolerance { get; init; } = 0.01;
    /// <summary>提供使用方读取该 section 的契约数据。</summary>
    public CadSectionDefinition? Section { get; init; }
    /// <summary>提供使用方读取该 path 的契约数据。</summary>
    public CadPathDefinition? Path { get; init; }
}
