/*
 * Classifies a signed distance sd against a profile's pen domain at height z, and derives from the
 * domain's radii the clearances, bounds, cover and face relation that a StencilPenPose carries. It
 * also defines a pen segment whose radius varies linearly along u, and a taper record.
 */
using System;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

public sealed record StencilPenPose(StencilPenClass Class, double? Clearance, double? ContactClearance,
    double? Cover, StencilFaceRelation? FaceRelation, double? Low, double? High, double Sd,
    double? R, double? Rc, string? Unknown, StencilPenDomain Domain) {
    public bool Top => Domain.Nominal.Top;
    public bool OffPlate => Domain.OffPlate;
    public double? ZAt => Domain.Nominal.ZAt;
    public double? UAt => Domain.Nominal.UAt;
    /// <summary>
    /// Above is reported as Separated here; every other class passes through unchanged.
    /// </summary>
    public StencilPenClass TimelineClass => Class == StencilPenClass.Above ? StencilPenClass.Separated : Class;
    public static StencilPenPose At(StencilPenProfile p, double sd, double z, bool insertion = false) {
        var domain = StencilPenDomain.At(p, z, insertion);
        // Above the domain, only sd and the domain are kept. The class is Above, or Unknown when
        // the domain carries an Unknown value.
        if (domain.IsAbove)
            return new StencilPenPose(domain.Unknown is null ? StencilPenClass.Above : StencilPenClass.Unknown,
                null, null, null, null, null, null, sd, null, null, domain.Unknown, domain);
        var cls = domain.Classify(sd);
        var unknown = domain.Unknown;
        // An Unknown domain overrides every class except Penetrating.
        if (unknown is not null && cls != StencilPenClass.Penetrating) cls = StencilPenClass.Unknown;
        var lat = domain.Lateral;
        var epsilon = 1e-7;
        var rn = domain.Rn;
        var rc = domain.Nominal.Rc;
        // Low is sd minus the outer radius (RmaxIn if set, else RmaxC) minus the lateral offset.
        // For example, sd=5, RmaxIn=3 and lateral 0.5 give Low=1.5.
        var cl = ((domain.RmaxIn ?? domain.RmaxC) is { } v ? sd - v - lat : (double?)null);
        var cc = (domain.RminC is { } w ? sd - w + lat : (double?)null);
        // Cover is rc minus sd, set only when a face exists and sd lies within [rn−ε, rc−ε). When
        // rn is absent, only the upper bound applies.
        var cover = domain.Face is not null && rc is { } rcv && sd < rcv - epsilon && (rn is not { } rnv || sd >= rnv - epsilon)
            ? (double?)rcv - sd
            : null;
        var face = domain.Face is { } f && rc is { } rcr
            ? StencilPenFace.Relate(f, sd - rcr, lat)
            : null;
        return new StencilPenPose(cls, rn is { } irn ? sd - irn : null, rc is { } irc ? sd - irc : null,
            cover, face, cl, cc, sd, rn, rc, unknown, domain);
    }
    public static StencilPenPose At(StencilPenProfile p, StencilDistanceIndex index, CookieCutterPoint q, double z,
        bool insertion = false) {
        ArgumentNullException.ThrowIfNull(index);
        // sd is looked up from the index at q's X and Y.
        return At(p, index.Sd(q.X, q.Y), z, insertion);
    }
}
public sealed record StencilPenSegment(double U0, double U1, double R0, double R1, bool Unknown, string NameKey) {
    public string Name => StencilParameterResolver.Phrase(NameKey);
    /// <summary>
    /// The fraction along the segment is clamped to [0,1]. A span under 1e-12 returns the larger
    /// radius. For example, U0=0, U1=2, R0=1, R1=3 and u=1 give 2.
    /// </summary>
    public double RadiusAt(double u) => U1 - U0 < 1e-12 ? Math.Max(R0, R1) : R0 + (R1 - R0) * Math.Max(0d, Math.Min(1d, (u - U0) / (U1 - U0)));
}
public sealed record StencilTaper(double Z0, double K);
