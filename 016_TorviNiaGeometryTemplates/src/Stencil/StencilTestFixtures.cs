/*
 * Builds parameter dictionaries for stencil tests and holds scoped overrides that other stencil
 * code can read. The builders start from `Blank`, which loads preset `P01` and overwrites a fixed
 * set of keys. `WithItems`, `WithBridges`, `WithHoles` and the pen helpers then change that same
 * dictionary and return it, so calls chain, and a later call wins on any key that two calls both
 * set. Three `AsyncLocal` slots hold an optional taper, an optional layer split and an optional
 * throw message. `UseTaper`, `UseSplit` and `ThrowInEvaluation` set a slot and return a disposable
 * that puts back the earlier value. `Key`, `LayersOf` and `ThrowIfRequested` read those slots.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using System.Globalization;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>Shared parameter vectors for stencil tests only.</summary>
public static class StencilTestFixtures
{
    /// <summary>
    /// `RingTolerance` is passed to `CircleRing` for the `T04` rings, and `CorridorTolerance` for
    /// the two `T13` circles.
    /// </summary>
    public const double RingTolerance = 0.0001;
    public const double CorridorTolerance = 0.001;

    /// <summary>
    /// Each slot flows with its own async execution context, so an override set in one flow is not
    /// seen by flows that run in parallel. A null value means no override is active.
    /// </summary>
    private static readonly AsyncLocal<StencilTaper?> TaperValue = new();
    private static readonly AsyncLocal<(double Z, bool DropUpper)?> SplitValue = new();
    private static readonly AsyncLocal<string?> ThrowMessage = new();

    /// <summary>
    /// `Dispose` runs the captured closure every time it is called. When nested scopes are disposed
    /// in reverse order, each slot goes back to the value it held before that scope began.
    /// </summary>
    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    /// <summary>
    /// True when any one of the three slots is set, including a pending throw message that `Key`
    /// does not include.
    /// </summary>
    public static bool HasOverride =>
        TaperValue.Value is not null || SplitValue.Value is not null ||
        ThrowMessage.Value is not null;

    public static StencilTaper? Taper => TaperValue.Value;

    /// <summary>
    /// Joins the taper part and an optional split part, and leaves out the throw message. With no
    /// overrides the result is "fx:-". With a split at Z and DropUpper true, "|split=" + Num(Z) +
    /// ",True" is appended, because the invariant culture writes the bool as "True".
    /// </summary>
    public static string Key
    {
        get
        {
            var t = TaperValue.Value;
            var tx = t is null ? "fx:-" :
                "fx:taper=" + StencilGeometryCache.Num(t.Z0) + "," + StencilGeometryCache.Num(t.K);
            var s = SplitValue.Value;
            var sx = s is null ? "" : "|split=" + StencilGeometryCache.Num(s.Value.Z) + "," +
                s.Value.DropUpper.ToString(CultureInfo.InvariantCulture);
            return tx + sx;
        }
    }

    /// <summary>
    /// The earlier value is captured rather than null, so disposing an inner `UseTaper` inside an
    /// outer one restores the outer taper.
    /// </summary>
    public static IDisposable UseTaper(double z0, double k)
    {
        var before = TaperValue.Value;
        TaperValue.Value = new StencilTaper(z0, k);
        return new Restore(() => TaperValue.Value = before);
    }

    public static IDisposable UseSplit(double z, bool dropUpper)
    {
        var before = SplitValue.Value;
        SplitValue.Value = (z, dropUpper);
        return new Restore(() => SplitValue.Value = before);
    }

    /// <summary>
    /// Null is rejected because a null slot already means no throw is requested.
    /// </summary>
    public static IDisposable ThrowInEvaluation(string message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var before = ThrowMessage.Value;
        ThrowMessage.Value = message;
        return new Restore(() => ThrowMessage.Value = before);
    }

    /// <summary>
    /// `model` is checked for null even when no split is active, and the method then returns null.
    /// With a split at Z = 0.6 and DropUpper false, it returns a "lower" layer built from 0 and 0.6
    /// and an "upper" layer built from 0.6 and `model.T`. With DropUpper true, only the lower layer
    /// is returned.
    /// </summary>
    public static IReadOnlyList<StencilPlateLayer>? LayersOf(StencilModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var split = SplitValue.Value;
        if (split is null)
        {
            return null;
        }
        return !split.Value.DropUpper
            ? [new StencilPlateLayer(0, split.Value.Z, model.M, "lower", "body"),
               new StencilPlateLayer(split.Value.Z, model.T, model.M, "upper", "body")]
            : [new StencilPlateLayer(0, split.Value.Z, model.M, "lower", "body")];
    }

    /// <summary>
    /// Throws an `InvalidOperationException` carrying the message when `ThrowInEvaluation` is in
    /// scope, and does nothing otherwise.
    /// </summary>
    internal static void ThrowIfRequested()
    {
        var message = ThrowMessage.Value;
        if (message is not null)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Sets the outer shape to library "rrect" and the inner source to "draw". It turns on only
    /// `i.on`, turns `t1`, `t2`, holes and `pa.use` off, and empties the bridge list. `i.items` is
    /// not set here, so the value from the preset remains until `WithItems` replaces it.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> Blank(double w, double h, double t = 1.2)
    {
        var v = StencilTemplateDefinition.CreatePreset("P01");
        Numbers(v, ("o.W", w), ("o.H", h), ("o.rc", 0), ("o.rot", 0), ("k.t", t),
            ("i.dx", 0), ("i.dy", 0), ("i.sc", 100), ("i.rot", 0));
        v["o.src"] = new TemplateEnumValue("lib");
        v["o.lib"] = new TemplateTextValue("rrect");
        v["i.src"] = new TemplateEnumValue("draw");
        Flags(v, ("t1.on", false), ("t2.on", false), ("i.on", true), ("hole.on", false), ("pa.use", false));
        v["br.items"] = new TemplateTextValue("[]");
        return v;
    }

    /// <summary>
    /// Replaces `i.items` with the serialized items and returns the same instance it was given.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> WithItems(
        Dictionary<string, TemplateParameterValue> v, params CookieCutterItem[] items)
    {
        ArgumentNullException.ThrowIfNull(v);
        v["i.items"] = new TemplateTextValue(StencilParameterResolver.FormatItems(items));
        return v;
    }

    public static Dictionary<string, TemplateParameterValue> WithBridges(
        Dictionary<string, TemplateParameterValue> v, params StencilBridge[] items)
    {
        ArgumentNullException.ThrowIfNull(v);
        v["br.items"] = new TemplateTextValue(StencilParameterResolver.FormatBridges(items));
        return v;
    }

    /// <summary>
    /// Also sets `hole.on` to true, because `Blank` turns it off.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> WithHoles(
        Dictionary<string, TemplateParameterValue> v, params StencilHole[] items)
    {
        ArgumentNullException.ThrowIfNull(v);
        v["hole.on"] = new TemplateBooleanValue(true);
        v["hole.items"] = new TemplateTextValue(StencilParameterResolver.FormatHoles(items));
        return v;
    }

    /// <summary>
    /// A null island gives a bridge with no anchor. Otherwise the anchor points at the island's
    /// "root" with an identity frame. The source is always "user".
    /// </summary>
    public static StencilBridge Bridge(
        string id, double cx, double cy, double angle, double length, double width, string? island) =>
        StencilBridge.Create(id, cx, cy, angle, length, width, "user",
            island is null ? null : new StencilAnchor(island, "root", StencilFrame.Identity));

    /// <summary>Bridge across the drawn ring r0h0 of <see cref="T04"/> (r12 outer, r8 hole).</summary>
    public static StencilBridge T04Bridge(
        double cx = 10, double length = 6, double width = 2, double angle = 0) =>
        Bridge("b1", cx, 0, angle, length, width, "item:draw/ring/r0h0");

    /// <summary>
    /// The inner ring is reversed, so its winding runs opposite to the outer ring. Under "nonzero"
    /// the winding numbers inside radius 8 add up to zero, which leaves a hole there. With no
    /// bridges, `br.items` is an empty list.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> T04(params StencilBridge[] bridges)
    {
        var v = Blank(60, 40, 1.2);
        WithItems(v, CookieCutterItem.Fill("draw/ring", "draw",
        [
            CookieCutterShapes.CircleRing(0, 0, 12, RingTolerance),
            CookieCutterShapes.CircleRing(0, 0, 8, RingTolerance).Reverse().ToArray(),
        ], "nonzero"));
        return WithBridges(v, bridges);
    }

    /// <summary>
    /// Two separate items: square a spans x from -10 to 10 and square b spans 0 to 20 with reversed
    /// winding. They overlap where x runs from 0 to 10.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> T09Squares()
    {
        var v = Blank(60, 40, 1.2);
        return WithItems(v,
            Fill("draw/a", Rect(-10, -10, 10, 10)),
            Fill("draw/b", Rect(0, -10, 20, 10).Reverse().ToArray()));
    }

    /// <summary>
    /// Square b lies entirely inside square a, and its ring is reversed.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> T09Nested()
    {
        var v = Blank(60, 40, 1.2);
        return WithItems(v,
            Fill("draw/a", Rect(-10, -10, 10, 10)),
            Fill("draw/b", Rect(-5, -5, 5, 5).Reverse().ToArray()));
    }

    /// <summary>
    /// Both squares sit in one item with the same winding. Under "evenodd" the inner square is
    /// still a hole, whatever its winding.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> T09Compound()
    {
        var v = Blank(60, 40, 1.2);
        return WithItems(v,
            CookieCutterItem.Fill("draw/c", "draw",
                [Rect(-10, -10, 10, 10), Rect(-5, -5, 5, 5)], "evenodd"));
    }

    /// <summary>
    /// An open line from (-10,0) to (10,0) with width `w`. The path segment runs from (-5,0) to
    /// (5,0) on the slot item. `t` becomes `k.t` through `Blank`.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> Slot(double w, double t = 2)
    {
        var v = WithItems(Blank(60, 30, t),
            CookieCutterItem.Line("draw/slot", "draw",
                [new(-10, 0), new(10, 0)], closed: false, width: w));
        Flags(v, ("pn.use", true), ("pa.use", true), ("pp.use", true));
        Enums(v, ("pn.src", "meas"), ("pn.shape", "round"), ("pn.sh", "none"),
            ("pa.kind", "seg"), ("pp.src", "demo"));
        Numbers(v, ("pn.ed", 0), ("pn.exy", 0), ("pn.ez", 0),
            ("pa.x0", -5), ("pa.y0", 0), ("pa.x1", 5), ("pa.y1", 0),
            ("pp.w", 120), ("pp.d", 90));
        v["pa.tgt"] = new TemplateTextValue("item:draw/slot");
        v["pa.split"] = new TemplateTextValue("");
        return v;
    }

    public static Dictionary<string, TemplateParameterValue> PenT11(
        Dictionary<string, TemplateParameterValue> v)
    {
        ArgumentNullException.ThrowIfNull(v);
        Numbers(v, ("pn.d0", 1), ("pn.lc", 4), ("pn.dc", 5), ("pn.uk", 4));
        return v;
    }

    /// <summary>
    /// Sets `pn.d0` and `pn.dc` both to `diameter` and `pn.lc` to 0. It also overwrites `pn.ed`, so
    /// callers that set it earlier lose that value.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> PenCylinder(
        Dictionary<string, TemplateParameterValue> v, double diameter, double error = 0)
    {
        ArgumentNullException.ThrowIfNull(v);
        Numbers(v, ("pn.d0", diameter), ("pn.lc", 0),
            ("pn.dc", diameter), ("pn.uk", 8), ("pn.ed", error));
        return v;
    }

    /// <summary>
    /// Two circles of radius 5 centred at x = -6 and x = 6 reach x = -1 and x = 1. The corridor
    /// rectangle, which spans x from -1.5 to 1.5, overlaps both. The path runs from centre to
    /// centre, and `PenCylinder` runs last.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> T13()
    {
        var v = WithItems(Blank(40, 24, 1.2),
            CookieCutterItem.Fill("draw/c1", "draw",
                [CookieCutterShapes.CircleRing(-6, 0, 5, CorridorTolerance)], "nonzero"),
            CookieCutterItem.Fill("draw/c2", "draw",
                [CookieCutterShapes.CircleRing(6, 0, 5, CorridorTolerance)], "nonzero"),
            Fill("draw/cor", Rect(-1.5, -0.6, 1.5, 0.6)));
        Flags(v, ("pn.use", true), ("pa.use", true));
        Enums(v, ("pn.src", "meas"), ("pn.sh", "none"), ("pa.kind", "seg"));
        Numbers(v, ("pn.ed", 0), ("pn.exy", 0), ("pn.ez", 0),
            ("pa.x0", -6), ("pa.y0", 0), ("pa.x1", 6), ("pa.y1", 0));
        v["pa.tgt"] = new TemplateTextValue("item:draw/c1");
        v["pa.split"] = new TemplateTextValue("");
        PenCylinder(v, diameter: 2);
        return v;
    }

    /// <summary>
    /// Inner drawing is off and `i.items` is emptied. All values for the "ob" keys come from
    /// measurement.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> T21()
    {
        var v = Blank(20, 20, 1.2);
        Flags(v, ("i.on", false), ("ob.use", true),
            ("ob.w.set", true), ("ob.h.set", true), ("ob.d.set", true));
        v["i.items"] = new TemplateTextValue("[]");
        v["ob.src"] = new TemplateEnumValue("meas");
        Numbers(v, ("ob.x", 0), ("ob.y", 0), ("ob.z", 0.6), ("ob.w", 1),
            ("ob.h", 1), ("ob.d", 0.2), ("ob.ex", 0), ("ob.ey", 0), ("ob.ez", 0.35));
        return v;
    }

    /// <summary>
    /// The six points trace a 20×20 square with its lower-left quadrant cut away. `PenCylinder`
    /// runs last, so `pn.ed` ends at 0.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> Elbow(
        double x0, double y0, double x1, double y1, double d)
    {
        var v = WithItems(Blank(40, 40, 1.2),
            Fill("draw/elbow", [new(-10, 0), new(0, 0), new(0, -10),
                new(10, -10), new(10, 10), new(-10, 10)]));
        Flags(v, ("pn.use", true), ("pa.use", true), ("pp.use", true));
        Enums(v, ("pn.src", "meas"), ("pn.shape", "round"), ("pn.sh", "none"),
            ("pa.kind", "seg"), ("pp.src", "demo"));
        Numbers(v, ("pn.ed", 0), ("pn.exy", 0), ("pn.ez", 0),
            ("pa.x0", x0), ("pa.y0", y0), ("pa.x1", x1), ("pa.y1", y1),
            ("pp.w", 120), ("pp.d", 90));
        v["pa.tgt"] = new TemplateTextValue("item:draw/elbow");
        v["pa.split"] = new TemplateTextValue("");
        return PenCylinder(v, diameter: d);
    }

    /// <summary>
    /// Slot width 3 and a cylinder of diameter 2 come first. `pn.sh` then changes from "none" to
    /// "known", and `ez` and `exy` overwrite the zeros set by `Slot`.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> Shoulder(
        double start, double diameter, double ez = 0, double exy = 0)
    {
        var v = PenCylinder(Slot(3, 1.2), 2);
        v["pn.sh"] = new TemplateEnumValue("known");
        Numbers(v, ("pn.us", start), ("pn.dsh", diameter), ("pn.ez", ez), ("pn.exy", exy));
        return v;
    }

    /// <summary>
    /// `approach` is written to both `mv.app` and `mv.lift`, and these Numbers overwrite the pen
    /// values that `Slot` set.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> Cone(
        double ed = 0, double exy = 0, double ez = 0, double approach = 3, double dc = 4)
    {
        var v = Slot(3, 1.2);
        Numbers(v, ("pn.d0", 2), ("pn.lc", 1), ("pn.dc", dc), ("pn.uk", 8),
            ("pn.ed", ed), ("pn.exy", exy), ("pn.ez", ez),
            ("mv.app", approach), ("mv.lift", approach));
        return v;
    }

    /// <summary>
    /// With x0 &lt; x1 and y0 &lt; y1 the corners run counter-clockwise in a y-up frame, and
    /// `Reverse` turns them clockwise.
    /// </summary>
    private static IReadOnlyList<CookieCutterPoint> Rect(double x0, double y0, double x1, double y1) =>
        [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];

    private static CookieCutterItem Fill(string id, IReadOnlyList<CookieCutterPoint> ring) =>
        CookieCutterItem.Fill(id, "draw", [ring], "nonzero");

    /// <summary>
    /// The indexer adds or replaces, so a repeated name keeps the last pair and never throws.
    /// </summary>
    private static void Numbers(
        Dictionary<string, TemplateParameterValue> v, params (string Name, double N)[] pairs)
    {
        foreach (var (name, n) in pairs)
        {
            v[name] = new TemplateNumberValue(n);
        }
    }

    private static void Flags(
        Dictionary<string, TemplateParameterValue> v, params (string Name, bool On)[] pairs)
    {
        foreach (var (name, on) in pairs)
        {
            v[name] = new TemplateBooleanValue(on);
        }
    }

    private static void Enums(
        Dictionary<string, TemplateParameterValue> v, params (string Name, string L)[] pairs)
    {
        foreach (var (name, label) in pairs)
        {
            v[name] = new TemplateEnumValue(label);
        }
    }
}
