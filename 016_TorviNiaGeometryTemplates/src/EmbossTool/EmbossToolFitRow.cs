/*
 * Immutable record holding one emboss-tool fit relation. It has a required identity, a kind, Lo
 * and Hi values, a class, a field and a label, plus optional init-only details that stay null
 * unless set.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// 只读装配关系。
/// </summary>
public sealed record EmbossToolFitRow(
    string Id, string Name, EmbossToolFitKind Kind, double Lo, double Hi,
    EmbossToolRelationClass Class, string Field, string Label) {
    /// <summary>
    /// Expression-bodied, so the text lookup runs on every read instead of once.
    /// </summary>
    public static string Basis => EmbossToolRelationText.T("rel.basis.exact");
    public static string Unit => "mm";

    public double? Gap { get; init; }
    public double? Margin { get; init; }
    public EmbossToolFaceArea? Face { get; init; }
    public EmbossToolRelationClass? Raw { get; init; }
    public EmbossToolFaceKind? Coplanar { get; init; }
    public string? Note { get; init; }
    public string? Why { get; init; }
}
