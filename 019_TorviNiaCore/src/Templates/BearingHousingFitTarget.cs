namespace TorviNia.Core.Templates;

/// <summary>
/// 座孔配合试片的指定目标（规格、轴承外径 D、轴承宽 B）．
/// </summary>
/// <param name="Spec">规格身份．</param>
/// <param name="D">轴承外径．</param>
/// <param name="B">轴承宽．</param>
public sealed record BearingHousingFitTarget(string Spec, double D, double B);
