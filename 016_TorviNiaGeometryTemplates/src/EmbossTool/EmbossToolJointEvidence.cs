using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// Material/Z/key-position evidence for a single joint interval.
/// </summary>
public sealed record EmbossToolJointEvidence(
    CookieCutterInterval Interval,
    string Name,
    IReadOnlyList<string> Layers,
    double MaterialZ0,
    double MaterialZ1,
    double CenterZ0,
    double CenterZ1,
    double OccupyZ0,
    double OccupyZ1,
    IReadOnlyList<EmbossToolXyBasis> XyBasis);
