/*
 * Supplies test-only switches and parameter presets for the bookmark template. Rule, edge budget,
 * member drop and a forced evaluation failure are kept in AsyncLocal slots, so a value set in one
 * async flow is seen by that flow and any tasks it starts, but not by other flows. Each setter
 * returns an IDisposable that writes back the earlier value, so nested scopes must be disposed in
 * reverse order. Mesh changes are handed to BookmarkGeometryCache.MutateForTests. The fixture
 * builders start from a prototype preset and overwrite named entries with booleans, enum picks and
 * numbers, and the R1 and R2 builders also replace the artwork items.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// Compares by value as a record, but Region is a Clipper2 list type, so two glyphs with equal
/// paths in separate lists are not equal.
/// </summary>
public sealed record BookmarkGlyph(string Key, int Index, string Scalar, Paths64 Region);

public static class BookmarkTestFixtures
{
    /// <summary>
    /// A null value means no override in the current flow.
    /// </summary>
    private static readonly AsyncLocal<int?> RuleValue = new();
    private static readonly AsyncLocal<int?> BudgetValue = new();
    private static readonly AsyncLocal<bool> DropValue = new();
    private static readonly AsyncLocal<string?> ThrowMessage = new();

    /// <summary>
    /// True when any of the four local overrides is set or the geometry cache holds its own test
    /// mutation.
    /// </summary>
    public static bool HasOverride => Rule.HasValue || EdgeBudget.HasValue || MemberDropped || ThrowMessage.Value is not null || BookmarkGeometryCache.HasTestOverride;

    public static int? Rule => RuleValue.Value;
    public static int? EdgeBudget => BudgetValue.Value;
    public static bool MemberDropped => DropValue.Value;
    /// <summary>
    /// Covers rule, budget, drop flag and mesh override, but not the throw message; for example,
    /// rule 2 alone gives "fx:2,-,-,-".
    /// </summary>
    public static string Key => $"fx:{Rule?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"},{EdgeBudget?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"},{(MemberDropped ? "drop" : "-")},{(BookmarkGeometryCache.HasTestOverride ? "mesh" : "-")}";

    public static IDisposable UseRule(int rule)
    {
        // The earlier value may be null, and restoring null clears the override; for example,
        // UseRule(1) then UseRule(2) goes back to 1 when the inner scope is disposed.
        int? before = RuleValue.Value;
        RuleValue.Value = rule;
        return new Restore(() => RuleValue.Value = before);
    }

    public static IDisposable DropTriangles(int count = 3)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        return BookmarkGeometryCache.MutateForTests(m =>
        {
            // Each triangle uses three indices; with 30 indices and count 3, keep is 30 − 9 = 21,
            // leaving 7 triangles, and a count too large gives an empty index list.
            int keep = Math.Max(0, m.TriangleIndices.Length - 3 * count);
            return new TorviNia.Core.Models.CadMeshData(m.Vertices.ToArray(), m.TriangleIndices[..keep]);
        });
    }

    public static IDisposable DuplicateBody(double dx = 500)
    {
        return BookmarkGeometryCache.MutateForTests(m =>
        {
            // Copy indices are shifted by the original vertex count, so with 4 vertices triangle
            // (0,1,2) gains a twin (4,5,6) over the shifted vertices.
            int offset = m.Vertices.Length;
            // Each copied vertex moves by dx on X only, keeps its normal and takes default for the
            // third field.
            var vertices = m.Vertices.Concat(m.Vertices.Select(v => new TorviNia.Core.Models.CadMeshVertex(new TorviNia.Core.Models.CadVector3(v.Position.X + dx, v.Position.Y, v.Position.Z), v.Normal, default))).ToArray();
            var triangles = m.TriangleIndices.Concat(m.TriangleIndices.Select(i => i + offset)).ToArray();
            return new TorviNia.Core.Models.CadMeshData(vertices, triangles);
        });
    }

    public static IDisposable UseEdgeBudget(int budget)
    {
        // Zero is accepted and negatives throw.
        ArgumentOutOfRangeException.ThrowIfNegative(budget);
        int? before = BudgetValue.Value;
        BudgetValue.Value = budget;
        return new Restore(() => BudgetValue.Value = before);
    }

    public static IDisposable DropMember()
    {
        bool before = DropValue.Value;
        DropValue.Value = true;
        return new Restore(() => DropValue.Value = before);
    }

    public static IDisposable ThrowInEvaluation(string message)
    {
        // Null is refused because a null slot is what means "do not throw".
        ArgumentNullException.ThrowIfNull(message);
        string? before = ThrowMessage.Value;
        ThrowMessage.Value = message;
        return new Restore(() => ThrowMessage.Value = before);
    }

    internal static void ThrowIfRequested()
    {
        // Does nothing when no message is set in this flow.
        if (ThrowMessage.Value is { } message) throw new InvalidOperationException(message);
    }

    public static Dictionary<string, TemplateParameterValue> FixtureD() => BookmarkTemplateDefinition.CreatePrototypePreset("PD");

    public static Dictionary<string, TemplateParameterValue> FixturePage(string preset, params (string Key, double Value)[] set)
    {
        var values = BookmarkTemplateDefinition.CreatePrototypePreset(preset);
        // The caller's set is applied last and the indexer overwrites, so FixturePage("P01",
        // ("pg.D", 90)) ends with pg.D at 90.
        Use(values, "pg.use", true); Pick(values, "pg.src", "meas");
        Numbers(values,
            ("pg.Gz", 2d), ("pg.zb", 0.4), ("pg.D", 70d), ("pg.E", 70d), ("pg.x0", -50d), ("pg.x1", 50d), ("pg.y0", -10d),
            ("pg.pu", 0.1d), ("pg.pl", 0.1), ("pg.dx", 0));
        Numbers(values, set);
        return values;
    }

    public static Dictionary<string, TemplateParameterValue> FixtureR1(params (string Key, double Value)[] set)
    {
        var values = BookmarkTemplateDefinition.CreatePrototypePreset("P02");
        Pick(values, "k.pol", "pos"); Use(values, "t1.on", false); Use(values, "bd.on", false);
        // Three rectangles: two away from the origin and one small one around it, with y from -0.7
        // to -0.3.
        Art(values, [Rect("a", -6,-4,-5,-3), Rect("b", -0.3,-0.7,0.3,-0.3), Rect("c", 5,3,6,4)]);
        Use(values, "pg.use", true); Pick(values, "pg.src", "meas"); Use(values, "pg.show", true);
        Numbers(values, ("k.h", 0.6), ("pg.x0", -0.5),
            ("pg.x1", 0.5), ("pg.y0", 69.6), ("pg.E", 70), ("pg.Gz", 3.2), ("pg.zb", 0.4), ("pg.pu", 0.1),
            ("pg.pl", 0.1), ("pg.D", 300), ("pg.dx", 0), ("pg.eG", 0), ("pg.ez", 0), ("pg.ed", 0), ("pg.ex", 0), ("mv.g", 2));
        Numbers(values, set); return values;
    }

    public static Dictionary<string, TemplateParameterValue> FixtureR2A()
    {
        // The R2 variants take no caller overrides; each changes only its own enum picks and
        // numbers on top of R2.
        var values = R2("P01"); Pick(values, "t1.dir", "l90"); Pick(values, "k.pol", "neg");
        Numbers(values, ("b.rc", 0), ("b.W", 22), ("b.L", 90), ("b.ts", 1.2), ("k.d", 0.3), ("pg.D", 70), ("pg.Gz", 1.6));
        return values;
    }

    public static Dictionary<string, TemplateParameterValue> FixtureR2B()
    {
        var values = R2("P02"); Pick(values, "q.sh", "rrect"); Pick(values, "t1.dir", "top"); Pick(values, "k.pol", "neg");
        Numbers(values, ("q.rc", 0), ("q.W", 48), ("q.H", 16), ("q.th", 2.4), ("k.d", 0.3), ("pg.D", 90), ("pg.Gz", 2.8));
        return values;
    }

    public static Dictionary<string, TemplateParameterValue> FixtureR2C()
    {
        var values = R2("P01"); Pick(values, "t1.dir", "top"); Pick(values, "k.pol", "pos");
        Numbers(values, ("b.rc", 0), ("k.h", 0.6), ("pg.D", 90), ("pg.Gz", 2.2));
        return values;
    }

    public static Dictionary<string, TemplateParameterValue> FixtureR2D()
    {
        var values = R2("P02"); Pick(values, "t1.dir", "top"); Pick(values, "k.pol", "pos");
        Numbers(values, ("q.rc", 0), ("k.h", 0.6), ("pg.D", 90), ("pg.Gz", 3.4));
        return values;
    }

    private static Dictionary<string, TemplateParameterValue> R2(string preset)
    {
        var values = BookmarkTemplateDefinition.CreatePrototypePreset(preset); Use(values, "t1.on", false); Use(values, "bd.on", false);
        // Replaces the preset artwork with a single 10 by 4 rectangle centred on the origin.
        Art(values, [Rect("contact-rectangle", -5, -2, 5, 2)]); Use(values, "pg.use", true); Pick(values, "pg.src", "meas");
        Numbers(values, ("pg.x0", -50), ("pg.x1", 50), ("pg.y0", -10), ("pg.E", 70), ("pg.zb", 0.4), ("pg.pu", 0.1), ("pg.pl", 0.1), ("pg.dx", 0), ("pg.eG", 0), ("pg.ez", 0), ("pg.ed", 0), ("pg.ex", 0), ("mv.g", 2));
        return values;
    }

    private static string Rect(string id, double x0, double y0, double x1, double y1)
    {
        // Round-trip format with invariant culture writes '.' as the decimal point in any culture,
        // so -0.3 becomes "-0.3".
        static string N(double x) => x.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // Corners go (x0,y0), (x1,y0), (x1,y1), (x0,y1); Rect("a",-6,-4,-5,-3) gives the ring
        // [-6,-4],[-5,-4],[-5,-3],[-6,-3].
        return "{\"id\":\"" + id + "\",\"ns\":\"draw\",\"k\":\"fill\",\"rings\":[[[" + N(x0) + "," + N(y0) + "],[" + N(x1) + "," + N(y0) + "],[" + N(x1) + "," + N(y1) + "],[" + N(x0) + "," + N(y1) + "]]],\"rule\":\"nonzero\"}";
    }

    private static void Art(Dictionary<string, TemplateParameterValue> v, IReadOnlyList<string> items)
    {
        Use(v, "i.on", true);
        Pick(v, "i.src", "draw");
        Numbers(v, ("i.sc", 100), ("i.dx", 0), ("i.dy", 0), ("i.rot", 0));
        // A null parse result throws, and the stored text is the resolver's own formatted output
        // rather than the joined input.
        var parsed = BookmarkParameterResolver.ParseItems("[" + string.Join(",", items) + "]") ?? throw new InvalidOperationException("夹具条目不可读");
        v["i.items"] = new TemplateTextValue(BookmarkParameterResolver.FormatItems(parsed));
    }

    private static void Use(Dictionary<string, TemplateParameterValue> v, string key, bool on) => v[key] = new TemplateBooleanValue(on);
    private static void Pick(Dictionary<string, TemplateParameterValue> v, string key, string value) => v[key] = new TemplateEnumValue(value);
    private static void Numbers(Dictionary<string, TemplateParameterValue> v, params (string Key, double Value)[] set)
    {
        // Later pairs with the same key overwrite earlier ones.
        foreach (var (key, value) in set) v[key] = new TemplateNumberValue(value);
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        /// <summary>
        /// Calls the captured restore action.
        /// </summary>
        public void Dispose() => restore();
    }
}
