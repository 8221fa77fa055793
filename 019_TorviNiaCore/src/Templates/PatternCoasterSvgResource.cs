namespace TorviNia.Core.Templates;

/// <summary>外置矢量内容的采信记录：键、保留项与丢弃项。</summary>
/// <param name="Rule">采信所引的规则号。</param>
public sealed record PatternCoasterSvgAdoption(
    string Key, int Rule, IReadOnlyList<string> Keep, IReadOnlyList<(string Part, string Name)> Drop,
    string At);

/// <summary>文档包内一条外置矢量内容的记录：Id、Name、Parser 与可选的采信信息（Adopt）。</summary>
public sealed record PatternCoasterSvgResource(
    string Id, string Name, int Parser, PatternCoasterSvgAdoption? Adopt = null);
