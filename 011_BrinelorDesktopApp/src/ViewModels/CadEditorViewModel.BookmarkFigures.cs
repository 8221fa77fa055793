/*
 * Turns an evaluated bookmark model into preview figures in millimetres, with matching caption
 * lines, and writes the bookmark's page-visibility parameter back to the document. The section and
 * layout builders sort rings into a main list and overlay lists. They then take one common frame
 * from all the rings so every returned geometry shares the same origin. The caption builders read
 * the same chain and dimensions for the same plane or view, so the text matches the figure. The
 * visibility write is serialized through a shared task chain and retries when the session document
 * changes while a part set is being prepared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Geometry.Templates.CookieCutter;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// ViewModel for the CAD design page.  This part builds the bookmark template's section and
/// layout preview figures with their captions, and writes the bookmark's page visibility.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{

    // Folding angle of the tongue in the clip view: 7 degrees off the flat strip axis.
    private const double BookmarkClipAngle = 7.0 / 180.0 * System.Math.PI;
    /// <summary>
    /// Vertical exaggeration for the clip view: every height there is multiplied by it, so a 0.5 mm
    /// thin strip is drawn 1.1 units tall.
    /// </summary>
    private const double BookmarkClipZScale = 2.2;

    // Chains the presentation checkbox writes so that one runs at a time.
    private Task _bmkShowWrite = Task.CompletedTask;

    /// <summary>
    /// Tick marks below the profile at the start and the end of the ramp; none for an S01 chain.
    /// </summary>
    private static IEnumerable<Vector2[]> BookmarkRampTicks(BookmarkChain c, double height)
    {
        // An S01 chain has no ramp, so no ticks are produced.
        if (c.IsS01)
        {
            yield break;
        }

        // The tick half-width grows with the strip length but has a floor: L = 180 gives 0.3, and
        // L = 24 gives 0.04, which is raised to 0.05.
        var w = Math.Max(0.05, c.L / 600.0);
        var h = Math.Max(0.2, height * EmbossTool2DSeamMargin);
        // Each tick hangs below the baseline from -h to 0, centred on the ramp start Y0 and then
        // on the ramp end Yj.
        yield return StcRect(c.Y0 - w, -h, c.Y0 + w, 0);
        yield return StcRect(c.Yj - w, -h, c.Yj + w, 0);
    }

    /// <summary>
    /// The selected cross section as figure rings (millimetres) for the preview figure, plus the
    /// vertical magnification (1 for a horizontal section).  Marked cells are returned as the
    /// accent figure and the ramp ticks as the muted figure.
    /// </summary>
    internal static Avalonia.Media.Geometry? BookmarkSectionFigure(
        BookmarkEvaluation result, BookmarkSectionPlane plane,
        out Avalonia.Media.Geometry accent, out Avalonia.Media.Geometry muted, out double scale)
    {
        // Only one plane axis is used, chosen in the order X, Y, Z. Rings are sorted into solid
        // (main), notch (accent, marked cells) and ticks (muted).
        var model = result.Model;
        var field = model.Field;
        var c = model.Chain;
        var solid = new List<Vector2[]>();
        var notch = new List<Vector2[]>();
        var ticks = new List<Vector2[]>();
        // The reference thickness is the larger of the chain's top thickness and the model's ZTop.
        // A missing ZTop counts as 0.
        var tick = Math.Max(c.TopThickness, model.Dims.ZTop ?? 0);
        scale = 1.0;
        if (plane.X is { } x)
        {
            // An X section is a profile along the length, so the magnification is based on L. The
            // ticks are placed at the magnified thickness so they line up with the drawn profile.
            scale = BookmarkZScale(c.L, tick, 6.0);
            BookmarkProfileRings(BookmarkSection.ProfileX(field!, x), scale, solid, notch);
            ticks.AddRange(BookmarkRampTicks(c, tick * scale));
        }
        else if (plane.Y is { } y)
        {
            var columns = BookmarkSection.ProfileY(field!, y);
            // The span runs from the first column's X0 to the last column's X1. With no columns it
            // falls back to the chain width W.
            var span = columns.Count > 0 ? columns[columns.Count - 1].X1 - columns[0].X0 : c.W;
            scale = BookmarkZScale(span, tick, 6.0);
            foreach (var cell in columns)
            {
                (cell.Marked ? notch : solid).Add(StcRect(cell.X0, 0, cell.X1, cell.Z * scale));
            }
        }
        else if (plane.Z is { } z)
        {
            // A horizontal Z section is drawn true to size, so scale stays 1.
            solid.AddRange(StencilRings(BookmarkSection.SectionAt(field!, z)));
        }

        // Ticks alone do not count here. If no solid or notch ring exists, the caller still gets a
        // non-null figure, a 0.01 mm square, with an empty accent and no muted overlay.
        if (solid.Count + notch.Count == 0)
        {
            accent = FigureGeometry(Array.Empty<Vector2[]>(), 0, 0);
            muted = null;
            return FigureGeometry(new[] { StcRect(0, 0, 0.01, 0.01) }, 0, 0);
        }

        // The frame is taken over every ring, ticks included, and the same minX/minY is passed to
        // all three geometries so the overlays stay registered with the main figure.
        var all = solid.Concat(notch).Concat(ticks).ToArray();
        var (minX, minY) = StcFrame(all);
        accent = FigureGeometry(notch, minX, minY);
        muted = ticks.Count > 0 ? FigureGeometry(ticks, minX, minY) : null;
        return FigureGeometry(solid, minX, minY);
    }

    /// <summary>
    /// The one-line reading under the cross section -- where the plane is, what was measured,
    /// the ramp and tip gap, and the residual of a negative part.
    /// </summary>
    internal static string BookmarkSectionCaption(
        BookmarkEvaluation result, BookmarkSectionPlane plane)
    {
        var model = result.Model;
        var field = model.Field;
        var c = model.Chain;
        var parts = new List<string>();
        // The plane's Id selects the localized plane label.
        var label = BmkT("Design.Bookmark.Section." + plane.Id);
        var tick = Math.Max(c.TopThickness, model.Dims.ZTop ?? 0);
        if (plane.Z is { } z)
        {
            var sliced = BookmarkSection.SectionAt(field!, z);
            parts.Add(BmkF("Design.Bookmark.Section.TitleZ", BmkMm(z), label));
            // The outer box and area are only added when the slice has bounds. An empty slice
            // gives just the title and foot.
            if (CookieCutterPlanar.Bounds(sliced) is { } bounds)
            {
                parts.Add(BmkF("Design.Bookmark.Section.OuterBox", BmkMm(bounds.X1 - bounds.X0), BmkMm(bounds.Y1 - bounds.Y0), BookmarkParameterResolver.R(CookieCutterPlanar.Area(sliced), 1)));
            }
        }
        else if (plane.Y is { } y)
        {
            var columns = BookmarkSection.ProfileY(field!, y);
            var span = columns.Count > 0 ? columns[columns.Count - 1].X1 - columns[0].X0 : c.W;
            // The magnification shown is computed the same way as in BookmarkSectionFigure, so the
            // caption matches the drawn figure.
            parts.Add(BmkF("Design.Bookmark.Section.TitleY", BmkMm(y), label, BookmarkParameterResolver.R(BookmarkZScale(span, tick, 6.0), 1)));
            if (columns.Count > 0)
            {
                parts.Add(BmkF("Design.Bookmark.Section.Solids", string.Join(BmkT("Design.Bookmark.Arg.ListSeparator"), columns.Select(q => BmkMm(q.X1 - q.X0)))));
            }

            // Gaps are the distances between neighbouring columns. Columns [0,2] and [3,5] give
            // one gap of 1. Touching or overlapping columns (gap ≤ 1e-9) are dropped.
            var gaps = columns.Zip(columns.Skip(1), (a, b) => b.X0 - a.X1).Where(g => g > 1e-9).ToArray();
            if (gaps.Length != 0)
            {
                parts.Add(BmkF("Design.Bookmark.Section.Gaps", string.Join(BmkT("Design.Bookmark.Arg.ListSeparator"), gaps.Select(BmkMm))));
            }
        }
        else if (plane.X is { } x)
        {
            parts.Add(BmkF("Design.Bookmark.Section.TitleX", BmkMm(x), label, BookmarkParameterResolver.R(BookmarkZScale(c.L, tick, 6.0), 1)));
            parts.Add(BmkF("Design.Bookmark.Section.Thin", BmkMm(c.Ts)));
            if (!c.IsS01)
            {
                parts.Add(BmkF("Design.Bookmark.Section.Ramp", BmkMm(c.Y0), BmkMm(c.Yj), BmkMm(c.Th)));
            }

            // The tip gap only applies to an S03 chain and to a plane within half of T from the
            // centre line, and both Tip and Yl must be finite. The value shown is Tip − Yl.
            if (c.IsS03 && Math.Abs(x) < c.T / 2.0 && double.IsFinite(c.Tip) && double.IsFinite(c.Yl))
            {
                parts.Add(BmkF("Design.Bookmark.Section.TipGap", BmkMm(c.Tip - c.Yl), BmkMm(c.Yl), BmkMm(c.Tip)));
            }

            // The residual only appears for a negative part whose field has content and whose
            // dimensions carry a residual.
            if (c.Neg && field!.HasContent && model.Dims.Residual is { } residual)
            {
                parts.Add(BmkF("Design.Bookmark.Section.Residual", BmkMm(residual)));
            }
        }

        // The foot line is always appended, so the caption is never empty.
        parts.Add(BmkT("Design.Bookmark.Section.Foot"));
        return string.Join(BmkT("Design.Bookmark.Arg.ReadingSeparator"), parts);
    }

    /// <summary>
    /// The region's outline as a band of the given width straddling the boundary; empty for an
    /// empty region.
    /// </summary>
    private static IEnumerable<Vector2[]> BookmarkOutlineBand(Paths64 region, double width)
    {
        // Offsetting out by half the width and in by half the width, then subtracting, leaves a
        // band centred on the boundary. A width of 0.4 gives 0.2 on each side.
        return region.Count == 0
            ? Array.Empty<Vector2[]>()
            : StencilRings(CookieCutterPlanar.Difference(
                CookieCutterPlanar.Offset(region, width / 2.0),
                CookieCutterPlanar.Offset(region, -width / 2.0)));
    }

    /// <summary>
    /// Dashes along every boundary ring of the region as thin quads, five widths drawn and
    /// three widths left out.
    /// </summary>
    private static IEnumerable<Vector2[]> BookmarkDashedBand(Paths64 region, double width)
    {
        // With width 0.2 the pattern is 1.0 drawn and 0.6 skipped.
        var half = width / 2.0;
        var on = width * 5.0;
        var off = width * 3.0;
        foreach (var ring in CookieCutterPlanar.ToRings(region))
        {
            // The dash state resets for each ring but carries across vertices inside a ring, so a
            // dash can turn a corner as two quads.
            var remain = on;
            var draw = true;
            for (var i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                // The modulo closes the ring by joining the last point back to the first.
                var b = ring[(i + 1) % ring.Count];
                var dx = b.X - a.X;
                var dy = b.Y - a.Y;
                var length = Math.Sqrt((dx * dx) + (dy * dy));
                // Zero-length edges have no direction and are skipped without advancing the
                // pattern.
                if (length < 1e-9)
                {
                    continue;
                }

                var ux = dx / length;
                var uy = dy / length;
                // (nx, ny) is the unit normal scaled to half the width. Adding and subtracting it
                // gives the two long sides of each dash quad.
                var nx = -uy * half;
                var ny = ux * half;
                var t = 0.0;
                while (t < length - 1e-9)
                {
                    // A step ends at whichever comes first: the end of the current dash or gap, or
                    // the end of the edge.
                    var step = Math.Min(remain, length - t);
                    if (draw)
                    {
                        var x0 = a.X + (ux * t);
                        var y0 = a.Y + (uy * t);
                        var x1 = x0 + (ux * step);
                        var y1 = y0 + (uy * step);
                        yield return new[]
                        {
                            StcV(x0 + nx, y0 + ny), StcV(x1 + nx, y1 + ny),
                            StcV(x1 - nx, y1 - ny), StcV(x0 - nx, y0 - ny),
                        };
                    }

                    t += step;
                    remain -= step;
                    // When the current dash or gap is used up, the state flips and the next length
                    // is loaded. The 1e-9 tolerance stops rounding from producing slivers.
                    if (remain <= 1e-9)
                    {
                        draw = !draw;
                        remain = draw ? on : off;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The active layout preview as a figure (millimetres) with accent, muted and warning
    /// overlays: the side profile, the S03 clip view, or the flat footprint with its stamped
    /// parts ("src") or its allowed area and content.
    /// </summary>
    internal static Avalonia.Media.Geometry? BookmarkLayoutFigure(
        BookmarkEvaluation result, string view,
        out Avalonia.Media.Geometry accent, out Avalonia.Media.Geometry muted,
        out Avalonia.Media.Geometry warning)
    {
        // Four lists feed the figures: stock is the main figure, granite the muted overlay, edge
        // the accent overlay and dash the warning overlay.
        var model = result.Model;
        var c = model.Chain;
        var stock = new List<Vector2[]>();
        var granite = new List<Vector2[]>();
        var edge = new List<Vector2[]>();
        var dash = new List<Vector2[]>();
        // The side view needs a field. Without one, as with a clip request for a non-S03 chain,
        // control falls through to the flat footprint branch.
        if (view == "side" && model.Field is { } field)
        {
            var tick = Math.Max(c.TopThickness, model.Dims.ZTop ?? 0);
            // The side view uses factor 8 where the X section uses 6, so the two can show
            // different magnifications for the same chain.
            var scale = BookmarkZScale(c.L, tick, 8.0);
            BookmarkProfileRings(BookmarkSection.ProfileX(field, 0), scale, stock, edge);
            granite.AddRange(BookmarkRampTicks(c, tick * scale));
        }
        else if (view == "clip" && c.IsS03)
        {
            // The S03 body with the tongue folded up at the clip angle, and a dashed mark line
            // ahead of it.
            const double zs = BookmarkClipZScale;
            // The body is two boxes: the thin run from 0 to Yj at height Ts, and the thick run
            // from Yj to L at height Th, both scaled.
            stock.Add(StcRect(0, 0, c.Yj, c.Ts * zs));
            stock.Add(StcRect(c.Yj, 0, c.L, c.Th * zs));
            var start = c.Yu;
            // The tongue runs back from Yu by its horizontal reach, Free·cos(7°). With Free = 20
            // it ends about 19.85 mm before Yu.
            var end = start - (c.Free * Math.Cos(BookmarkClipAngle));
            var baseZ = c.Ts + (c.Free * Math.Sin(BookmarkClipAngle) * zs);
            dash.Add(new[] { StcV(start, c.Ts * zs), StcV(end, baseZ * zs), StcV(end, (baseZ + c.Ts) * zs), StcV(start, c.Ts * 2.0 * zs) });
            var level = (c.Ts + 0.9) * zs;
            // Mark dashes start at x = -6 and stop 2 mm before the middle of the tongue. The last
            // dash is clipped at that point.
            var marks = (start + end) / 2.0 - 2.0;
            // The dash length scales with L but is at least 1. L = 180 gives 4, and dashes repeat
            // every 6.
            var w = Math.Max(1.0, c.L / 45.0);
            for (var x = -6.0; x < marks; x += w * 1.5)
            {
                granite.Add(StcRect(x, level - EmbossTool2DSeamMargin, Math.Min(x + w, marks), level + EmbossTool2DSeamMargin));
            }
        }
        else
        {
            // Flat footprint: the outline band, then the part of the region outside the core
            // domains.
            var outline = model.Region;
            // The band width is 1/250 of the outline's larger side, with the seam margin as a
            // floor. A 200 mm outline gives 0.8. Without bounds it is 0.2.
            var tick = CookieCutterPlanar.Bounds(outline) is { } bounds
                ? Math.Max(EmbossTool2DSeamMargin, Math.Max(bounds.X1 - bounds.X0, bounds.Y1 - bounds.Y0) / 250.0)
                : 0.2;
            stock.AddRange(BookmarkOutlineBand(outline, tick));
            // The muted area, the region minus the core domains, is only drawn when a non-empty
            // core exists.
            if (model.Domains is { } domains && domains.Core is { } allowed && allowed.Count > 0)
            {
                granite.AddRange(StencilRings(CookieCutterPlanar.Difference(outline, domains.Core)));
            }

            if (view == "src")
            {
                // Source view: the stamped parts.
                foreach (var part in model.Parts.Where(p => p.Kind == BookmarkContentPartKind.Item))
                {
                    edge.AddRange(StencilRings(part.Region));
                }
            }
            else
            {
                // Outside the source view the allowed area is dashed as a warning and the content
                // is drawn as the accent.
                dash.AddRange(BookmarkDashedBand(model.Content.Allowed, tick));
                edge.AddRange(StencilRings(model.Content.Content));
            }
        }

        // As in the section figure, an empty result returns a tiny placeholder square with an
        // empty accent and null overlays.
        if (stock.Count + granite.Count + edge.Count + dash.Count == 0)
        {
            accent = FigureGeometry(Array.Empty<Vector2[]>(), 0, 0);
            muted = null;
            warning = null;
            return FigureGeometry(new[] { StcRect(0, 0, 0.01, 0.01) }, 0, 0);
        }

        var all = granite.Concat(stock).Concat(edge).Concat(dash).ToArray();
        var (minX, minY) = StcFrame(all);
        accent = FigureGeometry(edge, minX, minY);
        muted = granite.Count > 0 ? FigureGeometry(granite, minX, minY) : null;
        warning = dash.Count > 0 ? FigureGeometry(dash, minX, minY) : null;
        return FigureGeometry(stock, minX, minY);
    }

    /// <summary>
    /// Builds the caption for the same view names BookmarkLayoutFigure accepts. Any view other than
    /// side, clip or src gets the layout caption.
    /// </summary>
    internal static string BookmarkLayoutCaption(BookmarkEvaluation result, string view)
    {
        var model = result.Model;
        var c = model.Chain;
        var sep = BmkT("Design.Bookmark.Arg.ReadingSeparator");
        // The view's display name comes from its resource key. The resolver's phrase table is the
        // fallback, and the raw view string the final fallback.
        var viewName = BookmarkResolve(BookmarkParameterResolver.ResourceKey("view." + view), BookmarkParameterResolver.Phrases.GetValueOrDefault("view." + view, view));
        switch (view)
        {
            case "side":
                {
                    var tick = Math.Max(c.TopThickness, model.Dims.ZTop ?? 0);
                    var parts = new List<string>();
                    // When ZTop is missing, the reported top height falls back to the reference
                    // thickness used for the magnification.
                    parts.Add(BmkF("Design.Bookmark.Layout.CaptionSide", BookmarkParameterResolver.R(BookmarkZScale(c.L, tick, 8.0), 1), BmkMm(model.Dims.ZTop ?? tick)));
                    parts.Add(BmkF("Design.Bookmark.Section.Thin", BmkMm(c.Ts)));
                    if (!c.IsS01)
                    {
                        parts.Add(BmkF("Design.Bookmark.Section.Ramp", BmkMm(c.Y0), BmkMm(c.Yj), BmkMm(c.Th)));
                    }

                    parts.Add(BmkT("Design.Bookmark.Layout.NotPrinted"));
                    return string.Join(sep, parts);
                }

            case "clip":
                return c.IsS03
                    ? BmkF("Design.Bookmark.Layout.CaptionClip", viewName)
                    : BmkT("Design.Bookmark.Layout.ClipOnlyS03");
            case "src":
                // The count covers only Item parts, the same parts the source view draws.
                return BmkF("Design.Bookmark.Layout.CaptionSrc", viewName, model.Parts.Count(p => p.Kind == BookmarkContentPartKind.Item));
            default:
                // The height reading is left out, as an empty string, when the model has no actual
                // height.
                var height = model.Dims.ActualHeight is { } h ? BmkF("Design.Bookmark.Layout.Height", BmkMm(h)) : string.Empty;
                var layout = BookmarkLayoutChoiceName(BookmarkSlipAlongAxis(result.Spec), result.Spec.Layout);
                return BmkF("Design.Bookmark.Layout.CaptionLay", viewName, layout, height);
        }
    }

    /// <summary>
    /// One line per stamped content part, in order: the fill rule for a fill, the line width
    /// (or the design's default line width) for a stroke.
    /// </summary>
    internal static IReadOnlyList<DeskPlateLine> BookmarkItemSourceLines(BookmarkEvaluation result)
    {
        var lines = new List<DeskPlateLine>();
        var model = result.Model;
        // A null model yields an empty list rather than an error.
        if (model == null)
        {
            return lines;
        }

        // The index is numbered among Item parts only, so each line's key ends in 0, 1, 2 … over
        // the listed items, not over all parts.
        foreach (var (part, index) in model.Parts
            .Where(part => part.Kind == BookmarkContentPartKind.Item)
            .Select((part, index) => (part, index)))
        {
            string detail;
            if (part.Item is { IsFill: true } item)
            {
                detail = BmkF("Design.Bookmark.Layout.ItemFill", BmkT(item.EvenOdd ? "Design.Bookmark.Layout.RuleEvenOdd" : "Design.Bookmark.Layout.RuleNonZero"));
            }
            else
            {
                // An explicit finite width wins. Otherwise the design's default line width is
                // shown, with NaN passed when none is set.
                var width = part.Item?.Width is { } lineWidth && double.IsFinite(lineWidth)
                    ? BmkF("Design.Bookmark.Layout.ItemLine", BmkMm(lineWidth))
                    : BmkF("Design.Bookmark.Layout.ItemLineDefault", BmkMm(result.Spec.Art.LineWidth ?? double.NaN));
                detail = width;
            }

            lines.Add(new DeskPlateLine(part.Name, detail, "Design.Bookmark.Layout.Item." + index.ToString(CultureInfo.InvariantCulture)));
        }

        return lines;
    }

    /// <summary>Writes the presentation checkbox after the previous write has finished, so the
    /// writes run in toggle order.</summary>
    internal Task SetBookmarkShowAsync(Guid instanceId, bool show)
    {
        // The field is replaced before anything is awaited, so a call that arrives while this one
        // runs chains onto this write rather than the older one.
        var previous = _bmkShowWrite;
        _bmkShowWrite = Run();
        return _bmkShowWrite;

        async Task Run()
        {
            // Capturing the context keeps the continuation, and the refreshes after the commit, on
            // the caller's synchronization context.
            await previous.ConfigureAwait(true);
            await WriteBookmarkShowAsync(instanceId, show).ConfigureAwait(true);
        }
    }

    private async Task WriteBookmarkShowAsync(Guid instanceId, bool show)
    {
        // At most four attempts are made. If the document keeps changing, the loop ends without
        // committing and without a status message.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            CadPartSetTemplateInstance? existing = null;
            // Nothing is written when the formal document cannot be modified or the instance is no
            // longer in the session.
            if (CanModifyFormalDocument)
            {
                existing = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instanceId)?.Instance;
                if (existing == null)
                {
                    return;
                }
            }
            else
            {
                return;
            }

            // The write is skipped when the page reference already has the requested visibility,
            // so repeated toggles to the same state cost nothing.
            if (BookmarkParameterResolver.RefShown(existing.Parameters, "pg") == show)
            {
                return;
            }

            var next = BookmarkWithShow(existing, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["pg.show"] = new TemplateBooleanValue(show),
            });
            // The owner and document are captured before the await so changes made during
            // preparation can be detected afterwards.
            var owner = CadProjectOwner;
            var source = _session.Document;
            try
            {
                var document = await _session.PreparePartSetAsync(next, CancellationToken.None).ConfigureAwait(true);
                // If the project owner changed, the prepared result belongs to another project and
                // is dropped.
                if (owner != CadProjectOwner)
                {
                    return;
                }

                if (!ReferenceEquals(source, _session.Document))
                {
                    // The document changed while preparing: try again against the new one.
                    continue;
                }

                if (_bmkEdit != null)
                {
                    // An inspector edit session is open; leave its document alone.
                    return;
                }

                // After the commit, the tree, item card, bookmark observation and viewport
                // dimensions are refreshed so they show the new visibility.
                _session.CommitPartSet(next, document, Guid.NewGuid(), () => true);
                RefreshObjectTree();
                RefreshDeskPlateItemCard();
                RefreshBookmarkObservation();
                RefreshViewportDimensions();
                return;
            }
            catch (PartSetBlockedException exception)
            {
                // A blocked part set ends the write with the block text shown as the status. It is
                // not retried.
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(exception.Message, exception.Code)));
                return;
            }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
            {
                // These errors are retried only if the document was swapped underneath. Otherwise
                // they are reported as a failed operation.
                if (!ReferenceEquals(source, _session.Document))
                {
                    // The document changed underneath: try again against the new one.
                    continue;
                }

                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)));
                return;
            }
        }
    }

    /// <summary>
    /// These two members only expose the current bookmark view mode and progress value to callers.
    /// </summary>
    internal string BookmarkViewMode => _bmkViewMode;

    internal int BookmarkCurrentProgress => _bmkProgress;
}
