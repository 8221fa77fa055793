/*
 * Pairs a target with its box relation, or with a reason when there is none, and exposes the
 * relation's lists.
 */
namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampProcessRow(
    HandStampRelationObject Target,
    HandStampBoxRelation? Relation,
    HandStampUnknownWhy? Why)
{
    /// <summary>
    /// A null Relation marks the row unknown. The list accessors then return empty lists.
    /// </summary>
    public bool IsUnknown => Relation is null;
    public IReadOnlyList<CookieCutter.CookieCutterInterval> Hit => Relation?.Hit ?? [];
    public IReadOnlyList<CookieCutter.CookieCutterInterval> Poss => Relation?.Poss ?? [];
    public IReadOnlyList<CookieCutter.CookieCutterInterval> Touch => Relation?.Touch ?? [];
    public IReadOnlyList<CookieCutter.CookieCutterInterval> PTouch => Relation?.PTouch ?? [];
}
