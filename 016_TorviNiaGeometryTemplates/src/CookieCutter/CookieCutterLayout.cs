using System;
using System.Collections.Generic;
using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// One laid-out item: what it is and the XOR region it occupies. <c>Item</c> is a title, a
/// decoration leaf or a decorative point, never different.
/// </summary>
public sealed record CookieCutterItemRegion(
    CookieCutterItem Item,
    Paths64 Region,
    double Area
);

/// <summary>
/// The inner word's layout: the word as near-paths, which contain-mode gave up a size, and where
/// they are if use-mode kept every one. When a path was dropped <c>Region</c> is empty, when not it
/// is their winding-safe exterior outline — the same shape the render draws.
/// </summary>
public sealed record CookieCutterTextLayout(
    Paths64 Region,
    double Width,
    double Height,
    double Scale
);

/// <summary>A part of the cut whose neck or entrance is thinner than the cutting tool.</summary>
public sealed record CookieCutterNeck(
    CookieCutterPoint At,
    double Area,
    int Count
);

/// <summary>
/// A part of the cut that is visibly thinner than the pattern's measure — the part itself, its
/// neck, or both at once. Both queries always run; the consumer parameterises with
/// <c>InkExtremeDimensions</c> (Erase) or <c>InkImpassableDimensions</c> (Warn), so the engraving
/// and the warning can never disagree about what the cut is.
/// </summary>
public sealed record CookieCutterNecks(IReadOnlyList<CookieCutterNeck> Necks, IReadOnlyList<CookieCutterNeck> Gone);

/// <summary>
/// The engraving artwork for one side: the XOR geometry of every survivor — titles, decoration
/// leaves and decorative points at one size — plus the inner word, the neck components removed
/// in <see cref="CookieCutterTemplate.InkExtremeDimensions"/> and the texts that did not fit.
/// </summary>
public sealed class CookieCutterPatternResult
{
    /// <summary>Every item that survived, in the order it was placed, with its XOR region.</summary>
    public required IReadOnlyList<CookieCutterItemRegion> Items { get; init; }

    /// <summary>
    /// The inner word's near-path layout, <see langword="null"/> when there is no word at all.
    /// Its two members are complementary: when a text path was dropped <c>Region</c> is empty and
    /// <c>TextPending</c> is <see langword="false"/>; when every path fit <c>Region</c> is their
    /// winding-safe exterior outline and <c>TextPending</c> uses this side's unicursal pass, so the
    /// outline is a loop on both sides.
    /// </summary>
    public CookieCutterTextLayout? Text { get; init; }

    /// <summary><see langword="true"/> until the word has been laid out: its size and position decide whether a flat fits.</summary>
    public bool TextPending { get; init; }

    /// <summary>
    /// The engraving artwork — the XOR geometry of every survivor plus, only if its
    /// <em>overlap</em> pass is global (<see cref="CookieCutterTemplate.OverlapMode"/>), of the
    /// inner text — already scaled and translated.
    /// </summary>
    public required Paths64 Region { get; init; }

    /// <summary>Its area, and the sizes this side sampled.</summary>
    public double Area { get; init; }

    /// <summary>Σ(size × area), the length-based picking measure.</summary>
    public double SumArea { get; init; }

    /// <summary>Connected components of the final artwork at <c>MinimumRegion</c> (phase 2).</summary>
    public int PartCount { get; init; }

    /// <summary>
    /// The parts of the cut whose neck or entrance is thinner than the tool.
    /// <c>InkExtremeDimensions</c> selects the removal, <c>InkImpassableDimensions</c> the
    /// warning; the neck measure (<c>OffsetDimensions</c>) never reaches this far.
    /// </summary>
    public CookieCutterNecks? Thin { get; init; }

    /// <summary>Standalone text paths that did not fit (phase 1).</summary>
    public IReadOnlyList<string> Missing { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Text paths that did not fit together (use-mode), left to right — <c>Missing</c>
    /// allows word overlap and measures only each glyph's own after-erosion reach.
    /// </summary>
    public IReadOnlyList<string> LineThin { get; init; } = Array.Empty<string>();
}
