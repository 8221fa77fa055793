/*
 * Draws dimension lines, reference outlines and their text chips over a 3D viewport by projecting
 * model-space points through a caller-supplied Project function. Each Render resolves theme
 * brushes and draws an optional banner chip. It then draws reference polylines, with fill and pen
 * chosen by their Tone, and finally each dimension as either a diameter leader or a linear
 * dimension with extension lines and arrows. All chips share one collision list, so a later label
 * is moved away from earlier ones or dropped, and RenderedLabels reports only the texts actually
 * drawn. Linear dimensions whose offset line collapses to a few pixels are counted and summarised
 * in one localized note.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using Vector = Avalonia.Vector;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Renders host-produced dimension and contact texts using the active viewport
/// camera. Every point enters projection as a Vector3, so labels change
/// visibly when the model is viewed from another direction.
/// </summary>
public sealed class PpViewportDimensionLayer : Control
{
    /// <summary>
    /// Changes to this property trigger a redraw through AffectsRender; Project is a plain CLR
    /// property, so replacing it alone does not invalidate the layer.
    /// </summary>
    public static readonly StyledProperty<ViewportDimensionSet?> DimensionsProperty =
        AvaloniaProperty.Register<PpViewportDimensionLayer, ViewportDimensionSet?>(
            nameof(Dimensions));

    /// <summary>
    /// Pixel thresholds: an offset line shorter than EdgeOnLength counts as edge-on and is skipped,
    /// and one shorter than InsideArrowLength gets its arrows outside. Arrow is the arrowhead
    /// length and LabelPadding the chip padding.
    /// </summary>
    const double EdgeOnLength = 3.0, InsideArrowLength = 14, Arrow = 6, LabelPadding = 4;

    static PpViewportDimensionLayer()
    {
        AffectsRender<PpViewportDimensionLayer>(DimensionsProperty);
    }

    public PpViewportDimensionLayer()
    {
        // A pure overlay: pointer input passes through to whatever lies beneath, and drawing is
        // confined to the layer's bounds.
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    public ViewportDimensionSet? Dimensions
    {
        get => GetValue(DimensionsProperty);
        set => SetValue(DimensionsProperty, value);
    }

    /// <summary>Projects a Vector3 to this control's coordinates, or null when
    /// the point is behind the camera or outside a usable projection.</summary>
    public Func<Vector3, Point?>? Project { get; set; }

    /// <summary>The labels drawn during the last render pass.</summary>
    public IReadOnlyList<string> RenderedLabels { get; private set; } = [];

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var labels = new List<string>();
        // Assigned before the early return, so when Dimensions or Project is null RenderedLabels
        // becomes empty instead of keeping the previous pass's list.
        RenderedLabels = labels;
        if (Dimensions is not { } set || Project is not { } project) return;

        var blue = Brush("Pp.Brush.Brand.Primary", Brushes.DodgerBlue);
        var onDark = Brush("Pp.Brush.Inverse.ToastBackground", Brushes.Black);
        var onDarkText = Brush("Pp.Brush.Inverse.ToastText", Brushes.White);
        var muted = Brush("Pp.Brush.Text.Tertiary", Brushes.Gray);
        var warning = Brush("Pp.Brush.Warning.Base", Brushes.Orange);
        var fontSize = this.TryFindResource("Pp.FontSize.Caption", out var sizeValue)
                       && sizeValue is double size ? size : 12.0;
        var penFor = new Pen(blue, 1.4);
        var textBackground = onDark;
        var referenceShortPen = new Pen(blue, 1.0) { DashStyle = new DashStyle([3, 3], 0) };
        var referencePen = new Pen(muted, 1.2) { DashStyle = new DashStyle([4, 3], 0) };
        var referenceStrongPen = new Pen(Brush("Pp.Brush.Text.Secondary", Brushes.DimGray), 1.8)
        { DashStyle = new DashStyle([4, 3], 0) };
        var referenceDangerPen = new Pen(Brush("Pp.Brush.Danger.Base", Brushes.Red), 1.6)
        { DashStyle = new DashStyle([4, 3], 0) };
        var contactOutline = new Pen(warning, 2.6);
        var mutedColor = muted is ISolidColorBrush mutedBrush ? mutedBrush.Color : Colors.Gray;
        var contactFillBrush = new SolidColorBrush(mutedColor, 0.28);
        var successBrush = Brush("Pp.Brush.Success.Base", Brushes.SeaGreen);
        var coveredColor = successBrush is ISolidColorBrush coveredBrush
            ? coveredBrush.Color : Colors.SeaGreen;
        var coveredFillBrush = new SolidColorBrush(coveredColor, 0.32);
        var coveredOutline = new Pen(successBrush, 1.6);
        var hullOutline = new Pen(
            Brush("Pp.Brush.Feature.Primary", Brushes.MediumPurple),
            1.6)
        { DashStyle = new DashStyle([5, 3], 0) };
        // Rectangles of chips drawn so far in this pass; DrawText tests each new chip against all
        // of them.
        var placed = new List<Rect>();
        var bounds = new Rect(Bounds.Size);
        var edgeOnCount = 0;

        // Tries up to six positions stepping from the anchor along push (straight up by default)
        // by label height plus 2 px, each clamped 2 px inside the bounds. A chip still overlapping
        // a placed one, inflated by 1 px, is neither drawn nor added to labels. Example: height 20
        // gives offsets 0, 22, 44 and so on up to 110 px.
        void DrawText(string label, Point anchor, IBrush foreground, IBrush background,
            Vector? push = null, bool anchorTop = false)
        {
            var text = new FormattedText(label, CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal,
                    FontStretch.Normal),
                fontSize, foreground);
            var width = text.Width + LabelPadding * 2;
            var height = text.Height + LabelPadding;
            var away = push ?? new Vector(0, -1);
            var chosen = new Rect();
            var found = false;
            for (var attempt = 0; attempt < 6 && !found; attempt++)
            {
                var center = anchor + away * (attempt * (height + 2));
                // anchorTop puts the anchor on the chip's top edge instead of its centre.
                chosen = anchorTop
                    ? new Rect(center.X - width / 2, center.Y, width, height)
                    : new Rect(center.X - width / 2, center.Y - height / 2,
                        width, height);
                // Math.Max keeps the clamp range valid when the chip is wider or taller than the
                // layer; the chip is then pinned at 2 px.
                chosen = new Rect(
                    Math.Clamp(chosen.X, 2, Math.Max(2, bounds.Width - width - 2)),
                    Math.Clamp(chosen.Y, 2, Math.Max(2, bounds.Height - height - 2)),
                    width, height);
                found = placed.All(other => !other.Intersects(chosen.Inflate(1)));
            }
            if (!found) return;
            placed.Add(chosen);
            context.DrawRectangle(background, null, chosen, 4, 4);
            context.DrawText(text, new Point(chosen.X + LabelPadding, chosen.Y + 2));
            labels.Add(label);
        }

        // Informational chips occupy the top edge, outside the workpiece.
        if (set.Banner is { } banner)
            DrawText(banner, new Point(bounds.Width / 2, 18), onDarkText, warning,
                anchorTop: true);

        foreach (var reference in set.References)
        {
            var points = reference.Points.Select(p => project(p)).ToArray();
            // A reference with any point that fails to project is skipped entirely instead of
            // being drawn in part.
            if (points.Any(p => p is null)) continue;
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(points[0]!.Value, false);
                foreach (var p in points.Skip(1)) ctx.LineTo(p!.Value);
                ctx.EndFigure(reference.Closed);
            }
            // Tone mapping: "contact" fills closed shapes with warning and uses a thick warning
            // outline; "sheet" gets a translucent muted fill; "covered" gets a translucent success
            // fill and a success outline. "hull" uses a dashed feature pen, "danger" a dashed red
            // pen and "strong" a heavier dashed pen, and any other tone the muted dashed pen.
            var danger = reference.Tone == "danger";
            var contact = reference.Tone == "contact";
            var covered = reference.Tone == "sheet";
            var disjointClosure = reference.Tone == "covered";
            var hull = reference.Tone == "hull";
            context.DrawGeometry(
                contact && reference.Closed ? warning
                    : covered && reference.Closed ? contactFillBrush
                    : disjointClosure && reference.Closed ? coveredFillBrush : null,
                contact ? contactOutline
                    : disjointClosure ? coveredOutline
                    : hull ? hullOutline
                    : danger ? referenceDangerPen
                    : (reference.Tone == "strong" ? referenceStrongPen : referencePen),
                geometry);
            if (reference.Label is { } label)
            {
                // The label anchors at the rightmost projected point, shifted 6 px right and 6 px
                // up.
                var anchor = points.Select(p => p!.Value).MaxBy(p => p.X);
                DrawText(label, anchor + new Vector(6, -6),
                    danger ? onDarkText : muted,
                    danger ? Brush("Pp.Brush.Danger.Base", Brushes.Red)
                           : Brush("Pp.Brush.Neutral.SurfaceSubtle", Brushes.White));
            }
        }

        var red = Brush("Pp.Brush.Danger.Base", Brushes.Red);
        foreach (var dimension in set.Items)
        {
            var pa = project(dimension.A);
            var pb = project(dimension.B);
            // Both ends must project; otherwise the dimension is skipped without being counted as
            // edge-on.
            if (pa is null || pb is null) continue;
            // The "locked" tone draws line, arrows and chip background in danger red instead of
            // brand blue.
            var locked = dimension.Tone == "locked";
            var activePen = locked ? new Pen(red, 1.4) : penFor;
            var activeText = locked ? red : textBackground;
            var activeArrow = locked ? red : blue;
            if (dimension.Kind == ViewportDimensionKind.Diameter)
            {
                // Diameter: the screen direction from A to B is normalized, and the leader runs 26
                // px beyond B with its arrow pointing back at B. If A and B are under 2 px apart,
                // the unnormalized diagonal (1, -1) is used, placing the leader end at B + (26,
                // -26).
                var radius = new Vector(pb.Value.X - pa.Value.X, pb.Value.Y - pa.Value.Y);
                var length = Math.Sqrt(radius.X * radius.X + radius.Y * radius.Y);
                if (length < 2) radius = new Vector(1, -1);
                else radius /= length;
                var outside = pb!.Value + radius * 26;
                context.DrawLine(activePen, pb!.Value, outside);
                DrawArrow(context, activeArrow, outside, pb!.Value);
                DrawText(dimension.Label, outside + radius * LabelPadding, onDarkText, activeText);
            }
            else
            {
                // Linear: A and B shifted by Offset in model space form the dimension line, and
                // the original points connect to it through extension lines.
                var pa2 = project(dimension.A + dimension.Offset);
                var pb2 = project(dimension.B + dimension.Offset);
                if (pa2 is null || pb2 is null) continue;
                var da = pa2!.Value;
                var db = pb2!.Value;
                var delta = db - da;
                var screenLength = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
                // Example: an offset line projecting to 2 px (under 3) is viewed edge-on, so it is
                // counted for the note rather than drawn.
                if (screenLength < EdgeOnLength)
                {
                    edgeOnCount++;
                    continue;
                }
                var direction = delta / screenLength;
                // Each extension line runs from the model point to 8% past the dimension-line end,
                // measured along their separation.
                context.DrawLine(referenceShortPen,
                    pa!.Value, da + (da - pa.Value) * 0.08);
                context.DrawLine(referenceShortPen,
                    pb!.Value, db + (db - pb.Value) * 0.08);
                var middle = new Point((da.X + db.X) / 2, (da.Y + db.Y) / 2);
                var normal = new Vector(-direction.Y, direction.X);
                var edgeMid = middle - new Point((pa!.Value.X + pb!.Value.X) / 2,
                    (pa.Value.Y + pb.Value.Y) / 2);
                // The normal is flipped to point from the measured edge toward the dimension line,
                // so label pushes move outward instead of back across the geometry.
                if (normal.X * edgeMid.X + normal.Y * edgeMid.Y < 0) normal = -normal;
                // Example: a 40 px line draws arrows inside and the label at the middle. A 10 px
                // line is extended 15.6 px (Arrow times 2.6) at each end with inward-pointing
                // arrows, and the label is shifted by fontSize plus 8 along the normal.
                if (screenLength >= InsideArrowLength)
                {
                    context.DrawLine(activePen, da, db);
                    // Each arrow starts 10.8 px (Arrow times 1.8) inside the line, so its head
                    // points outward onto the end.
                    DrawArrow(context, activeArrow, da + direction * Arrow * 1.8, da);
                    DrawArrow(context, activeArrow, db - direction * Arrow * 1.8, db);
                    DrawText(dimension.Label, middle, onDarkText, activeText, normal);
                }
                else
                {
                    const double Extend = Arrow * 2.6;
                    context.DrawLine(activePen, da - direction * Extend,
                        db + direction * Extend);
                    DrawArrow(context, activeArrow, da - direction * Extend, da);
                    DrawArrow(context, activeArrow, db + direction * Extend, db);
                    DrawText(dimension.Label, middle + normal * (fontSize + 8),
                        onDarkText, activeText, normal);
                }
            }
        }

        // One localized note covers all edge-on dimensions; it sits 40 px above the bottom, but
        // never higher than y = 18.
        if (edgeOnCount > 0)
        {
            DrawText(ControlLanguageSubscription.ResolveTexts().Format("Cad.Dimension.EdgeOn",
                    edgeOnCount), new Point(bounds.Width / 2,
                Math.Max(18, bounds.Height - 40)), muted,
                Brush("Pp.Brush.Neutral.SurfaceSubtle", Brushes.White), anchorTop: true);
        }
    }

    /// <summary>
    /// Fills a triangle whose point is at tip, Arrow long and 2.7 px (0.45 times Arrow) to each
    /// side; a near-zero direction draws nothing.
    /// </summary>
    static void DrawArrow(DrawingContext context, IBrush brush, Point from, Point tip)
    {
        var direction = tip - from;
        var length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        if (length < 1e-6) return;
        var unit = direction / length;
        var side = new Vector(-unit.Y, unit.X);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(tip, true);
            ctx.LineTo(tip - unit * Arrow + side * Arrow * 0.45, true);
            ctx.LineTo(tip - unit * Arrow - side * Arrow * 0.45, true);
            ctx.EndFigure(true);
        }
        context.DrawGeometry(brush, null, geometry);
    }

    /// <summary>Reads an Avalonia brush resource against the actual ThemeVariant;
    /// a missing or non-brush resource falls back to the supplied brush.</summary>
    private IBrush Brush(string key, IBrush fallback)
    {
        // Brushes are resolved on every Render call, so a theme change shows at the next redraw.
        return this.TryFindResource(key, ActualThemeVariant, out var value)
               && value is IBrush brush ? brush : fallback;
    }
}
