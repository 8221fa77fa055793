/*
 * Describes glyphs that a hand-stamp template resolved or could not resolve, and supplies test
 * fixtures for that template. Fixture overrides are kept in AsyncLocal slots, so concurrent tests
 * in separate async flows do not see each other's values. Each override method returns an
 * IDisposable that puts back the value it replaced, so nested scopes unwind correctly when
 * disposed innermost first. The parameter builders start from preset "P01" and overwrite the
 * outline, inlay and toggle keys, so that only the supplied drawn items vary between fixtures.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

using System.Text;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>One missing/unsupported scalar as the user can reproduce it: the literal
/// text, its U+XXXX code point, and why.</summary>
public sealed record HandStampMissingGlyph(string Scalar, int CodePoint, string Kind)
{
    public static HandStampMissingGlyph Of(string scalar, string kind)
    {
        ArgumentNullException.ThrowIfNull(scalar);
        // Rune.TryGetRuneAt joins a surrogate pair into one scalar, so a two-char emoji yields its
        // full code point. An empty string or a lone leading surrogate yields 0.
        int cp = scalar.Length > 0 && Rune.TryGetRuneAt(scalar, 0, out var rune)
            ? rune.Value : 0;
        return new HandStampMissingGlyph(scalar, cp, kind);
    }

    /// <summary>
    /// "X4" pads to at least four hex digits but does not truncate: 65 gives "U+0041" and 0x1F600
    /// gives "U+1F600".
    /// </summary>
    public string CodePointText => "U+" + CodePoint.ToString("X4",
        System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>A resolved glyph: its scalar, its outline contours, and its horizontal
/// advance.</summary>
public sealed record HandStampGlyph(
    string Scalar,
    IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Contours,
    double Advance);

public static class HandStampTestFixtures
{
    public const double RingTolerance = 0.0001;

    /// <summary>
    /// A null value in any of these slots means no override is active in the current flow, and the
    /// public getters then fall back to their defaults.
    /// </summary>
    private static readonly AsyncLocal<double?> RaiseValue = new();
    private static readonly AsyncLocal<string?> ThrowMessage = new();
    private static readonly AsyncLocal<int?> EdgeBudgetValue = new();

    public static double Raise => RaiseValue.Value ?? 0;
    /// <summary>
    /// Falls back to 60000 when no EdgeBudgetForTests scope is active.
    /// </summary>
    public static int EdgeBudget => EdgeBudgetValue.Value ?? 60000;

    /// <summary>True while any fixture override is active in this async flow.</summary>
    public static bool HasOverride =>
        RaiseValue.Value is not null || ThrowMessage.Value is not null || EdgeBudgetValue.Value is not null;

    public static string Key
    {
        get
        {
            // The edge budget is always included, even at its default, so with no overrides Key is
            // "fx:-|eb:60000". An override of 0.2 produces "fx:raise=" followed by the number as
            // formatted by HandStampGeometryCache.Num.
            var raise = RaiseValue.Value is double value ? "fx:raise=" + HandStampGeometryCache.Num(value) : "fx:-";
            return raise + "|eb:" + EdgeBudget.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public static IDisposable BorderRaise(double raise = 0.2)
    {
        // Rejects zero, negative values, NaN and infinities; the default argument of 0.2 passes.
        if (raise <= 0 || !double.IsFinite(raise))
        {
            throw new ArgumentOutOfRangeException(nameof(raise));
        }
        // Saving the prior value means disposal restores an enclosing scope's override rather than
        // clearing it.
        var before = RaiseValue.Value;
        RaiseValue.Value = raise;
        return new Restore(() => RaiseValue.Value = before);
    }

    public static IDisposable ThrowInEvaluation(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var before = ThrowMessage.Value;
        ThrowMessage.Value = message;
        return new Restore(() => ThrowMessage.Value = before);
    }

    /// <summary>
    /// The budget is not range-checked, unlike the raise.
    /// </summary>
    public static IDisposable EdgeBudgetForTests(int budget)
    {
        var before = EdgeBudgetValue.Value;
        EdgeBudgetValue.Value = budget;
        return new Restore(() => EdgeBudgetValue.Value = before);
    }

    internal static void ThrowIfRequested()
    {
        // Throws only while a ThrowInEvaluation scope is open in this async flow.
        if (ThrowMessage.Value is { } message)
        {
            throw new InvalidOperationException(message);
        }
    }

    public static Dictionary<string, TemplateParameterValue> FixtureX()
        => HandStampTemplateDefinition.CreateFixtureX();

    /// <summary>
    /// An outer ring of radius 10 and a reversed inner ring of radius innerRadius, shifted by dx,
    /// filled even-odd. This gives an annulus, which becomes off-centre when dx is not 0.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> T09(
        double innerRadius = 6,
        double dx = 0,
        string polarity = "pos")
        => T09With(
        [
            CookieCutterItem.Fill(
                "draw/ring",
                "draw",
                [
                    CookieCutterShapes.CircleRing(0, 0, 10, RingTolerance),
                    Reverse(CookieCutterShapes.CircleRing(dx, 0, innerRadius, RingTolerance)),
                ],
                "evenodd"),
        ], polarity);

    /// <summary>
    /// Three concentric rings of radius 10, 6 and 2 under even-odd fill. The result is a band from
    /// 6 to 10 plus a solid disc of radius 2 inside the hole.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> T12(string polarity = "pos")
        => T09With(
        [
            CookieCutterItem.Fill(
                "draw/nest",
                "draw",
                [
                    CookieCutterShapes.CircleRing(0, 0, 10, RingTolerance),
                    Reverse(CookieCutterShapes.CircleRing(0, 0, 6, RingTolerance)),
                    CookieCutterShapes.CircleRing(0, 0, 2, RingTolerance),
                ],
                "evenodd"),
        ], polarity);

    /// <summary>
    /// Two 20×20 squares share the edge x = 0, and the second has its winding reversed. The outline
    /// is widened to 60×40, up from the 40×30 default, to contain them.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> T13Squares()
    {
        var parameters = T09With(
        [
            Square("draw/a", -10, -10, 10, 10),
            Square("draw/b", 0, -10, 20, 10, reverse: true),
        ]);
        parameters["o.W"] = new TemplateNumberValue(60);
        parameters["o.H"] = new TemplateNumberValue(40);
        return parameters;
    }

    /// <summary>
    /// Under nonzero fill, the reversed inner square from -5 to 5 cancels the outer square's
    /// winding, leaving a square hole.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> T13Nested()
        => T09With(
        [
            Square("draw/a", -10, -10, 10, 10),
            Square("draw/c", -5, -5, 5, 5, reverse: true),
        ]);

    public static Dictionary<string, TemplateParameterValue> T09With(
        IEnumerable<CookieCutterItem> items,
        string polarity = "pos")
    {
        ArgumentNullException.ThrowIfNull(items);
        // Every key the fixtures depend on is overwritten below, so only keys not set here still
        // come from the preset.
        var parameters = HandStampTemplateDefinition.CreatePreset("P01");
        parameters["hst.mode"] = new TemplateEnumValue("whole");
        parameters["pol"] = new TemplateEnumValue(polarity);
        parameters["o.src"] = new TemplateEnumValue("lib");
        parameters["o.lib"] = new TemplateTextValue("rrect");
        parameters["o.W"] = new TemplateNumberValue(40);
        parameters["o.H"] = new TemplateNumberValue(30);
        parameters["o.rc"] = new TemplateNumberValue(0);
        parameters["o.rot"] = new TemplateNumberValue(0);
        parameters["k.m"] = new TemplateNumberValue(0);
        parameters["b.on"] = new TemplateBooleanValue(false);
        parameters["k.t"] = new TemplateNumberValue(3);
        parameters["k.h"] = new TemplateNumberValue(1.2);
        parameters["hl.on"] = new TemplateBooleanValue(false);
        parameters["i.on"] = new TemplateBooleanValue(true);
        parameters["i.src"] = new TemplateEnumValue("draw");
        // The items are serialized into a single text parameter that the inlay reads when "i.src"
        // is "draw".
        parameters["i.items"] = new TemplateTextValue(CookieCutterParameterResolver.FormatItems(items));
        parameters["i.dx"] = new TemplateNumberValue(0);
        parameters["i.dy"] = new TemplateNumberValue(0);
        parameters["i.sc"] = new TemplateNumberValue(100);
        parameters["i.rot"] = new TemplateNumberValue(0);
        parameters["t1.on"] = new TemplateBooleanValue(false);
        parameters["t2.on"] = new TemplateBooleanValue(false);
        return parameters;
    }

    private static CookieCutterItem Square(
        string id,
        double x0,
        double y0,
        double x1,
        double y1,
        bool reverse = false)
    {
        // The corners run x0,y0 → x1,y0 → x1,y1 → x0,y1. Reversing this order flips the winding,
        // which is what decides fill under "nonzero".
        IReadOnlyList<CookieCutterPoint> ring = new[]
        {
            new CookieCutterPoint(x0, y0),
            new CookieCutterPoint(x1, y0),
            new CookieCutterPoint(x1, y1),
            new CookieCutterPoint(x0, y1),
        };
        return CookieCutterItem.Fill(id, "draw", [reverse ? Reverse(ring) : ring], "nonzero");
    }

    private static CookieCutterPoint[] Reverse(IReadOnlyList<CookieCutterPoint> ring)
        => ring.Reverse().ToArray();

    /// <summary>
    /// Dispose runs the action every time it is called, so disposing twice writes the saved value a
    /// second time.
    /// </summary>
    private sealed class Restore : IDisposable
    {
        private readonly Action restore;

        public Restore(Action restore)
        {
            this.restore = restore;
        }

        public void Dispose()
        {
            restore();
        }
    }
}
