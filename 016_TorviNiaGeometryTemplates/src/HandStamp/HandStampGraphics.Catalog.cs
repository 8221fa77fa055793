using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// The frozen bundled static-graphic table. Each entry names a bundled source file, the exact SHA-256 of that
/// source and of the text derived from it, and how the derivation treats its paths
/// (<see cref="DeriveOuterRings"/> keeps only each path's first subpath, <see cref="DeriveAsIs"/> keeps the
/// path unchanged). Adoption scales a derived graphic to fit an allowed region.
/// </summary>
public static class HandStampGraphics
{
    /// <summary>Asset format version, baked into every item id so a later format bump is a deliberate re-key.</summary>
    public const int AssetVersion = 1;

    /// <summary>Derive the outer rings only: each path's first <c>M</c> subpath.</summary>
    public const string DeriveOuterRings = "outerRings";

    /// <summary>Derive each path unchanged.</summary>
    public const string DeriveAsIs = "asIs";

    /// <summary>The tolerance the probe import reads the source at.</summary>
    public const double ProbeTolerance = 0.05;

    /// <summary>The fit inset the allowed region is eroded by.</summary>
    public const double FitInset = 0.4;

    /// <summary>The fit margin applied to the bounds fit.</summary>
    public const double FitMargin = 0.96;

    /// <summary>The derived SVG's header — a FIXED prefix.</summary>
    public const string DerivedHeader = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 170.1 170.1\">\n";

    /// <summary>Every <c>&lt;path&gt;</c> element the derivation keeps — <c>id</c> first, <c>d</c> LAST.</summary>
    private static readonly Regex PathPattern = new("<path id=\"([^\"]+)\" d=\"([^\"]+)\"/>", RegexOptions.CultureInvariant);

    private static readonly IReadOnlyList<HandStampGraphicDefinition> Table =
        new ReadOnlyCollection<HandStampGraphicDefinition>(
        [
            new("paw", "TemplateUi.HandStamp.graphic.paw",
                "爪印（实心肉垫）", "App/cookie07b.svg",
                "af68abd4109d121114e12e3583193c5c7a23bfa9f5cef064beaa82ed90a2973d",
                "7bf0cb2fe7293db79d19d1f9703453d1b126974cd59d9b112af47d8483b99e06",
                DeriveOuterRings,
                "e70b3be52f419d4f2f08735c39c891e0117ca6ec490da7b1f70434881070c8ee", 5, false),
            new("star", "TemplateUi.HandStamp.graphic.star",
                "五角星", "App/cookie12a.svg",
                "5f5892a33d9c54124e235120cf30b025ce0d831b15249ce4231c69b4b292a96b",
                "89b3cee12c3140a77fdb66accbedf30a892dadf8f8c0d4853edd6458c1052d9f",
                DeriveAsIs,
                "ecd98334d97990ad57e7053c678c27351dd230babb8ee5c6a03edc42f8367d50", 1, false),
            new("heart", "TemplateUi.HandStamp.graphic.heart",
                "心形", "App/cookie19a.svg",
                "6a650d951de1a57e815e3a318f2567a495a0ec794092206b9f8152521b91d7f3",
                "ea37bdca0c94e8d363c6fd5374fc1fb03a8cf61657b279b444dfda5d783b36e4",
                DeriveAsIs,
                "c1e412350bfce116275c08640e6636db8fe62a9bfaa4ca053e18dfe55943463c", 1, false),
            new("carrot", "TemplateUi.HandStamp.graphic.carrot",
                "胡萝卜（非对称）", "App/cookie01a.svg",
                "f41026854eb4139e31c468f2b121e27b37d55319194e48a709a3b5da04422f67",
                "355e0e7f6122eccf2950fa85a54a5935b510ba30949e561499603a997597d79f",
                DeriveAsIs,
                "5c2a837a50217f4047f06c6859658d5d11f2afb01ac7a4aeefbef42e8c0cd591", 1, true),
            new("dino", "TemplateUi.HandStamp.graphic.dino",
                "恐龙（非对称，朝左）", "App/cookie02a.svg",
                "ae5ebbc198571db9524d2c050b411f7cd57237b0d29b6f3de0ed2871afc0e3ba",
                "74d9bc56664a6748adf7909de77c3a665e542e991f58d2a78ff4e4c169fb2d58",
                DeriveAsIs,
                "be598363c68e0064668ef9e2de7c779e86e183bfeda42f01767a8cc9052b29b0", 1, true),
            new("tree", "TemplateUi.HandStamp.graphic.tree",
                "圣诞树", "App/cookie21a.svg",
                "d0c808fd74b22633794aa8ee16f67e9b58dfbec35e15a1f75cc440d84f2179ac",
                "31c4ab681bb842644ef5f5ad1583de8cf28943764085f13fac17681f0f5e4461",
                DeriveAsIs,
                "ca2cc2b463936246875639924eadd728cc324d94141246eb401b68af1a691761", 1, false),
        ]);

    /// <summary>The FROZEN table.</summary>
    public static IReadOnlyList<HandStampGraphicDefinition> All { get; } = Table;

    /// <summary>Look a key up (<c>Ordinal</c>).</summary>
    public static HandStampGraphicDefinition? Find(string key) =>
        Table.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.Ordinal));

    /// <summary>The <c>lib:&lt;key&gt;@v</c> namespace every adopted item carries.</summary>
    public static string NamespaceOf(string key) =>
        "lib:" + key + "@" + AssetVersion.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Derive the distributable SVG TEXT from a source's content: the fixed <see cref="DerivedHeader"/>, then
    /// each kept path, in source order, as <c>&lt;path id="gNN" d="…"/&gt;</c> on its own line, then the
    /// closing tag. Elements that are not matching <c>&lt;path&gt;</c> elements are dropped. On failure the
    /// result is empty and <paramref name="why"/> names the failure.</summary>
    public static string DeriveText(string source, string derive, out string why)
    {
        ArgumentNullException.ThrowIfNull(source);
        why = string.Empty;
        var matches = PathPattern.Matches(source);
        // An empty result is the only failure signal, so no successful derivation can be empty: it
        // always holds at least the header and closing tag.
        if (matches.Count == 0) { why = "noPath"; return string.Empty; }

        var sb = new StringBuilder(DerivedHeader);
        int kept = 0;
        foreach (Match m in matches)
        {
            // Group 2 is the d attribute; the source id in group 1 is discarded and replaced by a
            // sequential gNN.
            string d = m.Groups[2].Value;
            if (derive == DeriveOuterRings)
            {
                // the FIRST subpath is the outer ring; a later M opens a sibling subpath
                int next = d.IndexOf('M', 1);
                // IndexOf returns -1 when no later M exists, so under DeriveOuterRings a path with
                // only one subpath fails the whole derivation with "noSubpath".
                if (d.Length == 0 || d[0] != 'M' || next <= 0) { why = "noSubpath"; return string.Empty; }
                d = d[..next].Trim();
            }
            else if (derive != DeriveAsIs)
            {
                // Any failure returns immediately, so no partial text is ever returned even if
                // earlier paths were kept.
                why = "unknownDerive"; return string.Empty;
            }
            // Ids count from 1 in source order as g01, g02, …; a hundredth path would get the
            // three-digit g100. Reordering source paths renames elements and changes the derived
            // SHA-256.
            ++kept;
            sb.Append("<path id=\"g").Append(kept.ToString("00", CultureInfo.InvariantCulture))
              .Append("\" d=\"").Append(d).Append("\"/>\n");
        }
        sb.Append("</svg>\n");
        return sb.ToString();
    }

    /// <summary>
    /// The fit: scale the source about its own extent centre onto the allowed region's centre. Without an
    /// allowed region the region is a 20 mm square about the origin and the bounds fit is used. With one, the
    /// scale is the largest (up to the bounds fit) whose fills stay inside the region eroded by
    /// <see cref="FitInset"/>; when none does, half the bounds fit is used and the result is not fitted.
    /// </summary>
    public static HandStampGraphicAdoption Adopt(string key, Paths64? allowedDomain, HandStampGraphicStore? store = null) {
        ArgumentNullException.ThrowIfNull(key);
        var adoptedStore = store ?? HandStampGraphicStore.Embedded;
        string ns = NamespaceOf(key);

        HandStampGraphicRead probe = adoptedStore.Read(key, ProbeTolerance);
        // The probe read only supplies source bounds for the fit. A degenerate zero-width or
        // zero-height extent is reported as "noBounds", because it would make the fit divide by
        // zero.
        if (!probe.Available || probe.Svg?.Bounds is not { } sb || sb.Width <= 0 || sb.Height <= 0) {
            return new HandStampGraphicAdoption(false, key, ns, [], 0d, ProbeTolerance, false,
                probe.Available ? [new HandStampDiagnostic("libMissing", HandStampDiagnosticLevel.Error, null)
                    { Subject = key, Field = "i.lib", Detail = "noBounds" }] : probe.Diagnostics);
        }

        // An empty region list is treated the same as no region.
        Paths64? inner = allowedDomain is { Count: > 0 } a ? a : null;
        // No allowed region -> a 20 mm square about the origin.
        CookieCutterBounds domain = inner is null
            ? new CookieCutterBounds(-10, 10, -10, 10)
            : CookieCutterPlanar.Bounds(inner)!.Value;

        // The largest scale whose source bounds fit inside the domain, less the fit margin.
        double fit = Math.Min(domain.Width / sb.Width, domain.Height / sb.Height) * FitMargin;

        // The items are re-read at a tolerance that comes to about 0.02 mm once scaled.
        double tolerance = CookieCutterAssetStore.TwoSignificant(0.02 / fit);
        HandStampGraphicRead read = adoptedStore.Read(key, tolerance);
        if (!read.Available || read.Svg is null) {
            return new HandStampGraphicAdoption(false, key, ns, [], 0d, tolerance, false, read.Diagnostics);
        }

        CookieCutterPoint center = sb.Center;
        CookieCutterPoint target = domain.Center;
        IReadOnlyList<CookieCutterAssetFill> fills = read.Svg.Fills;
        bool fitted = false;
        if (inner is not null) {
            var args = new PlaceArgs(fills, ns, center, target, HandStampGeometryCache.Offset(inner, -FitInset));
            double lo = 0d;
            double hi = fit;
            // The full bounds fit is tried first. Otherwise 24 bisection halvings narrow the
            // interval to fit / 2^24, and lo stays the largest scale known to pass. If no midpoint
            // ever passes, lo remains 0.
            if (Passes(hi, args)) {
                lo = hi;
            } else {
                for (int i = 0; i < 24; i++) {
                    double mid = (lo + hi) / 2d;
                    if (Passes(mid, args)) { lo = mid; } else { hi = mid; }
                }
            }
            fitted = lo > 0d;
            // When nothing passes, half the bounds fit is used and Fitted stays false, so callers
            // can tell the result does not sit inside the region.
            fit = lo > 0d ? lo : fit * 0.5;
        }
        return new HandStampGraphicAdoption(true, key, ns,
            InScale(fills, ns, center, target, fit),
            fit, tolerance, fitted, []);
    }

    /// <summary>Fill records' element ids are <c>file#path/gNN</c>; the distributable id's element half is <c>gNN</c>.</summary>
    private static string ElementName(string id)
    {
        // The leading '#' is stripped, then only the text after the last '/' is kept. An id
        // without '/' is used whole.
        string path = id.StartsWith('#') ? id[1..] : id;
        int hash = path.LastIndexOf('/');
        return hash < 0 ? path : path[(hash + 1)..];
    }

    /// <summary>Round to four decimals, folding a negative zero to zero.</summary>
    private static double Fixed4(double v) {
        // Rounding goes through "F4" text so coordinates match their four-decimal printed form. A
        // tiny negative such as -0.00001 parses back as -0, which the comparison folds to 0.
        double r = double.Parse(v.ToString("F4", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return r == 0 ? 0d : r;
    }

    /// <summary>The fills scaled by <paramref name="scale"/> about <paramref name="c"/> and moved onto
    /// <paramref name="target"/>, as items under <paramref name="ns"/>.</summary>
    private static IReadOnlyList<CookieCutterItem> InScale(IReadOnlyList<CookieCutterAssetFill> fills, string ns,
        CookieCutterPoint c, CookieCutterPoint target, double scale) {
        CookieCutterItem[] items = [.. fills.Select(f => CookieCutterItem.Fill(
            ns + "/" + ElementName(f.ElementId), ns,
            f.Rings.Select(r => r.Select(q =>
                new CookieCutterPoint(Fixed4((q.X - c.X) * scale + target.X), Fixed4((q.Y - c.Y) * scale + target.Y)))),
            f.Rule == "evenodd" ? "evenodd" : "nonzero"))];
        return items;
    }

    /// <summary>True when the fills at <paramref name="scale"/> stay inside the inset region.</summary>
    private static bool Passes(double scale, in PlaceArgs a) {
        // An inset region eroded away entirely passes no scale, which forces the half-fit
        // fallback.
        if (a.inner.Count == 0) { return false; }
        IReadOnlyList<CookieCutterItem> fitted = InScale(a.fills, a.ns, a.c, a.target, scale);
        IReadOnlyList<Paths64> rings = fitted.Select(it => CookieCutterPlanar.Region(it.Rings,
            it.EvenOdd ? FillRule.EvenOdd : FillRule.NonZero)).ToArray();
        Paths64 uRings = CookieCutterPlanar.Union(rings);
        var overlay = CookieCutterPlanar.Difference(uRings, a.inner);
        // An area tolerance of 1e-6 absorbs slivers from the rounding to four decimals and from
        // the boolean operations.
        return CookieCutterPlanar.Area(overlay) <= 1e-6;
    }

    private readonly struct PlaceArgs(IReadOnlyList<CookieCutterAssetFill> fills, string ns,
        CookieCutterPoint c, CookieCutterPoint target, Paths64 inner) {
        public readonly IReadOnlyList<CookieCutterAssetFill> fills = fills;
        public readonly string ns = ns;
        public readonly CookieCutterPoint c = c;
        public readonly CookieCutterPoint target = target;
        public readonly Paths64 inner = inner;
    }
}
