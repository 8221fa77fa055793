using System;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// The height field of one bookmark's domain: thickness from <see cref="BookmarkMechanics.ThicknessAt"/>, the
/// printed relief added where content is drawn, and solid containment as "below the top" of the band.
/// </summary>
public sealed class BookmarkHeightField
{
    private readonly Lazy<Paths64> _plain;
    private readonly Lazy<Paths64> _marked;

    /// <summary>Build the field of one domain. <paramref name="relief"/> null uses the chain's own relief; the
    /// relief is 0 without content.</summary>
    public BookmarkHeightField(BookmarkChain chain, Paths64 region, Paths64? content = null, double? relief = null)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(region);
        Chain = chain;
        Region = region;
        Content = content ?? [];
        // Without content the relief is forced to 0 even when one is passed in, so TopAt cannot
        // raise anything.
        Relief = Content.Count == 0 ? 0 : relief ?? chain.Relief;
        // Plain and Marked are built lazily, so the clipping cost is paid only when they are read.
        _plain = new Lazy<Paths64>(() => Content.Count == 0 ? Region : CookieCutterPlanar.Difference(Region, Content));
        _marked = new Lazy<Paths64>(() => Content.Count == 0 ? [] : CookieCutterPlanar.Intersect(Region, Content));
    }

    /// <summary>The filling this field reads (its thickness).</summary>
    public BookmarkChain Chain { get; }

    /// <summary>The domain a height is printed for.</summary>
    public Paths64 Region { get; }

    /// <summary>The content set (empty when this field has no content reliefs).</summary>
    public Paths64 Content { get; }

    /// <summary>The printed relief (0 without content).</summary>
    public double Relief { get; }

    /// <summary>The part of <see cref="Region"/> outside the content (the whole region when the content is empty).</summary>
    public Paths64 Plain => _plain.Value;

    /// <summary>The part of <see cref="Region"/> inside the content (empty when the content is empty or lands
    /// outside the domain).</summary>
    public Paths64 Marked => _marked.Value;

    /// <summary>True when this field has drawn regions to print raised.</summary>
    public bool HasContent => Content.Count > 0 && Marked.Count > 0;

    /// <summary>The chain-integrated thickness at one checker y.</summary>
    public double ThicknessAt(double y) => BookmarkMechanics.ThicknessAt(Chain, y);

    /// <summary>The top of the band at one point: thickness plus the relief wherever the set is drawn there.</summary>
    public double TopAt(double y, bool marked) => ThicknessAt(y) + (marked ? Relief : 0);

    /// <summary>True when a point at height <paramref name="z"/> is solid: above zero, inside the region and
    /// strictly below its band's top.</summary>
    public bool SolidAt(double x, double y, double z)
    {
        // The band rests on z = 0, so a point at the base plane or below is never solid.
        if (z <= 0)
        {
            return false;
        }
        var point = new CookieCutterPoint(x, y);
        if (!CookieCutterPlanar.Contains(Region, point))
        {
            return false;
        }
        // The test is against Content and not Marked. Outside Region the point has already been
        // rejected, so both give the same answer.
        bool marked = Content.Count > 0 && CookieCutterPlanar.Contains(Content, point);
        // The strict less-than keeps a point that lies exactly on the top surface outside the
        // solid.
        return z < TopAt(y, marked);
    }
}
