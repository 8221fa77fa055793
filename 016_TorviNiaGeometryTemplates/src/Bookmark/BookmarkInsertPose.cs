namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>Pose of the parametric demo bookmark inserting into the pocket.</summary>
public readonly record struct BookmarkInsertPose(
    double Remaining,
    double Depth,
    double TailY,
    double Dx,
    double Zb);
