namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>One phase active at a demo-cycle parameter, eased progress and its insertion pose.</summary>
public readonly record struct BookmarkPhaseAt(
    BookmarkPhase Phase,
    double Fraction,
    double T0,
    double T1,
    BookmarkInsertPose Pose);
