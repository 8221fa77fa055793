using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

/// <summary>
/// 保存源网格，以及必要时的最终优化显示网格。
/// 显示网格复用 <see cref="CadMeshData"/> 的扁平顶点和索引布局。
/// </summary>
internal sealed record ProcessedWorkspaceModel(
    CadMeshData Source,
    CadMeshData Display,
    double? RelativeError,
    bool CacheHit);
