namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// Planter geometry rule numbers (<see cref="PlanterPotProfile.Rule"/>) that change the pot.
/// Only rules 7 and 8 rebuild the pot from its recipe; rule 7 is the 12-sided-hole rule
/// (<see cref="PlanterPotProfile.HoleSegments"/>), rule 8 the total-height rule that lowers the foot.
/// </summary>
public static class PlanterRule
{
    public const int AlturaTotal = 8;
}
