namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// What was read about a planter's drainage.
/// </summary>
/// <param name="On">Whether a drain-hole setting is present at all.</param>
/// <param name="OutletHeight">Height of the outlet, mm.</param>
/// <param name="OpenArea">Opening size, mm.</param>
/// <param name="Regions">Number of connected regions.</param>
/// <param name="Closed">Names of the parts that were left shut.</param>
/// <param name="Sealed">Whether the drainage reads as sealed.</param>
/// <param name="Unknown">Why detection could not decide, if it could not.</param>
public sealed record PlanterDrain(
    bool On,
    double OutletHeight,
    (double Width, double Depth) OpenArea,
    int Regions,
    IReadOnlyList<string> Closed,
    bool Sealed,
    string Unknown);
