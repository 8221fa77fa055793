using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>Static fit between the bushing outer surface and its mount bore.</summary>
public sealed partial record BushingMountFit(
    double Db,
    double Cb,
    double Cbr,
    string Source,
    double SleeveZ0,
    double SleeveZ1,
    double MountZ0,
    double MountZ1,
    double SleeveOverlap,
    BushingRadialClass? Class,
    bool RingBad,
    string Why);
