using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>结构校验给版本计划的事实。Changes 是规范字段变更（role 为空表示
/// 文档级，path 可能携带 index/sourceHash）；Missing 记录新旧规范中为空的字段；
/// Broken 表示旧引用不能无损改名。Kind=change|move|remove，State 是
/// pass/new_fail/still/cleared。</summary>
public sealed record CookieCutterEvidence(
    string Kind, string State,
    IReadOnlyList<CookieCutterEvidenceChange> Changes,
    IReadOnlyList<(string Field, string? Role, string Path)> Missing,
    string? Broken, string? Link, int? CheckRule);
