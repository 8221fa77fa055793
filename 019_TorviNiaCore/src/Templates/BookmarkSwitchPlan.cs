using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>参数切换方案：标题、说明行、草稿参数与确认文字。</summary>
public sealed record BookmarkSwitchPlan(
    string Key,
    string Title,
    IReadOnlyList<string> Lines,
    Dictionary<string, TemplateParameterValue> Draft,
    string Confirm,
    string HistoryLabel,
    bool Ok);
