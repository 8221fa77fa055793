namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 当前语言的首选字体族与字样名。保留为字符串是为了能逐文本实例单独回退到拉丁名。
/// </summary>
public sealed record FontLocalizedNames(string? Family, string? Style);
