/*
 * Validates and summarizes a printer bed outline that is entered as text. The text is a JSON array
 * of "XxY" strings. Every change to PointsText runs ValidateShape, which calls TryValidateCore.
 * That call fills the parsed points and an error key, and the read-only IsShapeValid,
 * ValidationMessage and SummaryText properties plus the :error pseudo-class are derived from them.
 * Localized text is built from the stored key and points, so RefreshLocalizedText can rebuild it
 * without parsing again. The template's edit and done buttons only toggle IsEditorOpen. The static
 * TryValidate gives other controls the same rules with a resolved error message.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class PpBedShapeEditor : TemplatedControl
{
    /// <summary>
    /// Binds two-way by default, so edits made through the template's input flow back to the bound
    /// source.
    /// </summary>
    public static readonly StyledProperty<string> PointsTextProperty =
        AvaloniaProperty.Register<PpBedShapeEditor, string>(nameof(PointsText), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
    public static readonly StyledProperty<string> InputAutomationIdProperty =
        AvaloniaProperty.Register<PpBedShapeEditor, string>(nameof(InputAutomationId));
    public static readonly StyledProperty<bool> IsEditorOpenProperty =
        AvaloniaProperty.Register<PpBedShapeEditor, bool>(nameof(IsEditorOpen));
    /// <summary>
    /// The next three are direct, read-only properties whose private setters raise change
    /// notifications through SetAndRaise; only ValidateShape and RefreshLocalizedText assign them.
    /// </summary>
    public static readonly DirectProperty<PpBedShapeEditor, string> ValidationMessageProperty =
        AvaloniaProperty.RegisterDirect<PpBedShapeEditor, string>(nameof(ValidationMessage), editor => editor.ValidationMessage);
    public static readonly DirectProperty<PpBedShapeEditor, bool> IsShapeValidProperty =
        AvaloniaProperty.RegisterDirect<PpBedShapeEditor, bool>(nameof(IsShapeValid), editor => editor.IsShapeValid);
    public static readonly DirectProperty<PpBedShapeEditor, string> SummaryTextProperty =
        AvaloniaProperty.RegisterDirect<PpBedShapeEditor, string>(nameof(SummaryText), editor => editor.SummaryText);

    private string _validationMessage = string.Empty;
    private string _summaryText = string.Empty;
    /// <summary>
    /// Holds the resource key of the last error, not its text, so the message can be resolved again
    /// in another language; it is empty when the shape is valid.
    /// </summary>
    private string _validationKey = string.Empty;
    /// <summary>
    /// Points from the last successful validation; CreateSummary reads them only while IsShapeValid
    /// is true.
    /// </summary>
    private IReadOnlyList<Point> _validatedPoints = Array.Empty<Point>();
    private bool _isShapeValid;
    private Button? _editButton;
    private Button? _doneButton;
    private readonly ControlLanguageSubscription _language;
    private IDesktopLocalizationService Texts => _language.Texts;

    static PpBedShapeEditor()
    {
        // Registered once per class, so every instance revalidates on each PointsText change,
        // including changes that arrive through a binding.
        PointsTextProperty.Changed.AddClassHandler<PpBedShapeEditor>((editor, _) => editor.ValidateShape());
    }

    public PpBedShapeEditor()
    {
        // RefreshLocalizedText is handed to the subscription as its callback, which rebuilds the
        // texts from the stored key and points.
        _language = new ControlLanguageSubscription(this, RefreshLocalizedText);
        // Runs once here so the derived properties and the pseudo-class match the initial
        // PointsText before any change is raised.
        ValidateShape();
    }

    public string PointsText
    {
        get => GetValue(PointsTextProperty);
        set => SetValue(PointsTextProperty, value);
    }

    public string InputAutomationId
    {
        get => GetValue(InputAutomationIdProperty);
        set => SetValue(InputAutomationIdProperty, value);
    }

    public bool IsEditorOpen
    {
        get => GetValue(IsEditorOpenProperty);
        set => SetValue(IsEditorOpenProperty, value);
    }

    public string ValidationMessage
    {
        get => _validationMessage;
        private set => SetAndRaise(ValidationMessageProperty, ref _validationMessage, value);
    }

    public bool IsShapeValid
    {
        get => _isShapeValid;
        private set => SetAndRaise(IsShapeValidProperty, ref _isShapeValid, value);
    }

    public string SummaryText
    {
        get => _summaryText;
        private set => SetAndRaise(SummaryTextProperty, ref _summaryText, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // Handlers are detached from the previous template's buttons first, so a reapplied
        // template neither keeps the old buttons alive nor leaves two handlers attached.
        if (_editButton is not null)
            _editButton.Click -= EditButtonOnClick;
        if (_doneButton is not null)
            _doneButton.Click -= DoneButtonOnClick;

        base.OnApplyTemplate(e);
        _editButton = e.NameScope.Find<Button>("PART_EditButton");
        _doneButton = e.NameScope.Find<Button>("PART_DoneButton");

        if (_editButton is not null)
            _editButton.Click += EditButtonOnClick;
        if (_doneButton is not null)
            _doneButton.Click += DoneButtonOnClick;
    }

    /// <summary>
    /// Gives the same rules as the editor to callers without an instance; the error key is looked
    /// up in the texts that ResolveTexts returns, and an empty key gives an empty message.
    /// </summary>
    public static bool TryValidate(string? value, out IReadOnlyList<Point> points, out string error)
    {
        var valid = TryValidateCore(value, out points, out var key);
        error = key.Length == 0 ? string.Empty : ControlLanguageSubscription.ResolveTexts()[key];
        return valid;
    }

    /// <summary>
    /// Accepts 3 to 16 points, each within ±2000 on both axes, whose edges do not cross and whose
    /// polygon encloses area; the first failing rule sets its key and stops, and points stays empty
    /// on any failure.
    /// </summary>
    private static bool TryValidateCore(string? value, out IReadOnlyList<Point> points, out string error)
    {
        points = Array.Empty<Point>();
        error = string.Empty;
        try
        {
            // A null value becomes an empty string, which fails to parse and ends in the
            // BedError.Json branch below.
            using var document = JsonDocument.Parse(value ?? string.Empty);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                error = "BedError.Array";
                return false;
            }

            var parsed = new List<Point>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                // A non-string item yields no parts and fails the count check; "220x220" splits
                // into "220" and "220" and becomes (220, 220), while "1x2x3" gives three parts and
                // is rejected.
                var parts = (item.ValueKind == JsonValueKind.String ? item.GetString() : null)?.Split('x', 'X')
                            ?? Array.Empty<string>();
                if (parts.Length != 2 ||
                    !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
                    !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
                    !double.IsFinite(x) || !double.IsFinite(y) ||
                    Math.Abs(x) > 2000 || Math.Abs(y) > 2000)
                {
                    error = "BedError.Point";
                    return false;
                }
                parsed.Add(new Point(x, y));
            }

            // Checked after every point has parsed, so a list with a bad item reports
            // BedError.Point even when its length is also out of range.
            if (parsed.Count is < 3 or > 16)
            {
                error = "BedError.Count";
                return false;
            }

            // Compares each edge (first to first+1, wrapping at the end) with every later edge,
            // for n·(n−1)/2 pairs at most.
            for (var first = 0; first < parsed.Count; first++)
            {
                var a = parsed[first];
                var b = parsed[(first + 1) % parsed.Count];
                for (var second = first + 1; second < parsed.Count; second++)
                {
                    // Edges that share a vertex are skipped: the next edge, and for first = 0 the
                    // closing edge (n−1 back to 0); with 4 points, edge 0 is tested only against
                    // edge 2.
                    if (second == first || second == (first + 1) % parsed.Count ||
                        (second + 1) % parsed.Count == first)
                        continue;
                    var c = parsed[second];
                    var d = parsed[(second + 1) % parsed.Count];
                    if (!SegmentsIntersect(a, b, c, d)) continue;
                    error = "BedError.Intersection";
                    return false;
                }
            }

            // Shoelace sum, which is twice the signed area; for (0,0),(100,0),(100,100),(0,100) it
            // gives 0 + 10000 + 10000 + 0 = 20000, meaning an area of 10000.
            var doubledArea = 0.0;
            for (var i = 0; i < parsed.Count; i++)
            {
                var a = parsed[i];
                var b = parsed[(i + 1) % parsed.Count];
                doubledArea += a.X * b.Y - b.X * a.Y;
            }
            // Taking the absolute value accepts either winding; only shapes with collinear or
            // almost-collinear points fall below the limit.
            if (Math.Abs(doubledArea) < 0.01)
            {
                error = "BedError.Area";
                return false;
            }

            points = parsed;
            return true;
        }
        catch (JsonException)
        {
            error = "BedError.Json";
            return false;
        }
    }

    private void ValidateShape()
    {
        // The out arguments write straight into the fields, so the points and key are updated
        // before RefreshLocalizedText reads them.
        IsShapeValid = TryValidateCore(PointsText, out _validatedPoints, out _validationKey);
        RefreshLocalizedText();
        // Lets the template style the invalid state without binding to IsShapeValid.
        PseudoClasses.Set(":error", !IsShapeValid);
    }

    private void RefreshLocalizedText()
    {
        ValidationMessage = _validationKey.Length == 0 ? string.Empty : Texts[_validationKey];
        SummaryText = IsShapeValid ? CreateSummary(_validatedPoints) : Texts["BedShape.Invalid"];
    }

    private void EditButtonOnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        IsEditorOpen = true;
    }

    private void DoneButtonOnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        IsEditorOpen = false;
    }

    /// <summary>
    /// Width and depth are the extents of the bounding box; for the square above both are 100. Any
    /// 4-point shape is labeled a rectangle whatever its angles, and the caller guarantees at least
    /// 3 points, so Max and Min have values.
    /// </summary>
    private string CreateSummary(IReadOnlyList<Point> points)
    {
        var width = points.Max(point => point.X) - points.Min(point => point.X);
        var depth = points.Max(point => point.Y) - points.Min(point => point.Y);
        var kind = points.Count == 4 ? Texts["BedShape.Rectangle"] : Texts["BedShape.Polygon"];
        return Texts.Format("BedShape.Summary", kind, width, depth, points.Count);
    }

    /// <summary>
    /// Uses the signs of cross products: both pairs must lie strictly on opposite sides, so
    /// segments that only touch or are collinear and overlapping are not reported as crossing.
    /// </summary>
    private static bool SegmentsIntersect(Point a, Point b, Point c, Point d)
    {
        double Cross(Point p, Point q, Point r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        var o1 = Cross(a, b, c);
        var o2 = Cross(a, b, d);
        var o3 = Cross(c, d, a);
        var o4 = Cross(c, d, b);
        return o1 * o2 < 0 && o3 * o4 < 0;
    }
}
