namespace TorviNia.Core.Templates;

/// <summary>
/// Slot-fit measurements for where a divider meets the desk plate:
/// slot geometry, tongue length, depths and the required slot size and origin.
/// </summary>
public sealed record DeskPlateSlotFit(
    double SlotNormal,
    double ShoulderLift,
    double TongueLength,
    double DeepestDepth,
    double FloorThickness,
    double SlotFrontExtent,
    double SlotRearExtent,
    double RequiredDepth,
    double RequiredWidth,
    double SlotOriginFromFront);
