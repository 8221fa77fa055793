using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Answer of the occupied-slot planner.</summary>
public sealed record CableWinderUsed(
    int Slots, int FullTurns, double Partial, int Layers, int Blocks, int Climbs, double MinC, double MaxC,
    CadVector3 E, double Wound, double Remaining)
{
    /// <summary>Rounded-up turns, to state the winding (8.2 counts as nine turns).</summary>
    public int TurnsInt => FullTurns + (Partial > 1e-9 ? 1 : 0);

    /// <summary>
    /// Exact turn count with the partial fraction kept, so 8.2 stays 8.2 here while TurnsInt gives
    /// 9. The partial is added as is, so a tiny leftover below the 1e-9 threshold still shows in
    /// Turns even though TurnsInt ignores it.
    /// </summary>
    public double Turns => FullTurns + Partial;
}

/// <summary>One travel reversal along the route.</summary>
public sealed record CableWinderBend(string Kind, string Key, string Where, double R, CadVector3? At);

/// <summary>A clash between two pieces of the route.</summary>
public sealed record CableWinderClashHit(
    double Distance, CadVector3 At, string KindA, string KindB, int Ia, int Ib, double Sa, double Sb);

/// <summary>Every place two pieces of the route come closer than the minimum center distance.</summary>
public sealed record CableWinderClash(
    IReadOnlyList<CableWinderClashHit> Hits, double MinDistance, int Segments, double Length);

/// <summary>Separation between a lower and an upper layer.</summary>
public sealed record CableWinderCrossLevel(int Lower, int Upper, double Separation);
