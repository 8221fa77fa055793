/*
 * Exposes the embedded catalog and converts SVG text, through HolidayPendantSvgReader, into filled
 * rings, stroked lines, loss and warning diagnostics, and a bounding box. ToPoints copies reader
 * tuples into read-only point lists for each of these.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>埋在程序集内部的资产清单与资产 SVG 的读取。</summary>
public static class CookieCutterAssets
{
    /// <summary>资产的唯一权威：程序集内嵌的清单。</summary>
    public static CookieCutterAssetCatalog Catalog => CookieCutterAssetCatalog.Embedded;

    /// <summary>清单条目。</summary>
    public static IReadOnlyList<CookieCutterAssetEntry> Library => CookieCutterAssetCatalog.Embedded.Library;

    /// <summary>按键找清单条目；没有返回 null。</summary>
    public static CookieCutterAssetEntry? Find(string key)
        => CookieCutterAssetCatalog.Embedded.Find(key);

    /// <summary>
    /// 读一份资产 SVG：按元素给出图案填充与描线，附带诊断与全部点的边界盒。
    /// </summary>
    public static CookieCutterAssetSvg ParseSvg(string text, double tolerance)
    {
        // The tolerance is passed straight to the reader, which controls how finely curves are
        // flattened.
        var svg = HolidayPendantSvgReader.Parse(text, tolerance);
        var fills = new List<CookieCutterAssetFill>();
        var lines = new List<CookieCutterAssetLine>();
        var diags = new List<CookieCutterDiagnostic>();
        foreach (var e in svg.Items)
        {
            var style = e.StrokeStyle;
            // Any fill rule other than "evenodd" is normalised to "nonzero".
            if (e.Fill && e.Rings.Count > 0)
            {
                fills.Add(new(e.Id,
                    Array.AsReadOnly(e.Rings.Select(ToPoints).ToArray()),
                    e.Rule == "evenodd" ? "evenodd" : "nonzero"));
            }
            // Open subpaths in a filled element with no stroke style are reported as a loss, with
            // their count.
            if (e.Fill && e.Open.Count > 0 && style == null)
            {
                diags.Add(new CookieCutterDiagnostic("openFill", CookieCutterDiagnosticLevel.Loss)
                { Subject = e.Id, Count = e.Open.Count });
            }

            // Every closed ring and open path becomes a line with id suffix /c or /o plus its
            // index; one element can yield both a fill and lines.
            if (style != null && style.Width > 0)
            {
                for (var i = 0; i < e.Rings.Count; i++)
                    lines.Add(new(e.Id, e.Id + "/c" + i, ToPoints(e.Rings[i]), true, style.Width));
                for (var i = 0; i < e.Open.Count; i++)
                    lines.Add(new(e.Id, e.Id + "/o" + i, ToPoints(e.Open[i]), false, style.Width));
                // A loss is recorded when either cap or join is not round, but only if the element
                // has some geometry.
                if ((style.Cap != "round" || style.Join != "round")
                    && (e.Rings.Count > 0 || e.Open.Count > 0))
                {
                    diags.Add(new CookieCutterDiagnostic("capJoin", CookieCutterDiagnosticLevel.Loss)
                    { Subject = e.Id, Detail = style.Cap + "/" + style.Join });
                }
            }
            else if (!e.Fill && e.Open.Count > 0)
            {
                // Only open paths are counted here; an unfilled, unstroked element with only
                // closed rings adds nothing.
                diags.Add(new CookieCutterDiagnostic("noPaint", CookieCutterDiagnosticLevel.Warning)
                { Subject = e.Id, Count = e.Open.Count });
            }
        }

        // The bounds cover fill ring points and line points only; stroke width is not included.
        var bounds = CookieCutterBounds.Of(fills.SelectMany(static f => f.Rings).SelectMany(static r => r)
            .Concat(lines.SelectMany(static l => l.Points)));
        return new(svg, fills.AsReadOnly(), lines.AsReadOnly(), diags.AsReadOnly(), bounds);
    }

    internal static IReadOnlyList<CookieCutterPoint> ToPoints(
        IReadOnlyList<(double X, double Y)> r)
        => Array.AsReadOnly(r.Select(static q => new CookieCutterPoint(q.X, q.Y)).ToArray());
}
