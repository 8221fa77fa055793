namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// A separate part of the pendant: its reference point, area, volume, source, 2D bounding box,
/// the indices of the base regions it covers, whether it consists only of emboss or was reached
/// through emboss, and its index.
/// </summary>
public sealed record HolidayPendantComponent(
    (double X, double Y) Q,
    double Area,
    double Volume,
    string Source,
    (double MinX, double MinY, double MaxX, double MaxY) Box,
    IReadOnlyList<int> BaseRegions,
    bool OnlyEmboss,
    bool ViaEmboss,
    int Index);
