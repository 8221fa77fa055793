/*
 * Holds one size-check result: the axis extents that are over the limit or non-positive. Ok holds
 * only when both lists are empty.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates.Engineering;

// 寸法検証の判定結果: 各軸 extent の上限超過と非正値を保持する純データ層（I/O なし）。
public sealed record EngineeringAxisExtent(int Axis, double Value)
{
    /// <summary>
    /// Any axis other than 0 or 1, negatives included, is named Z.
    /// </summary>
    public string AxisName => Axis == 0 ? "X" : Axis == 1 ? "Y" : "Z";
}

public sealed record EngineeringSizeVerdict(
    EngineeringSizeScope Scope,
    string Subject,
    IReadOnlyList<double> Extent,
    IReadOnlyList<EngineeringAxisExtent> Over,
    IReadOnlyList<EngineeringAxisExtent> NonPositive)
{
    public bool Ok => Over.Count == 0 && NonPositive.Count == 0;
    /// <summary>
    /// This is null when Over is empty, and otherwise the largest value.
    /// </summary>
    public EngineeringAxisExtent? WorstOver => Over.Count == 0 ? null : Over.MaxBy(a => a.Value);
}
