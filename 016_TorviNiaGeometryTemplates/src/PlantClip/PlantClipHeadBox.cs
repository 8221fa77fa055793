/*
 * Immutable records: a box given by center, normal, four rectangle sizes and Z range, and an
 * optional gap.
 */
namespace TorviNia.Geometry.Templates.PlantClip;
public sealed record PlantClipHeadBox((double X,double Y) Center,(double X,double Y) Normal,
    (double Dp,double Dv,double W,double H) Rect,(double Zmin,double Zmax) Z);
public sealed record PlantClipStrapGap(double? Gap,string At,string Cover,PlantClipUnknownSpec UnknownSpec);
