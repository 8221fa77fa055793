using System.Collections.ObjectModel;
using System.Text.Json;

namespace TorviNia.Core.Templates;

// A JSON-backed mapping whose keys are held in ordinal order and whose
// serialization is the canonical form, so the two runtimes' convergence
// hashes agree over exactly the same bytes.
//
// .NET cannot make an open JSON mapping structurally immutable, so the map
// is private and every change goes through `With`/`Without`/`MapPoints`,
// each producing a new object. The canonical JSON string is captured once
// and `Equals`/`GetHashCode` go over exactly those bytes.
public abstract class CookieCutterJsonObject : IEquatable<CookieCutterJsonObject>
{
    // Keys held in ordinal order, so iteration matches the canonical
    // serialization.
    private readonly ReadOnlyDictionary<string, JsonElement> fields;

    protected CookieCutterJsonObject(IEnumerable<KeyValuePair<string, JsonElement>> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The ordinal comparer keeps key order culture-independent, matching the ordinal sort in
        // WriteCanonical.
        var sorted = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var (key, value) in source)    // last one wins, like a later JS assignment
        {
            sorted[key] = value;
        }
        fields = new ReadOnlyDictionary<string, JsonElement>(sorted);
        // Json is computed once at construction. This is correct only because fields can never
        // change afterwards.
        Json = CookieCutterJson.Canonical(CookieCutterJson.ObjectOf(sorted));
    }

    // Read-only view; `Has` distinguishes an absent key from one holding
    // explicit JSON null, which `IsNullish` also treats as absent.
    public IReadOnlyDictionary<string, JsonElement> Fields => fields;

    public string Json { get; }

    public bool Has(string name) => fields.ContainsKey(name);

    public JsonElement? Get(string name) => fields.TryGetValue(name, out var value) ? value : null;

    protected Dictionary<string, JsonElement> CopyFields() =>
        new(fields, StringComparer.Ordinal);

    /// <summary>
    /// The type check stops two different subclasses with identical JSON from comparing as equal.
    /// </summary>
    public bool Equals(CookieCutterJsonObject? other)
    {
        // Equal when of the same type with the same canonical bytes.
        return other is not null && other.GetType() == GetType() && other.Json == Json;
    }

    public override bool Equals(object? obj) => obj is CookieCutterJsonObject other && Equals(other);

    /// <summary>
    /// The hash uses the same inputs as Equals (type plus ordinal Json), so equal objects hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(GetType(), StringComparer.Ordinal.GetHashCode(Json));

    // The bare JSON string — convergence material.
    public override string ToString() => Json;
}

// One feature of a template function: a single line or fill subpath.
// Absent text fields read as "" rather than throwing.
public sealed class CookieCutterItem : CookieCutterJsonObject
{
    private CookieCutterItem(IEnumerable<KeyValuePair<string, JsonElement>> source) : base(source)
    {
        Id = CookieCutterJson.ReadText(Get("id")) ?? "";
        Namespace = CookieCutterJson.ReadText(Get("ns")) ?? "";
        Kind = CookieCutterJson.ReadText(Get("k")) ?? "";
        Closed = CookieCutterJson.Truthy(Get("closed"));
        // An absent key reads as empty. A present non-array value also reads as empty, through
        // ReadPoints.
        Points = (Get("pts") is { } p) ? CookieCutterJson.ReadPoints(p) : Array.Empty<CookieCutterPoint>();
        Subs = (Get("subs") is { } s) ? CookieCutterJson.ReadRings(s) : [];
        Rings = (Get("rings") is { } r) ? CookieCutterJson.ReadRings(r) : [];
        Rule = CookieCutterJson.ReadText(Get("rule")) ?? "";
        // A present, non-null width that reads as no number at all becomes NaN.
        Width = CookieCutterJson.ReadNumber(Get("w"));
        // Example: "w": "abc" reads as NaN, while "w": null or a missing "w" stays null, so
        // EffectiveWidth falls back to the global width.
        if (Has("w") && !CookieCutterJson.IsNullish(Get("w")) && Width is null) { Width = double.NaN; }
        RememberedWidth = CookieCutterJson.ReadNumber(Get("lw"));
        RememberedRule = CookieCutterJson.ReadText(Get("fr")) ?? "";
        SourceWidth = CookieCutterJson.ReadNumber(Get("ws"));
        SourceRawWidth = CookieCutterJson.ReadNumber(Get("wRaw"));
        WidthSource = CookieCutterJson.ReadText(Get("wHow")) ?? "";
    }

    public string Id { get; }
    public string Namespace { get; }
    public string Kind { get; }
    public bool IsLine => Kind == "line";
    public bool IsFill => Kind == "fill";
    public bool Closed { get; }
    public IReadOnlyList<CookieCutterPoint> Points { get; }
    public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Subs { get; }
    public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings { get; }
    public string Rule { get; }          // "nonzero" | "evenodd"
    public bool EvenOdd => Rule == "evenodd";

    public double? Width { get; }                // w
    public double? RememberedWidth { get; }      // lw
    public string RememberedRule { get; }        // fr
    public double? SourceWidth { get; }          // ws
    public double? SourceRawWidth { get; }       // wRaw
    public string WidthSource { get; }           // wHow

    // Editor display only: the cutter tool never reads it.
    public string Name
    {
        get
        {
            // The part past the last '/'.
            var parts = (Id ?? "").Split('/');
            // Example: "a/b" gives "b", and "a/" has an empty tail, so it returns "a/".
            var tail = parts[^1];
            // An empty tail falls back to the WHOLE id (which may itself be
            // the empty string).
            return string.IsNullOrEmpty(tail) ? Id : tail;
        }
    }

    // The width the cut really uses: the item's own, else the global one.
    public double EffectiveWidth(double globalWidth) => Width ?? globalWidth;

    // Whether every coordinate is a finite number (true for empty).
    public bool GeometryFinite =>
        Points.Concat(Subs.SelectMany(s => s)).Concat(Rings.SelectMany(r => r))
              .All(p => double.IsFinite(p.X) && double.IsFinite(p.Y));

    // --- Construction -------------------------------------------------------

    public static CookieCutterItem? FromJson(JsonElement element)
    {
        // Only a JSON object makes an item.
        if (element.ValueKind != JsonValueKind.Object) { return null; }

        // Clone so later reads need no parent document.
        return new CookieCutterItem(element.EnumerateObject()
                                           .Select(p => new KeyValuePair<string, JsonElement>(p.Name, p.Value.Clone())));
    }

    public static CookieCutterItem FromFields(IEnumerable<KeyValuePair<string, JsonElement>> fields) =>
        new(fields);

    // A line minted on this side: the width is written even when null, subs
    // only when given. Insertion order is irrelevant (the base class re-keys
    // ordinally).
    public static CookieCutterItem Line(string id, string ns, IEnumerable<CookieCutterPoint> points,
        bool closed, double? width = null, IEnumerable<IEnumerable<CookieCutterPoint>>? subs = null)
    {
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["id"] = CookieCutterJson.Text(id),
            ["ns"] = CookieCutterJson.Text(ns),
            ["k"] = CookieCutterJson.Text("line"),
            ["pts"] = CookieCutterJson.Points(points),
            ["closed"] = CookieCutterJson.Bool(closed),
            ["w"] = CookieCutterJson.Number(width),
        };
        if (subs is not null) { fields["subs"] = CookieCutterJson.Rings(subs); }
        return new CookieCutterItem(fields);
    }

    public static CookieCutterItem Fill(string id, string ns,
        IEnumerable<IEnumerable<CookieCutterPoint>> rings, string rule = "nonzero") =>
        new(new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["id"] = CookieCutterJson.Text(id),
            ["ns"] = CookieCutterJson.Text(ns),
            ["k"] = CookieCutterJson.Text("fill"),
            ["rings"] = CookieCutterJson.Rings(rings),
            ["rule"] = CookieCutterJson.Text(rule),
        });

    // --- Updates ------------------------------------------------------------

    public CookieCutterItem With(string name, JsonElement value)
    {
        // Each update copies the fields and builds a new item, so the original and its cached Json
        // are never changed.
        var next = CopyFields();
        next[name] = value;
        return new CookieCutterItem(next);
    }

    public CookieCutterItem WithNumber(string name, double? value) => With(name, CookieCutterJson.Number(value));

    public CookieCutterItem WithText(string name, string? value) => With(name, CookieCutterJson.Text(value));

    public CookieCutterItem Without(string name)
    {
        var next = CopyFields();
        next.Remove(name);
        return new CookieCutterItem(next);
    }

    // Map every coordinate genuinely present — absent keys stay absent.
    public CookieCutterItem MapPoints(Func<CookieCutterPoint, CookieCutterPoint> map)
    {
        ArgumentNullException.ThrowIfNull(map);
        var next = CopyFields();
        // Points were read through ReadPoints, so unreadable pairs are written back as null pairs.
        // The original malformed content does not round-trip.
        if (Has("pts")) { next["pts"] = CookieCutterJson.Points(Points.Select(map)); }
        if (Has("subs")) { next["subs"] = CookieCutterJson.Rings(Subs.Select(s => s.Select(map))); }
        if (Has("rings")) { next["rings"] = CookieCutterJson.Rings(Rings.Select(r => r.Select(map))); }
        return new CookieCutterItem(next);
    }
}
