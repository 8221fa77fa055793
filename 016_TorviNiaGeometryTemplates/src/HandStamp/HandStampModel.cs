/*
 * Holds one stamp build's results read-only, with only the same assembly able to construct it.
 * These are the outer region, face and content results, handle and optional flange connections,
 * layers, top face and diagnostics.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

public sealed class HandStampModel
{
    internal HandStampModel(
        string key,
        HandStampOuterResult outer,
        HandStampFaceResult face,
        HandStampContentResult content,
        HandStampHandleConnection handle,
        IReadOnlyList<HandStampLayer> layers,
        HandStampTopFace top,
        IReadOnlyList<HandStampDiagnostic> diagnostics,
        double residual,
        bool negative,
        bool borderOn,
        HandStampBodySpec body,
        HandStampFlangeConnection? flange = null,
        IReadOnlyDictionary<string, IReadOnlyList<HandStampLayer>>? members = null,
        HandStampThreadLayout? thread = null)
    {
        Body = body;
        Flange = flange;
        Thread = thread;
        // A missing member map becomes an empty ordinal-keyed dictionary, so MemberLayers is never
        // null and key lookups are case-sensitive.
        MemberLayers = members ?? new Dictionary<string, IReadOnlyList<HandStampLayer>>(StringComparer.Ordinal);
        Key = key;
        Outer = outer;
        Face = face;
        Content = content;
        Handle = handle;
        Layers = layers;
        Top = top;
        Diagnostics = diagnostics;
        Residual = residual;
        Negative = negative;
        BorderOn = borderOn;
    }

    public string Key { get; }
    public HandStampOuterResult Outer { get; }
    public HandStampFaceResult? Face { get; }
    public HandStampContentResult? Content { get; }
    public HandStampHandleConnection Handle { get; }
    public HandStampFlangeConnection? Flange { get; }
    public HandStampThreadLayout? Thread { get; }
    public HandStampBodySpec Body { get; }
    public bool Joined => Body.Joined;
    public IReadOnlyList<HandStampLayer> Layers { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<HandStampLayer>> MemberLayers { get; }
    public HandStampTopFace Top { get; }
    public IReadOnlyList<HandStampDiagnostic> Diagnostics { get; }
    public double Residual { get; }
    public bool Negative { get; }
    public bool BorderOn { get; }
    public bool HasLayers => Layers.Count > 0;

    public bool TextPending => Content?.TextPending == true;

    public Paths64 Q => Outer.Region;
    /// <summary>
    /// When Face or Content is null, each read returns a fresh empty Paths64 rather than a shared
    /// one.
    /// </summary>
    public Paths64 I => Face?.I ?? new Paths64();
    public Paths64 B => Face?.B ?? new Paths64();
    public Paths64 A => Face?.A ?? new Paths64();
    public Paths64 G => Content?.G ?? new Paths64();
    public Paths64 C => Content?.C ?? new Paths64();

    /// <summary>
    /// Areas of Q and A are recomputed through CookieCutterPlanar on every read, while AreaG and
    /// AreaC reuse the content result's stored values and fall back to 0.
    /// </summary>
    public double AreaQ => CookieCutterPlanar.Area(Q);
    public double AreaA => CookieCutterPlanar.Area(A);
    public double AreaG => Content?.AreaG ?? 0;
    public double AreaC => Content?.AreaC ?? 0;

    public CookieCutterBounds? BoundsQ => CookieCutterPlanar.Bounds(Q);

    /// <summary>
    /// Counts vertices across all paths of Q and G. For example, a 4-point and a 6-point path in Q
    /// plus a 3-point path in G give 13.
    /// </summary>
    public int Edges => Q.Sum(p => p.Count) + G.Sum(p => p.Count);

    public bool HasErrors => Diagnostics.Any(d => d.IsError);

    /// <summary>
    /// Filters on every call and copies the matches into a new array; a kind with no layers gives
    /// an empty list.
    /// </summary>
    public IReadOnlyList<HandStampLayer> LayersOf(HandStampLayerKind kind) =>
        Layers.Where(l => l.Kind == kind).ToArray();
}
