using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// The per-hole-seat inputs the verifier's hole-adjacent assertions need beyond a claiming line's numeric fields
/// (cfsmbb-v1 §19.1). ObstacleUsed tells whether a present Obstacle is applied. Ring is the optional support ring.
/// SeatOffset is the seat height offset.
/// </summary>
public sealed record PlanterTestFixture(
    double SeatOffset = 0,
    (double Inner, double Outer, double Height, double Bottom, double Top, double Thickness)? Obstacle = null,
    bool ObstacleUsed = true,
    PlanterRingFoot? Ring = null)
{
    /// <summary>Whether any block is non-default.</summary>
    public bool Any => System.Math.Abs(SeatOffset) > 0 || Obstacle is not null || Ring is not null;

    /// <summary>Cache key built from all fixture values.</summary>
    public string Key
    {
        get
        {
            var o = Obstacle is { } v
                ? $"{v.Inner:R},{v.Outer:R},{v.Height:R},{v.Bottom:R},{v.Top:R},{v.Thickness:R}"
                : "-";
            // The key includes ObstacleUsed even when no obstacle is set, so two fixtures that
            // summarize identically can still get different keys. "R" round-trip format keeps
            // distinct doubles distinct in the key.
            return $"dz={SeatOffset:R};ob={o};use={ObstacleUsed};ring={(Ring is { } r ? $"{r.Inner:R},{r.Outer:R}" : "-")}";
        }
    }

    /// <summary>The readable summary of the fixture; empty for the empty fixture (cfsmbb-v1 §20.5 J-6).</summary>
    public string Text()
    {
        var parts = new List<string>();
        if (Obstacle is { } v)
        {
            if (ObstacleUsed)
            {
                parts.Add(PlanterParameterResolver.Phrase("fx.ob",
                    PlanterParameterResolver.R(v.Inner, 2), PlanterParameterResolver.R(v.Outer, 2), PlanterParameterResolver.R(v.Height, 2),
                    PlanterParameterResolver.R(v.Bottom, 2), PlanterParameterResolver.R(v.Top, 2), PlanterParameterResolver.R(v.Thickness, 2)));
            }
        }
        // The off phrase is added only when an obstacle is present but unused; an unused flag with
        // no obstacle adds nothing.
        if (Obstacle is not null && !ObstacleUsed)
        {
            parts.Add(PlanterParameterResolver.Phrase("fx.obOff"));
        }
        // NaN fails this test, so a NaN offset adds no part, though Any also treats it as default.
        if (System.Math.Abs(SeatOffset) > 0)
        {
            // A plus sign is added only for positive offsets; negative ones carry their own minus
            // from formatting.
            parts.Add(PlanterParameterResolver.Phrase("fx.dz", (SeatOffset > 0 ? "+" : "") + PlanterParameterResolver.R(SeatOffset, 4)));
        }
        if (Ring is { } g)
        {
            parts.Add(PlanterParameterResolver.Phrase("fx.ring", PlanterParameterResolver.R(g.Inner, 2), PlanterParameterResolver.R(g.Outer, 2)));
        }
        // Parts are joined by a full-width semicolon, and with no parts the result is the empty
        // string.
        return string.Join("；", parts);
    }
}
