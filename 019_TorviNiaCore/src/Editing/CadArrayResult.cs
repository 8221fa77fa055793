using TorviNia.Core.Models;

namespace TorviNia.Core.Editing;

/// <summary>
/// 阵列编辑结果。
/// </summary>
public sealed record CadArrayResult(
    CadDocument Document,
    IReadOnlyList<Guid> CreatedObjectIds,
    int CreatedObjectCount);
