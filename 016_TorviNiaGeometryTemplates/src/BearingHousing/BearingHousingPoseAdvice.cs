/*
 * Carries one pose suggestion: overhang, bed, a no-bed flag and whether it is recommended.
 */
namespace TorviNia.Geometry.Templates.BearingHousing;

public sealed record BearingHousingPoseAdvice(
    string Pose,
    string Name,
    string Direction,
    double Overhang,
    double Bed,
    bool NoBed,
    bool Recommended);
