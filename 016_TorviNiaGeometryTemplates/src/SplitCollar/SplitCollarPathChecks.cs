using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>静态反说明候选：静态关系与路径终点关系不一致。</summary>
public sealed record SplitCollarPathStaticMismatch(string A, string B,
    SplitCollarRelationClass Static, SplitCollarRelationClass End, string StepKey) {
    /// <summary>普通偶反文字。</summary>
    public string Text => A + "↔" + B + " 静态 " + SplitCollarRelationClasses.Token(Static) + "／路径终点 " + SplitCollarRelationClasses.Token(End);
}

/// <summary>曲面投影偶反候选。</summary>
public sealed record SplitCollarPathSignal(string Code, string Layer, string StepKey, string Message, string Field);

/// <summary>路径覆盖汇总：步数、接续数、是否全覆盖及越出／未解决的步。</summary>
public sealed record SplitCollarPathCoverage(int Steps, int Run, bool Full,
    IReadOnlyList<string> Off, IReadOnlyList<string> Unresolved);

/// <summary>路径接续状态字面。</summary>
public sealed record SplitCollarPathStatus(string State, string Brief, string Why, string Word);
