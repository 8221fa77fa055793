/*
 * Holds the evaluated state of one cable template as an immutable record of style, lengths, clip
 * ends, geometry, issues and notes. Kind, Flat and IsValid are recomputed from Style and Issues on
 * each read. Tail builds one end's lead as a 3D polyline: a quarter arc from the clip centre, then
 * a straight leg once the arc is used up. InsertOffset places a point a fraction of the way along
 * a clip's seat path and reports the penetration there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>The evaluated model of one cable template.</summary>
public sealed record CableWinderModel
{
    public required string Style { get; init; }

    /// <summary><c>spool</c> or <c>flat</c>.</summary>
    public string Kind =>
        CableWinderTemplateDefinition.IsFlat(Style) ? "flat" : "spool";

    public bool Flat => CableWinderTemplateDefinition.IsFlat(Style);

    public string LengthExpression { get; init; } = "total";

    public bool FitOn { get; init; } = true;

    public string BendSource { get; init; } = "none";

    public double? BendRequirement { get; init; }

    public double D { get; init; }

    public double Lt { get; init; }

    public double LA { get; init; }

    public double LB { get; init; }

    public double Lw { get; init; }

    public bool HasGeometry { get; init; }

    public CableWinderShape? Shape { get; init; }

    public IReadOnlyList<CableWinderVertex>? Loop { get; init; }

    public IReadOnlyDictionary<string, IReadOnlyList<CableWinderVertex>>? FlangeLoops { get; init; }

    public CableWinderClip? ClipA { get; init; }

    public CableWinderClip? ClipB { get; init; }

    public CableWinderLanes? Lanes { get; init; }

    public CableWinderPath? Path { get; init; }

    public bool StartHi { get; init; }

    public (double I, double J)? CrossAxis { get; init; }

    public double[] Envelope { get; init; } = Array.Empty<double>();

    public double[] Package { get; init; } = Array.Empty<double>();

    public bool Wound { get; init; }

    public bool WithinDefault { get; init; } = true;

    public bool? StoreOk { get; init; }

    public string GeometryKey { get; init; } = "";

    public IReadOnlyList<CableWinderNote> Notes { get; init; } = Array.Empty<CableWinderNote>();

    public IReadOnlyList<TemplateValidationIssue> Issues { get; init; } = Array.Empty<TemplateValidationIssue>();

    public IReadOnlyList<CableWinderIssueContext> Contexts { get; init; } = Array.Empty<CableWinderIssueContext>();

    public IReadOnlyList<TemplateValidationIssue> Dormant { get; init; } = Array.Empty<TemplateValidationIssue>();

    public bool IsValid => Issues.Count == 0;

    /// <summary>
    /// Any end other than "A", including null or lowercase "a", selects ClipB.
    /// </summary>
    public CableWinderClip? Clip(string end) => end == "A" ? ClipA : ClipB;

    /// <summary>
    /// Yields A before B and skips missing clips, so the sequence has zero to two items.
    /// </summary>
    public IEnumerable<CableWinderClip> Clips()
    {
        if (ClipA is not null) yield return ClipA;
        if (ClipB is not null) yield return ClipB;
    }

    /// <summary>The tail of one end: a quarter bend followed by a straight leg.</summary>
    public CableWinderTail? Tail(string end, bool full)
    {
        var clip = Clip(end);
        if (clip is null || Shape is null) return null;

        // The bend radius is taken to the cable centreline: the clip's Rce plus half the diameter
        // D.
        var rm = clip.Rce + D / 2.0;
        var centre = clip.Center;

        bool onTop;
        double zSeat;
        CadVector2 hside;
        int qz;

        if (Flat)
        {
            // On a flat winder only end B can sit on top, and only when the path's clipB piece
            // exits at the top; the seat is then at height T.
            onTop = end == "B" && Path?.Pieces?.FirstOrDefault(p => p.Kind == "clipB")?.ExitTop == true;
            zSeat = onTop ? Shape.T : 0.0;
            hside = new CadVector2(-clip.Inward.X, -clip.Inward.Y);
            qz = onTop ? 1 : -1;
        }
        else
        {
            onTop = clip.Site == "top";
            // A spool's top seat sits above two flanges plus the winding width, at 2*Tf + Win.
            zSeat = onTop ? (2.0 * Shape.Tf) + Shape.Win : 0.0;
            hside = new CadVector2(-clip.Inward.X, -clip.Inward.Y);
            qz = onTop ? 1 : -1;
        }

        // Negative lengths clamp to zero, and a tail that is not full rises at most 14.
        var span = Math.Max(0.0, end == "A" ? LA : LB);
        var rise = full ? span : Math.Min(14.0, span);
        // u is the arc length of a whole quarter bend, and sweep is the angle the rise covers,
        // capped at 90 degrees; with rm 10 and rise 14, u is about 15.71 and sweep is 1.4 rad.
        var u = 0.5 * Math.PI * rm;
        var sweep = Math.Min(0.5 * Math.PI, rise / rm);

        // This gives about 12 samples per quarter; a sweep of 1.4 rad gives ceil(10.70) = 11.
        var samples = Math.Max(1, (int)Math.Ceiling((sweep / (0.5 * Math.PI)) * 12.0));
        var points = new List<CadVector3> { new(centre.X, centre.Y, zSeat) };
        // With zero rise the loop is skipped, and the tail is only the seat point.
        for (var m = 1; m <= samples && rise > 0.0; m++)
        {
            var theta = sweep * m / samples;
            points.Add(new CadVector3(
                centre.X + (hside.X * rm * (1.0 - Math.Cos(theta))),
                centre.Y + (hside.Y * rm * (1.0 - Math.Cos(theta))),
                zSeat + (qz * rm * Math.Sin(theta))));
        }

        // The straight leg takes whatever rise remains after the quarter arc; a rise of 20 with u
        // 15.71 leaves 4.29 along hside at seam height.
        var outward = Math.Max(0.0, rise - u);
        var seam = points[^1];
        // The tolerance lets a sweep capped at exactly pi/2 count as a complete bend.
        var seamFull = sweep >= 0.5 * Math.PI - 1e-12;
        var tan = seamFull
            ? new CadVector3(hside.X, hside.Y, 0.0)
            : new CadVector3(hside.X * Math.Sin(sweep), hside.Y * Math.Sin(sweep), qz * Math.Cos(sweep));
        var end2 = outward > 0.0
            ? new CadVector3(seam.X + (hside.X * outward), seam.Y + (hside.Y * outward), seam.Z)
            : seam;
        if (outward > 0.0) points.Add(end2);

        // The exit direction is horizontal when a leg exists or the bend is complete, and the arc
        // tangent otherwise; the last flag marks a bend cut short of a quarter.
        return new CableWinderTail(
            end, points, end2,
            outward > 0.0 || seamFull ? new CadVector3(hside.X, hside.Y, 0.0) : tan,
            onTop, full, rise, u, rise < u - 1e-9);
    }

    /// <summary>The offset of the point <c>f</c> of the way along the seat leg of one end,
    /// and the penetration there.</summary>
    public (CadVector3, bool Penetrates, double PenMm) InsertOffset(string end, double f)
    {
        var clip = Clip(end);
        if (clip is null) return (default(CadVector3), false, 0.0);
        // f is clamped to 0..1 and interpolates from U0 to Seat, and the offset is measured from
        // the seat along Inward, so f = 1 gives zero offset.
        var along = clip.Path.U0 + ((clip.Path.Seat - clip.Path.U0) * Math.Clamp(f, 0.0, 1.0));
        var pen = clip.Path.Penetration(along);
        // A penetration counts only above 0.01, but the raw value is returned either way.
        return (new CadVector3(clip.Inward.X * (along - clip.Path.Seat), clip.Inward.Y * (along - clip.Path.Seat), 0.0),
            pen > 0.01, pen);
    }
}
