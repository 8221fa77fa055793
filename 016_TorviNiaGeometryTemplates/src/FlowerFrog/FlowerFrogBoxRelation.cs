namespace TorviNia.Geometry.Templates.FlowerFrog;

/// <summary>Μία σχέση όλου bounding-box τύπου dist(A,B) ⋈ D (ελάχιστο απόσταση/άκμη bbox).</summary>
public sealed record FlowerFrogBoxRelation(double Gap, string Relation, bool LowerBound);
