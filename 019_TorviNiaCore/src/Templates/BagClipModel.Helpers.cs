namespace TorviNia.Core.Templates;

using System.Collections.Generic;
using TorviNia.Core.Models;

public sealed partial class BagClipModel
{
    /// <summary>
    /// The solids of one member with the part each belongs to; an offset given for the role moves every solid
    /// by it (used to try a whole-member move).
    /// </summary>
    public IEnumerable<(BagClipPart Part, BagClipSolid Solid)> MemberSolids(string role, IReadOnlyDictionary<string, CadVector3>? offsets = null)
    {
        CadVector3? d = offsets is not null && offsets.TryGetValue(role, out var o) ? o : null;
        foreach (var p in MemberParts(role))
            foreach (var s in p.Pieces)
                yield return (p, d is { } v ? s.Move(v) : s);
    }

    /// <summary>A bag feature over x0..x1, cut to the jaw span between the loop and JawEnd (the hinge itself excluded).</summary>
    public BagClipFeature Rx(double x0, double x1, double? t, string kind) =>
        new(System.Math.Max(x0, System.Math.Max(JawStart, LoopCenter + 1e-6)), System.Math.Min(x1, JawEnd), t, kind);

    /// <summary>Opening (at JawEnd) the hinge needs so the gap at x takes the feature: inverse of GAt.</summary>
    public double Rxn(BagClipFeature f, double x) =>
        (f.T.GetValueOrDefault() - GFree(x)) * (JawEnd - LoopCenter) / (x - LoopCenter);

    /// <summary>Which end of the bag span x lies at: "near" (loop side), "far", or "mid".</summary>
    public string Rxo(double x) =>
        BagSpan is not { } s ? "mid" : System.Math.Abs(x - s.x0) < 1e-6 ? "near" : System.Math.Abs(x - s.x1) < 1e-6 ? "far" : "mid";
}
