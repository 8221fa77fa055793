using Clipper2Lib;
using TorviNia.Core;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>Composed face result for the hand-stamp editor at a given model.</summary>
public sealed record HandStampContentResult
{
    public required HandStampFaceResult Face { get; init; }

    public required HandStampArtResult Art { get; init; }

    public required IReadOnlyList<HandStampTextLine> Lines { get; init; }

    public bool TextPending { get; init; }

    public required IReadOnlyList<Paths64> Parts { get; init; }

    public required Paths64 G { get; init; }
    public double AreaG { get; init; }
    public double SumArea { get; init; }

    public required Paths64 Outside { get; init; }
    public double OutsideArea { get; init; }

    public required Paths64 C { get; init; }

    public double AreaC { get; init; }
    public bool Negative { get; init; }
    /// <summary>
    /// Left null until assigned, so reading it before an initializer sets it yields null even
    /// though the type is non-nullable.
    /// </summary>
    public CookieCutterNecks Thin { get; init; } = null!;
    public IReadOnlyList<string> LineThin { get; init; } = [];

    /// <summary>
    /// Defaults to empty, so HasErrors is false unless diagnostics are supplied.
    /// </summary>
    public IReadOnlyList<HandStampDiagnostic> Diagnostics { get; init; } = [];

    /// <summary>
    /// Hash of the finished contact-cut geometry <see cref="C"/>. Empty sweep-text rings,
    /// editor guides, and viewport flags are not part of the key.
    /// </summary>
    public string ContactKey => HandStampGeometryCache.GeoKey(C);

    /// <summary>
    /// Any diagnostic flagged IsError marks the whole result as failed; an empty diagnostics list
    /// means no errors.
    /// </summary>
    public bool HasErrors => Diagnostics.Any(d => d.IsError);
}
