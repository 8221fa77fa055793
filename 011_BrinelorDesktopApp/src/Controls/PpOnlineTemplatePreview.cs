/*
 * Draws a scaled preview of an online design template and lets the user sketch a path on top of
 * it. Render paints the background, a base image and overlay images fitted into a padded
 * rectangle, then scene content picked by the scene's family string: a grid of filled cells, a 7×7
 * dot grid with linked paths, or vector paths scaled to fit, plus centred text for the
 * text-engrave families. The pointer handlers share _transientPoints and _drawing. A press starts
 * a stroke, each move adds or updates points according to DrawingTool, and a release converts the
 * screen points to model coordinates and raises PathCompleted when enough points were collected.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.DesignTemplates.Online;
using TorviNia.Core.Models;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Templates;
using System.Collections.Generic;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpOnlineTemplatePreview : TemplatedControl
{
    public static readonly StyledProperty<IImage?> PreviewImageProperty =
        AvaloniaProperty.Register<PpOnlineTemplatePreview, IImage?>(nameof(PreviewImage));

    public static readonly StyledProperty<IReadOnlyList<IImage>> PreviewLayersProperty =
        AvaloniaProperty.Register<PpOnlineTemplatePreview, IReadOnlyList<IImage>>(
            nameof(PreviewLayers),
            Array.Empty<IImage>());

    public static readonly StyledProperty<OnlineTemplatePreviewScene?> SceneProperty =
        AvaloniaProperty.Register<PpOnlineTemplatePreview, OnlineTemplatePreviewScene?>(nameof(Scene));

    public static readonly StyledProperty<bool> IsDrawingEnabledProperty =
        AvaloniaProperty.Register<PpOnlineTemplatePreview, bool>(nameof(IsDrawingEnabled));

    public static readonly StyledProperty<string> DrawingToolProperty =
        AvaloniaProperty.Register<PpOnlineTemplatePreview, string>(nameof(DrawingTool), "Freehand");

    public static readonly StyledProperty<IBrush?> GuideBrushProperty =
        AvaloniaProperty.Register<PpOnlineTemplatePreview, IBrush?>(nameof(GuideBrush));

    public static readonly StyledProperty<IBrush?> PathFillBrushProperty =
        AvaloniaProperty.Register<PpOnlineTemplatePreview, IBrush?>(nameof(PathFillBrush));

    /// <summary>
    /// Screen coordinates of the stroke in progress: snapped grid nodes for LinkPoints, sampled
    /// pointer positions for Freehand, or just the start and current end for the other tools. It is
    /// cleared on every accepted press and on release.
    /// </summary>
    private readonly List<Point> _transientPoints = [];
    /// <summary>
    /// True between an accepted press and its release; the move and release handlers do nothing
    /// while it is false.
    /// </summary>
    private bool _drawing;

    static PpOnlineTemplatePreview()
    {
        // A change to any of these properties triggers a repaint. _transientPoints is not a
        // property, so the pointer handlers call InvalidateVisual themselves.
        AffectsRender<PpOnlineTemplatePreview>(
            BackgroundProperty,
            ForegroundProperty,
            PreviewImageProperty,
            PreviewLayersProperty,
            SceneProperty,
            IsDrawingEnabledProperty,
            DrawingToolProperty,
            GuideBrushProperty,
            PathFillBrushProperty);
    }

    public PpOnlineTemplatePreview()
    {
        // Clipping keeps images and strokes inside the control's bounds. Being focusable and a
        // control element lets it take focus and appear to UI automation.
        ClipToBounds = true;
        Focusable = true;
        AutomationProperties.SetIsControlElementOverride(this, true);
    }

    public IImage? PreviewImage
    {
        get => GetValue(PreviewImageProperty);
        set => SetValue(PreviewImageProperty, value);
    }

    public IReadOnlyList<IImage> PreviewLayers
    {
        get => GetValue(PreviewLayersProperty);
        set => SetValue(PreviewLayersProperty, value);
    }

    public OnlineTemplatePreviewScene? Scene
    {
        get => GetValue(SceneProperty);
        set => SetValue(SceneProperty, value);
    }

    public bool IsDrawingEnabled
    {
        get => GetValue(IsDrawingEnabledProperty);
        set => SetValue(IsDrawingEnabledProperty, value);
    }

    public string DrawingTool
    {
        get => GetValue(DrawingToolProperty);
        set => SetValue(DrawingToolProperty, value);
    }

    public IBrush? GuideBrush
    {
        get => GetValue(GuideBrushProperty);
        set => SetValue(GuideBrushProperty, value);
    }

    public IBrush? PathFillBrush
    {
        get => GetValue(PathFillBrushProperty);
        set => SetValue(PathFillBrushProperty, value);
    }

    /// <summary>
    /// Raised on release with model-space points: at least 2 for LinkPoints scenes and at least 3
    /// otherwise.
    /// </summary>
    public event EventHandler<OnlineTemplatePathCompletedEventArgs>? PathCompleted;

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // A zero or negative size returns before any drawing, so the later divisions by rectangle
        // sizes never see an empty viewport.
        var viewport = new Rect(Bounds.Size);
        if (viewport.Width <= 0 || viewport.Height <= 0)
        {
            return;
        }

        if (Background is not null)
        {
            context.DrawRectangle(Background, null, viewport);
        }

        // drawingRect starts as the padded preview area. When a base image exists it becomes the
        // fitted image rectangle, so text is placed relative to the image and not the padding.
        var previewRect = GetPreviewRect(viewport);
        var drawingRect = previewRect;
        if (PreviewImage is not null)
        {
            drawingRect = Fit(PreviewImage.Size, previewRect);
            context.DrawImage(PreviewImage, new Rect(PreviewImage.Size), drawingRect);
        }

        // Each layer is fitted on its own to the preview rectangle, not to the base image's
        // rectangle.
        foreach (var layerImage in PreviewLayers)
        {
            var layerRect = Fit(layerImage.Size, previewRect);
            context.DrawImage(layerImage, new Rect(layerImage.Size), layerRect);
        }

        var scene = Scene;
        if (scene is null)
        {
            return;
        }

        // This is a separate if and not an else branch, so a QrCode scene that also has paths gets
        // those paths drawn by the branch below.
        if (scene.Family == "QrCode")
        {
            DrawQr(context, previewRect, scene);
        }

        if (scene.Family == "LinkPoints")
        {
            DrawLinkGrid(context, previewRect, scene.Paths);
        }
        else if (scene.Paths.Count > 0)
        {
            DrawPaths(context, previewRect, scene.Paths);
        }

        // Text needs one of the two engrave families, a valid layout and non-empty text, and it is
        // laid out inside drawingRect.
        if (scene.Family is "TextEngrave" or "TextEngrave2" &&
            scene.DrawLayout is { IsValid: true, } drawLayout &&
            !string.IsNullOrEmpty(scene.Text))
        {
            DrawText(context, drawingRect, drawLayout, scene.Text, scene.FontId);
        }

        // The stroke in progress is painted last, so it sits on top of everything else.
        if (_transientPoints.Count > 0)
        {
            DrawTransientPath(context, previewRect, scene.Family == "LinkPoints");
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // A press starts a stroke only with drawing enabled and the left button down. Otherwise
        // the event is left unhandled.
        if (!IsDrawingEnabled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _drawing = true;
        _transientPoints.Clear();
        var point = e.GetPosition(this);
        // For LinkPoints the press snaps to the nearest grid node. A node already used by the
        // scene's paths refuses the stroke, leaving _drawing false and the pointer uncaptured.
        if (Scene?.Family == "LinkPoints")
        {
            var previewRect = GetPreviewRect(new Rect(Bounds.Size));
            var linkPoint = SnapLinkPoint(point, previewRect);
            if (IsLinkPointUsed(linkPoint, previewRect))
            {
                _drawing = false;
                return;
            }

            _transientPoints.Add(linkPoint);
        }
        else
        {
            _transientPoints.Add(point);
        }

        // Capture keeps move and release events coming even when the pointer leaves the control
        // mid-stroke.
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_drawing)
        {
            return;
        }

        var previewRect = GetPreviewRect(new Rect(Bounds.Size));
        var point = e.GetPosition(this);
        if (Scene?.Family == "LinkPoints")
        {
            var linkPoint = SnapLinkPoint(point, previewRect);
            // A stroke always holds at least one point here, because the press added one before
            // setting _drawing.
            var lastPoint = _transientPoints[^1];
            // A node is appended only when it differs from the last one, the stroke has fewer than
            // 12 nodes, it is one cell away (diagonals allowed), and neither the scene nor this
            // stroke uses it yet. A fast move from column 2 to column 4 adds nothing, because the
            // skipped node is never reached.
            if (linkPoint != lastPoint &&
                _transientPoints.Count < 12 &&
                AreAdjacentLinkPoints(lastPoint, linkPoint, previewRect) &&
                !IsLinkPointUsed(linkPoint, previewRect) &&
                !_transientPoints.Contains(linkPoint))
            {
                _transientPoints.Add(linkPoint);
            }
        }
        else if (DrawingTool.Equals("Freehand", StringComparison.Ordinal))
        {
            // Freehand thins the samples: a point is kept only once the pointer is at least 2 px
            // from the last kept point.
            if (_transientPoints.Count == 0 || Distance(_transientPoints[^1], point) >= 2)
            {
                _transientPoints.Add(point);
            }
        }
        else if (!DrawingTool.Equals("Freehand", StringComparison.Ordinal))
        {
            // Shape tools keep exactly two points. The first move appends the end point, and later
            // moves overwrite it.
            if (_transientPoints.Count == 1)
            {
                _transientPoints.Add(point);
            }
            else
            {
                _transientPoints[^1] = point;
            }
        }

        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_drawing)
        {
            return;
        }

        _drawing = false;
        e.Pointer.Capture(null);
        var previewRect = GetPreviewRect(new Rect(Bounds.Size));
        // The conversion reads _transientPoints, so it has to run before the list is cleared
        // below.
        var points = Scene?.Family == "LinkPoints"
            ? CreateLinkPath(previewRect)
            : CreateShapePath(previewRect);

        _transientPoints.Clear();
        InvalidateVisual();
        // A press and release without movement leaves one point, so nothing is raised. A rectangle
        // or strip yields 4 points and an ellipse 48, so any moved shape passes the threshold of
        // 3.
        if (points.Count >= (Scene?.Family == "LinkPoints" ? 2 : 3))
        {
            PathCompleted?.Invoke(this, new OnlineTemplatePathCompletedEventArgs(points));
        }

        e.Handled = true;
    }

    private void DrawText(
        DrawingContext context,
        Rect imageRect,
        OnlineTemplateDrawLayout layout,
        string text,
        string fontId)
    {
        // Layout values are in canvas units and map proportionally into imageRect. For example,
        // with a canvas 200 wide, TextX 50 and imageRect at X 10 and 400 wide, the box starts at
        // 10 + 400·50/200 = 110.
        var textRect = new Rect(
            imageRect.X + imageRect.Width * layout.TextX / layout.CanvasWidth,
            imageRect.Y + imageRect.Height * layout.TextY / layout.CanvasHeight,
            imageRect.Width * layout.TextWidth / layout.CanvasWidth,
            imageRect.Height * layout.TextHeight / layout.CanvasHeight);
        // An empty text box or a missing Foreground brush draws nothing. Format also needs
        // Foreground to be non-null.
        if (textRect.Width <= 0 || textRect.Height <= 0 || Foreground is null)
        {
            return;
        }

        var lines = SplitLines(text, layout);
        var fontFamily = ResolveFontFamily(fontId);
        // A positive layout font size scales by the image-to-canvas height ratio; otherwise the
        // size is 80% of the box height. Either way it never goes below 6.
        var fontSize = layout.FontSize > 0
            ? layout.FontSize * imageRect.Height / layout.CanvasHeight
            : textRect.Height * 0.8;
        fontSize = Math.Max(6, fontSize);

        IReadOnlyList<FormattedText> formatted = Format(lines, fontFamily, fontSize);
        // SplitLines always returns at least one line, so Max and Sum never run on an empty
        // sequence.
        var width = formatted.Max(static line => line.Width);
        var height = formatted.Sum(static line => line.Height);

        // Any overflow mode containing SCALE, MULTILINE-SCALE included, shrinks the font by the
        // tighter of the width and height ratios. For example, text 300 wide in a 150-wide box
        // gets scale 0.5. The floor of 6 can still leave text larger than the box, and the clip
        // below cuts it.
        if (layout.Overflow.Contains("SCALE", StringComparison.OrdinalIgnoreCase) &&
            (width > textRect.Width || height > textRect.Height))
        {
            var scale = Math.Min(textRect.Width / Math.Max(1, width), textRect.Height / Math.Max(1, height));
            fontSize = Math.Max(6, fontSize * scale);
            formatted = Format(lines, fontFamily, fontSize);
        }
        else if (layout.Overflow.Equals("TRUNCATE", StringComparison.OrdinalIgnoreCase))
        {
            lines[0] = TruncateToWidth(lines[0], fontFamily, fontSize, textRect.Width);
            formatted = Format(lines, fontFamily, fontSize);
        }

        // The block of lines is centred vertically as a whole, each line is centred horizontally,
        // and anything outside the box is clipped.
        using var clip = context.PushClip(textRect);
        var totalHeight = formatted.Sum(static line => line.Height);
        var y = textRect.Y + (textRect.Height - totalHeight) / 2;
        foreach (var line in formatted)
        {
            context.DrawText(line, new Point(textRect.X + (textRect.Width - line.Width) / 2, y));
            y += line.Height;
        }
    }

    private IReadOnlyList<FormattedText> Format(
        IEnumerable<string> lines,
        FontFamily fontFamily,
        double fontSize) => lines.Select(line => new FormattedText(
                line,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(fontFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                fontSize,
                Foreground!))
            .ToArray();

    /// <summary>
    /// Except for MULTILINE-SCALE, line breaks become spaces and the text stays one line. In that
    /// mode each source line is cut into chunks of at most maxCharacters until maxLines are
    /// collected. For example, "ABCDEFG" with 3 characters and 2 lines gives "ABC" and "DEF", and
    /// "G" is dropped. Empty source lines add nothing.
    /// </summary>
    private static string[] SplitLines(string text, OnlineTemplateDrawLayout layout)
    {
        var maxLines = Math.Max(1, layout.MaximumLineCount);
        var maxCharacters = Math.Max(1, layout.MaximumLineCharacterCount);
        if (!layout.Overflow.Equals("MULTILINE-SCALE", StringComparison.OrdinalIgnoreCase))
        {
            return [text.ReplaceLineEndings(" ")];
        }

        var lines = new List<string>();
        foreach (var rawLine in text.ReplaceLineEndings("\n").Split('\n'))
        {
            for (var offset = 0; offset < rawLine.Length && lines.Count < maxLines; offset += maxCharacters)
            {
                lines.Add(rawLine.Substring(offset, Math.Min(maxCharacters, rawLine.Length - offset)));
            }
        }

        // An empty result becomes a single empty line, so callers always get at least one line.
        return lines.Count == 0 ? [string.Empty] : lines.Take(maxLines).ToArray();
    }

    /// <summary>
    /// Drops one trailing character at a time and measures again until the text fits or is empty,
    /// so the cost grows with the number of removed characters.
    /// </summary>
    private string TruncateToWidth(string text, FontFamily fontFamily, double fontSize, double width)
    {
        var result = text;
        while (result.Length > 0 && Format([result], fontFamily, fontSize)[0].Width > width)
        {
            result = result[..^1];
        }

        return result;
    }

    /// <summary>
    /// Any font id containing "Serif", in any letter case, gets the embedded serif family; every
    /// other id gets the sans family.
    /// </summary>
    private static FontFamily ResolveFontFamily(string fontId)
        => fontId.Contains("Serif", StringComparison.OrdinalIgnoreCase)
            ? new FontFamily(EmbeddedCadTypefaceProvider.SerifFamily)
            : new FontFamily(EmbeddedCadTypefaceProvider.SansFamily);

    /// <summary>
    /// The square covers 82% of the shorter preview side and is split into the matrix row count
    /// plus quiet-zone cells on both sides. For example, 21 rows with a quiet zone of 4 makes 29
    /// cells, so a 300 px side gives 246/29 ≈ 8.48 px per cell. Each set cell is drawn 0.25 px
    /// oversize so neighbouring cells leave no hairline gaps.
    /// </summary>
    private void DrawQr(DrawingContext context, Rect previewRect, OnlineTemplatePreviewScene scene)
    {
        if (scene.QrMatrix.Count == 0 || Foreground is null)
        {
            return;
        }

        // The row count sets the cell size, while each row's own length decides how many columns
        // are drawn.
        var qrSize = scene.QrMatrix.Count;
        var countWithQuietZone = qrSize + scene.QrQuietZone * 2;
        var qrRect = Math.Min(previewRect.Width, previewRect.Height) * 0.82;
        var cell = qrRect / countWithQuietZone;
        var originX = previewRect.Center.X - (qrRect / 2) + (scene.QrQuietZone * cell);
        var originY = previewRect.Center.Y - (qrRect / 2) + (scene.QrQuietZone * cell);
        for (var row = 0; row < qrSize; row++)
        {
            for (var column = 0; column < scene.QrMatrix[row].Count; column++)
            {
                if (!scene.QrMatrix[row][column])
                {
                    continue;
                }

                context.DrawRectangle(
                    Foreground,
                    null,
                    new Rect(originX + column * cell, originY + row * cell, cell + 0.25, cell + 0.25));
            }
        }
    }

    /// <summary>
    /// The grid is a square covering 82% of the shorter side, with 7 lines each way (6 intervals).
    /// Paths are drawn between the guide lines and the node dots, so the dots cover path joints.
    /// Nothing is drawn without both GuideBrush and Foreground.
    /// </summary>
    private void DrawLinkGrid(
        DrawingContext context,
        Rect previewRect,
        IReadOnlyList<TemplatePath> paths)
    {
        if (GuideBrush is null || Foreground is null)
        {
            return;
        }

        var gridSize = Math.Min(previewRect.Width, previewRect.Height) * 0.82;
        var gridRect = new Rect(
            previewRect.Center.X - gridSize / 2,
            previewRect.Center.Y - gridSize / 2,
            gridSize,
            gridSize);
        var guidePen = new Pen(GuideBrush, 1);
        for (var value = 0; value <= 6; value++)
        {
            var x = gridRect.Left + gridRect.Width * value / 6;
            context.DrawLine(guidePen, new Point(x, gridRect.Top), new Point(x, gridRect.Bottom));
            var y = gridRect.Top + gridRect.Height * value / 6;
            context.DrawLine(guidePen, new Point(gridRect.Left, y), new Point(gridRect.Right, y));
        }

        DrawPaths(context, gridRect, paths, fixedLinkGrid: true);

        for (var row = 0; row <= 6; row++)
        {
            for (var column = 0; column <= 6; column++)
            {
                var point = new Point(gridRect.X + gridRect.Width * column / 6, gridRect.Y + gridRect.Height * row / 6);
                // Dots are filled with Background and outlined with Foreground, so with no
                // background they show as rings only.
                context.DrawEllipse(Background, new Pen(Foreground, 1.5), point, 4, 4);
            }
        }
    }

    private void DrawPaths(
        DrawingContext context,
        Rect previewRect,
        IReadOnlyList<TemplatePath> paths,
        bool fixedLinkGrid = false)
    {
        if (Foreground is null || paths.Count == 0)
        {
            return;
        }

        // The link grid strokes with PathFillBrush when it is set. Other paths always stroke with
        // Foreground.
        var fillBrush = fixedLinkGrid && PathFillBrush is not null ? PathFillBrush : Foreground;

        // The link grid uses a fixed model range of −36..36, which is six 12-unit cells, at full
        // grid size so paths land exactly on the dots. Other paths use their own bounding box at
        // 82%, and the Max(1, …) guards keep a flat or single-point box from dividing by zero.
        var (minX, minY, maxX, maxY) = fixedLinkGrid
            ? (-36d, -36d, 36d, 36d)
            : BoundsOf(paths);
        var contentWidth = Math.Max(1, maxX - minX);
        var contentHeight = Math.Max(1, maxY - minY);
        var scale = Math.Min(
            previewRect.Width * (fixedLinkGrid ? 1 : 0.82) / contentWidth,
            previewRect.Height * (fixedLinkGrid ? 1 : 0.82) / contentHeight);

        // Centres the model box on the rectangle centre and flips Y, because model Y grows upward
        // while screen Y grows downward.
        Point Map(CadVector2 point) => new(
            previewRect.Center.X + (point.X - (minX + maxX) / 2) * scale,
            previewRect.Center.Y - (point.Y - (minY + maxY) / 2) * scale);

        foreach (var path in paths)
        {
            if (path.Points.Count < 2)
            {
                continue;
            }

            var geometry = new StreamGeometry();
            using (var figureContext = geometry.Open())
            {
                // Grid paths stay open and unfilled. Other paths are closed, and only non-hole
                // paths are filled; holes are separate geometries, so they draw as outlines over
                // any fill.
                figureContext.BeginFigure(Map(path.Points[0]), !fixedLinkGrid && !path.IsHole);
                foreach (var point in path.Points.Skip(1))
                {
                    figureContext.LineTo(Map(point));
                }

                figureContext.EndFigure(!fixedLinkGrid);
            }

            context.DrawGeometry(
                !fixedLinkGrid && !path.IsHole ? PathFillBrush : null,
                new Pen(fillBrush, 2),
                geometry);
        }
    }

    private void DrawTransientPath(DrawingContext context, Rect previewRect, bool linkPoints)
    {
        if (Foreground is null || _transientPoints.Count == 0)
        {
            return;
        }

        // Link and freehand strokes show their raw points. Shape tools show the expanded outline
        // from CreateTransientShapePoints.
        IReadOnlyList<Point> transientPoints = linkPoints || DrawingTool.Equals("Freehand", StringComparison.Ordinal)
            ? _transientPoints
            : CreateTransientShapePoints();

        var pen = new Pen(linkPoints && PathFillBrush is not null ? PathFillBrush : Foreground, 2);
        for (var index = 1; index < transientPoints.Count; index++)
        {
            context.DrawLine(pen, transientPoints[index - 1], transientPoints[index]);
        }

        // Non-link strokes with more than two points get a closing segment, so a freehand stroke
        // previews as a closed loop.
        if (!linkPoints && transientPoints.Count > 2)
        {
            context.DrawLine(pen, transientPoints[^1], transientPoints[0]);
        }
    }

    /// <summary>
    /// Turns snapped screen nodes into grid indices 0..6 and then into model units as (column−3)·12
    /// and (3−row)·12, so Y points up. For example, the top-left node maps to (−36, 36) and the
    /// centre node to (0, 0).
    /// </summary>
    private IReadOnlyList<CadVector2> CreateLinkPath(Rect previewRect)
    {
        var gridSize = Math.Min(previewRect.Width, previewRect.Height) * 0.82;
        var grid = new Rect(previewRect.Center.X - gridSize / 2, previewRect.Center.Y - gridSize / 2, gridSize, gridSize);
        return _transientPoints
            .Select(point =>
            {
                var column = checked((int)Math.Round((point.X - grid.X) * 6 / grid.Width));
                var row = checked((int)Math.Round((point.Y - grid.Y) * 6 / grid.Height));
                return new CadVector2((column - 3) * 12, (3 - row) * 12);
            })
            .ToArray();
    }

    /// <summary>
    /// Maps points relative to the preview centre, scaled so the preview width and height each span
    /// 100 units, with Y up. For example, a point 100 px right of centre in a 400 px preview
    /// becomes X = 25.
    /// </summary>
    private IReadOnlyList<CadVector2> CreateShapePath(Rect previewRect)
        => CreateTransientShapePoints()
            .Select(point => new CadVector2(
                (point.X - previewRect.Center.X) * 100 / Math.Max(1, previewRect.Width),
                (previewRect.Center.Y - point.Y) * 100 / Math.Max(1, previewRect.Height)))
            .ToArray();

    /// <summary>
    /// Fewer than two points or Freehand returns a copy of the raw points. Rectangle gives the four
    /// corners in drawing order, and Ellipse gives 48 samples of the ellipse inside the start–end
    /// box. Any other tool gives a strip 4 px wide: start (0,0) and end (10,0) give offset (0,2)
    /// and corners (0,2), (10,2), (10,−2), (0,−2).
    /// </summary>
    private IReadOnlyList<Point> CreateTransientShapePoints()
    {
        if (_transientPoints.Count < 2 || DrawingTool.Equals("Freehand", StringComparison.Ordinal))
        {
            return _transientPoints.ToArray();
        }

        var start = _transientPoints[0];
        var end = _transientPoints[^1];
        if (DrawingTool.Equals("Rectangle", StringComparison.Ordinal))
        {
            return [start, new Point(end.X, start.Y), end, new Point(start.X, end.Y)];
        }

        if (DrawingTool.Equals("Ellipse", StringComparison.Ordinal))
        {
            var centerX = (start.X + end.X) / 2;
            var centerY = (start.Y + end.Y) / 2;
            var radiusX = Math.Abs(end.X - start.X) / 2;
            var radiusY = Math.Abs(end.Y - start.Y) / 2;
            return Enumerable.Range(0, 48)
                .Select(index =>
                {
                    var angle = Math.Tau * index / 48;
                    return new Point(
                        centerX + Math.Cos(angle) * radiusX,
                        centerY + Math.Sin(angle) * radiusY);
                })
                .ToArray();
        }

        Vector delta = end - start;
        // Max(1, …) keeps a zero-length drag from dividing by zero; the strip then collapses to a
        // single point.
        var length = Math.Max(1, delta.Length);
        var offset = new Vector(-delta.Y / length * 2, delta.X / length * 2);
        return [start + offset, end + offset, end - offset, start - offset];
    }

    /// <summary>
    /// Converts the node to model units and checks it against every point of every scene path with
    /// a 0.01 tolerance. Scenes that are not LinkPoints always report false.
    /// </summary>
    private bool IsLinkPointUsed(Point point, Rect previewRect)
    {
        if (Scene is not { Family: "LinkPoints", } scene)
        {
            return false;
        }

        var model = ScreenLinkPoints([point], previewRect)[0];
        return scene.Paths.SelectMany(static path => path.Points).Any(existing =>
            Math.Abs(existing.X - model.X) < 0.01 &&
            Math.Abs(existing.Y - model.Y) < 0.01);
    }

    /// <summary>
    /// Uses the same screen-to-model mapping as CreateLinkPath, without clamping, so a point
    /// outside the grid would give indices outside 0..6. Callers here pass points already snapped.
    /// </summary>
    private static IReadOnlyList<CadVector2> ScreenLinkPoints(IReadOnlyList<Point> points, Rect previewRect)
    {
        var gridSize = Math.Min(previewRect.Width, previewRect.Height) * 0.82;
        var grid = new Rect(previewRect.Center.X - gridSize / 2, previewRect.Center.Y - gridSize / 2, gridSize, gridSize);
        return points.Select(point =>
        {
            var column = checked((int)Math.Round((point.X - grid.X) * 6 / grid.Width));
            var row = checked((int)Math.Round((point.Y - grid.Y) * 6 / grid.Height));
            return new CadVector2((column - 3) * 12, (3 - row) * 12);
        }).ToArray();
    }

    /// <summary>
    /// Rounds to the nearest node and clamps to 0..6, so a press outside the grid snaps to its
    /// edge. For example, a point 50 px into a 246 px grid gives 50·6/246 ≈ 1.22, which is column
    /// 1.
    /// </summary>
    private static Point SnapLinkPoint(Point point, Rect previewRect)
    {
        var gridSize = Math.Min(previewRect.Width, previewRect.Height) * 0.82;
        var grid = new Rect(previewRect.Center.X - gridSize / 2, previewRect.Center.Y - gridSize / 2, gridSize, gridSize);
        var column = Math.Clamp(checked((int)Math.Round((point.X - grid.X) * 6 / grid.Width)), 0, 6);
        var row = Math.Clamp(checked((int)Math.Round((point.Y - grid.Y) * 6 / grid.Height)), 0, 6);
        return new Point(grid.X + grid.Width * column / 6, grid.Y + grid.Height * row / 6);
    }

    /// <summary>
    /// Two nodes are adjacent when they differ by at most one 12-unit cell on each axis, diagonals
    /// included, and are not the same node. The 0.01 allows for floating-point error.
    /// </summary>
    private static bool AreAdjacentLinkPoints(Point left, Point right, Rect previewRect)
    {
        var points = ScreenLinkPoints([left, right], previewRect);
        var columnDistance = Math.Abs(points[0].X - points[1].X);
        var rowDistance = Math.Abs(points[0].Y - points[1].Y);
        return columnDistance <= 12.01 && rowDistance <= 12.01 && columnDistance + rowDistance > 0;
    }

    private static double Distance(Point left, Point right)
    {
        var delta = left - right;
        return Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
    }

    private static (double MinX, double MinY, double MaxX, double MaxY) BoundsOf(IReadOnlyList<TemplatePath> paths)
    {
        // With no points at all, a default box of −50..50 is used.
        var points = paths.SelectMany(static path => path.Points).ToArray();
        return points.Length == 0
            ? (-50, -50, 50, 50)
            : (
                points.Min(point => point.X),
                points.Min(point => point.Y),
                points.Max(point => point.X),
                points.Max(point => point.Y));
    }

    /// <summary>
    /// The inset is 4% of the shorter side on every edge; a 500×300 control gets 12 px.
    /// </summary>
    private static Rect GetPreviewRect(Rect bounds)
    {
        var padding = Math.Min(bounds.Width, bounds.Height) * 0.04;
        return bounds.Deflate(padding);
    }

    /// <summary>
    /// Scales the source uniformly to fit and centres it in the target. For example, 200×100 into
    /// 300×300 scales by 1.5 to 300×150, offset 75 px from the top. A source with a non-positive
    /// dimension gets the whole target.
    /// </summary>
    private static Rect Fit(Size source, Rect target)
    {
        if (source.Width <= 0 || source.Height <= 0)
        {
            return target;
        }

        var scale = Math.Min(target.Width / source.Width, target.Height / source.Height);
        var size = new Size(source.Width * scale, source.Height * scale);
        return new Rect(
            target.Center.X - size.Width / 2,
            target.Center.Y - size.Height / 2,
            size.Width,
            size.Height);
    }
}
