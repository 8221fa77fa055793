namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// 硬件报告常量：契约原文是 ISO（螺母高 <c>ma</c> = 螺纹直径 D）
/// （<c>fastener-standards.md</c>「ISO 4032」）。
/// </summary>
public static class SplitCollarHardwareText
{
    /// <summary>
    /// Appended to hardware labels so that purchased parts read as separate items.
    /// </summary>
    public const string PurchasedSuffix = "（另备件）";
    public const string ShaftInProduct = "有限轴（显式计入成品 · 另备件）";
    public const string ShaftReference = "有限轴（外部环境参考）";
}
