/*
 * Names why a section cannot be built, which plane a section lies in, and the diagnostic text for
 * each fault.
 */
using System.Numerics;
using TorviNia.Core.Geometry;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>截面不能构造的原因。</summary>
public enum SplitCollarSectionFault
{
    None,
    Domain,
    LugDetached
}

/// <summary>截面的截面方向。</summary>
public enum SplitCollarSectionPlane
{
    Body,
    Lug,
    HoleAxis
}

/// <summary>
/// 截面诊断文本常量；仅为分类标签，不作为 UI 发布白名单的来源。
/// </summary>
public static class SplitCollarSectionText
{
    public const string Unusable = "截面未构造：几何字段不是有限数，或 Dh、W、g 不为正、外径不大于净孔";
    /// <summary>
    /// Supported domain: R above r, g below Dh, q strictly between a and R, x0 above r, positive
    /// ear projection.
    /// </summary>
    public const string Domain = "截面未构造：超出支持域（需要 R＞r、g＜Dh、a＜q＜R、x0＞r、耳外伸为正）";
    public const string LugDetached = "截面未构造：耳根与圆环没有正体积连接（耳内缘 x0 处外圆高度不大于 a）";
    public const string Role = "截面未构造：角色不是当前结构的打印成员";
}
