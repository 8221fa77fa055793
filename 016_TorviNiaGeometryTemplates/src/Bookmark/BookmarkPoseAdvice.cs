namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
///     One advised print pose with overhang, estimated build height and bed scale,
///     flagging whether the bed keeps it and whether it is the recommended pose.
/// </summary>
public sealed record BookmarkPoseAdvice(
    string Pose,
    double Overhang,
    double Bed,
    double MaxHeight,
    bool NoBed,
    bool Recommended);
