namespace TorviNia.Core.Templates;

/// <summary>版型切换判定结果：可采用的草稿、确认文案与同步状态文字。</summary>
public sealed record NapkinRingSwitchPlan(
    string Key,
    string Title,
    IReadOnlyList<string> Lines,
    Dictionary<string, TemplateParameterValue> Draft,
    string Confirm,
    string HistoryLabel,
    bool Ok);

/// <summary>版型切换验算结果：包络、误差条目与实际高度（可空）。</summary>
public sealed record NapkinRingSwitchEvaluation(
    IReadOnlyList<double> Envelope,
    IReadOnlyList<string> ErrorHeads,
    double? ActualHeight = null);
