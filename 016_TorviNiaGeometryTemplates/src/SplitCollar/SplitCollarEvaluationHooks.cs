/*
 * Holds optional test overrides for one evaluation: a mesh replacer, a name that forces a throw,
 * test poses, obstacles, a relation-row rewriter and a note.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>测试用求值钩子：网格替换、忽略字段范围、强制抛出、测试位姿、
/// 障碍物与关系行改写。</summary>
internal sealed record SplitCollarEvaluationHooks
{
    /// <summary>按名称替换生成的网格；为 null 时不替换。</summary>
    public Func<string, CadMeshData, CadMeshData>? Mesh { get; init; }
    public bool IgnoreFieldRanges { get; init; }
    /// <summary>非空时按该名称强制抛出。</summary>
    public string? Throw { get; init; }
    /// <summary>
    /// Both lists default to empty rather than null, so a consumer can enumerate them without a
    /// null check.
    /// </summary>
    public IReadOnlyList<SplitCollarTestPose> TestPoses { get; init; } = [];
    public IReadOnlyList<SplitCollarObstacle> Obstacles { get; init; } = [];
    /// <summary>改写关系行；为 null 时不改写。</summary>
    public Func<IReadOnlyList<SplitCollarRelationRow>, IReadOnlyList<SplitCollarRelationRow>>? Statics { get; init; }
    public string Note { get; init; } = "";
}
