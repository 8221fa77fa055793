using System;
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// ③接续行：一A步一行。本步把两条正常对象路径的结果分别占位。
/// </summary>
public sealed record SplitCollarPathRow {
    /// <summary>本行对应的A步。</summary>
    public required SplitCollarPathStep Step { get; init; }

    /// <summary>本步稳定raw键；供车间跨工具核对。</summary>
    public string Key => this.Step.Key;

    /// <summary>本步短名。</summary>
    public string Name => this.Step.Name;

    /// <summary>本步距离，取自所属步。</summary>
    public double Distance => this.Step.Distance;

    /// <summary>前后两条路径各取一条关系。</summary>
    public IReadOnlyList<SplitCollarPathRelation> Relations { get; init; } = Array.Empty<SplitCollarPathRelation>();
    /// <summary>本步两条关系口径取最差者。</summary>
    public SplitCollarRelationClass Worst { get; init; } = SplitCollarRelationClass.Sep;
    /// <summary>端点强弱；可为null。</summary>
    public SplitCollarRelationClass? EndWorst { get; init; }
    /// <summary>本步单步覆盖；默认取1。</summary>
    public double Coverage { get; init; } = 1;
    /// <summary>两条路径中任一面无法解出、即未解决，不按无关系处理。</summary>
    public bool Unresolved { get; init; }
    /// <summary>经曲面化路径越出编辑面。</summary>
    public bool Off { get; init; }
    /// <summary>本步有动作无对象。</summary>
    public bool Incomplete { get; init; }
    /// <summary>偶反来源：未解出、off或incomplete的单词。</summary>
    public string Why { get; init; }
    /// <summary>对象对元信息，供对照。</summary>
    public SplitCollarPathObjects Objects { get; init; } = new([], [], []);
    /// <summary>抽取口径的文字写法。</summary>
    public string MethodText { get; init; } = string.Empty;
    /// <summary>步两侧的分类依据：键为关系类，值为可序列化的离散字面量。</summary>
    public IReadOnlyDictionary<SplitCollarRelationClass, IReadOnlyList<string>> Who { get; internal set; }
        = new Dictionary<SplitCollarRelationClass, IReadOnlyList<string>>();
}
