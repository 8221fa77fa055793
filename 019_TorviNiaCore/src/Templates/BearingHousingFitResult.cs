namespace TorviNia.Core.Templates;

/// <summary>配合区域窗口的满足性（状态、位置与条件）</summary>
public sealed record BearingHousingFitResult(string State, string At, string Condition);
