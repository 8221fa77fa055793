using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Clipper2Lib;

using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>One CNC pass of one solid part. <paramref name="Region"/> is roots at <paramref name="Z0"/>, scanned
/// with <paramref name="Step"/> while cutting a step (negative for a single level);
/// <see cref="Kind"/> says what the matter is.</summary>
public sealed record HandStampLayer(HandStampLayerKind Kind, int Step, double Z0, double Z1, Paths64 Region)
{
    /// <summary>Whether the layer belongs to the handle.</summary>
    public bool IsHandle => Kind is HandStampLayerKind.HandleGrip or HandStampLayerKind.HandleTransition
        or HandStampLayerKind.HandleRoot or HandStampLayerKind.HandleCone or HandStampLayerKind.HandleFlange
        or HandStampLayerKind.HandleStud;
}

/// <summary>Every input the layer set owns: the outer boundary, the contact geometry, the fixture border, whether
/// the part is negative, the body dimensions and the fixture raise. The key carries
/// <see cref="HandStampGeometryCache.GeoKey"/> — coordinates alone would let a different contact or border
/// geometry collide.</summary>
public sealed record HandStampLayerInput(Paths64 Outer, Paths64 Contact, Paths64 Border, bool Negative,
    HandStampBodySpec Body, double Raise = 0d)
{
    public string Key => string.Join("|", "layers",
        HandStampGeometryCache.GeoKey(Outer), HandStampGeometryCache.GeoKey(Contact),
        Raise > 0d ? HandStampGeometryCache.GeoKey(Border) : "-",
        Negative ? "n" : "p",
        HandStampGeometryCache.Num(Body.T), HandStampGeometryCache.Num(Body.H),
        Body.HandleOn ? "h" : "nh",
        Body.HandleOn ? string.Join(",",
            new[] { Body.HandleHeight, Body.RootDiameter, Body.GripDiameter, Body.HandleX, Body.HandleY }
            .Select(HandStampGeometryCache.Num)) : "-",
        HandStampGeometryCache.Num(Raise),
        8.ToString(CultureInfo.InvariantCulture),
        JointKey(Body));

    /// <summary>Only what the joint changes — nothing for a welded body.</summary>
    public static string JointKey(HandStampBodySpec body)
    {
        ArgumentNullException.ThrowIfNull(body);
        return body.Joined
            ? "j:" + string.Join(",", new[] { body.FlangeDiameter, body.FlangeThickness, body.ThreadClearance }
                .Select(HandStampGeometryCache.Num)) + ":" + HandStampTemplateDefinition.Thread.Token
            : "w";
    }
}

/// <summary>The whole solid, from three loops plus the variables. Every clip comes from the same finite circles,
/// so coincident faces corefine.</summary>
public static class HandStampLayers
{
    /// <summary>Chord tolerance for every synthetic circle: the handle, the narrowing steps, the root, the hole and
    /// the chamfer share it, so coincident circular rings corefine.</summary>
    public const double DiscTolerance = 0.01;

    /// <summary>The whole layer set of the solid, memoised by the input's key.</summary>
    public static IReadOnlyList<HandStampLayer> Build(HandStampLayerInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return Cache.Get(input.Key, () => BuildCore(input));
    }

    /// <summary>The same cut work as <see cref="Build"/>, partitioned by part: the body — blank and holes — and the
    /// handle, each memoised under a key that extends the input's own key. Welded bodies have no separate
    /// members.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<HandStampLayer>> Members(HandStampLayerInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A welded body returns the combined layer set under "body" alone, which means callers
        // must not expect a "handle" entry.
        if (!input.Body.Joined)
            return new Dictionary<string, IReadOnlyList<HandStampLayer>>(StringComparer.Ordinal)
            { ["body"] = Build(input) };
        // Both member keys extend the whole input key, so changing any body field also rebuilds
        // the handle member even though it does not use those fields.
        return new Dictionary<string, IReadOnlyList<HandStampLayer>>(StringComparer.Ordinal)
        {
            ["body"] = MemberCache.Get(input.Key + "|body", () => FaceBlockCore(input)),
            ["handle"] = MemberCache.Get(input.Key + "|handle", () => HandleMemberCore(input.Body)),
        };
    }

    /// <summary>The handle's layers in its own coordinates: no height, no horizontal offset, the default thread
    /// clearance. Memoised, so it is evaluated once across every recipe that only changes the body.</summary>
    public static IReadOnlyList<HandStampLayer> HandleLocal(HandStampBodySpec body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Zeroing T and the offsets and fixing the clearance puts every body with the same handle
        // dimensions on one cache key, which is why those fields are left out of the key below.
        var local = body with
        {
            T = 0d, HandleX = 0d, HandleY = 0d,
            ThreadClearance = HandStampTemplateDefinition.FieldDefault("hl.cr"),
        };
        var key = "handle-local|" + string.Join(",", new[]
            { local.HandleHeight, local.RootDiameter, local.GripDiameter, local.FlangeDiameter, local.FlangeThickness }
            .Select(HandStampGeometryCache.Num)) + "|" + HandStampTemplateDefinition.Thread.Token
            + "|" + 8.ToString(CultureInfo.InvariantCulture);
        return MemberCache.Get(key, () => HandleMemberCore(local));
    }

    /// <summary>The body alone: the chamfer steps, the hole, the base, and the work face and fixture raise where
    /// present.</summary>
    private static IReadOnlyList<HandStampLayer> FaceBlockCore(HandStampLayerInput input)
    {
        var b = input.Body;
        var height = b.H;
        var outer = Mirror(input.Outer);
        var center = b.MirroredCenter;
        var layers = new List<HandStampLayer>();
        // One disc per chamfer step, each at the Z the conical surface actually attains there — the surface is not
        // a ring at a level, so a level's disc is not at its required diameter anywhere.
        for (var j = 0; j < HandStampBodySpec.ChamferSteps; j++)
            layers.Add(new HandStampLayer(HandStampLayerKind.BaseHoleChamfer, j,
                b.ChamferBoundary(j), b.ChamferBoundary(j + 1),
                CookieCutterPlanar.Difference(outer, Disc(center, b.ChamferRadiusAt(j)))));
        // The hole starts where the last chamfer step ends and runs down to the base, so chamfer,
        // hole and base stack without gaps or overlaps.
        layers.Add(new HandStampLayer(HandStampLayerKind.BaseHole, -1, b.ChamferZ.Item2, b.HoleZ.Item2,
            CookieCutterPlanar.Difference(outer, Disc(center, b.HoleRadius))));
        layers.Add(new HandStampLayer(HandStampLayerKind.Base, -1, b.HoleZ.Item2, 0d, outer));
        if (input.Contact.Count > 0)
            layers.Add(new HandStampLayer(HandStampLayerKind.WorkFace, -1, 0d, height, Mirror(input.Contact)));
        if (input.Raise > 0d && input.Border.Count > 0)
            layers.Add(new HandStampLayer(HandStampLayerKind.FixtureRaise, -1, height, height + input.Raise, Mirror(input.Border)));
        return layers.AsReadOnly();
    }

    /// <summary>The handle alone: its layers, the stud at its neck, and nothing of the body.</summary>
    private static IReadOnlyList<HandStampLayer> HandleMemberCore(HandStampBodySpec body)
        => new List<HandStampLayer>(Handle(body))
        {
            new(HandStampLayerKind.HandleStud, -1, body.StudZ.Item1, body.StudZ.Item2,
                Disc(body.MirroredCenter, HandStampBodySpec.StudRadius)),
        }.AsReadOnly();

    private static IReadOnlyList<HandStampLayer> BuildCore(HandStampLayerInput input)
    {
        var b = input.Body;
        var height = b.H;
        var layers = new List<HandStampLayer>();

        if (b.HandleOn)
            layers.AddRange(Handle(b));

        // The base runs up to the handle's root end, so here the base is not cut by a hole or
        // chamfer, unlike the joined body's base.
        layers.Add(new HandStampLayer(HandStampLayerKind.Base, -1, b.RootZ.Item2, 0d, Mirror(input.Outer)));

        if (input.Contact.Count > 0)
            layers.Add(new HandStampLayer(HandStampLayerKind.WorkFace, -1, 0d, height, Mirror(input.Contact)));

        if (input.Raise > 0d && input.Border.Count > 0)
            layers.Add(new HandStampLayer(HandStampLayerKind.FixtureRaise, -1, height, height + input.Raise, Mirror(input.Border)));

        return layers.AsReadOnly();
    }

    /// <summary>The handle at the part's coordinates: the grip cylinder, one disc per flare segment, the root, and —
    /// for a joined body — the retaining cone and its flange.</summary>
    public static IReadOnlyList<HandStampLayer> Handle(HandStampBodySpec body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // This count must match the 8 written into the input key and the handle-local key; if it
        // changes, those keys must change too, or cached layer sets from the old count are served.
        var segments = 8;
        var center = body.MirroredCenter;
        var rootRadius = body.RootRadius;
        var gripRadius = body.GripRadius;
        var bounds = new double[segments + 1];
        for (var i = 0; i <= segments; i++) bounds[i] = body.FlareBoundary(i);
        var layers = new List<HandStampLayer>(segments + 2)
        {
            new(HandStampLayerKind.HandleGrip, -1, body.GripZ.Item1, bounds[0], Disc(center, gripRadius)),
        };
        for (var s = 0; s < segments; s++)
        {
            // Each flare disc takes the radius at its segment's midpoint.
            layers.Add(new HandStampLayer(HandStampLayerKind.HandleTransition, s,
                bounds[s], bounds[s + 1],
                Disc(center, gripRadius + (rootRadius - gripRadius) * (s + 0.5) / segments)));
        }

        if (!body.Joined)
        {
            layers.Add(new HandStampLayer(HandStampLayerKind.HandleRoot, -1, bounds[segments], body.RootZ.Item2,
                Disc(center, rootRadius)));
            return layers;
        }

        // Cone steps from the root down to the flange, with a root disc above the cone's first step.
        var steps = body.ConeSteps;
        // With cone steps the root stops where the first cone step starts, and step 0 is never
        // emitted as its own cone disc, so the root disc covers it. With no cone steps the root
        // runs straight down to the flange.
        var rootZ = steps > 0 ? body.ConeBoundary(1) : body.FlangeZ.Item1;
        // The root disc is skipped when it would have zero or negative height, which happens when
        // the cone or flange starts at or above the end of the flare.
        if (rootZ > bounds[segments])
            layers.Add(new HandStampLayer(HandStampLayerKind.HandleRoot, -1, bounds[segments], rootZ,
                Disc(center, rootRadius)));
        for (var s = 1; s < steps; s++)
            layers.Add(new HandStampLayer(HandStampLayerKind.HandleCone, s,
                body.ConeBoundary(s), body.ConeBoundary(s + 1), Disc(center, body.ConeRadius(s))));
        layers.Add(new HandStampLayer(HandStampLayerKind.HandleFlange, -1, body.FlangeZ.Item1, body.RootZ.Item2,
            Disc(center, body.FlangeRadius)));
        return layers;
    }

    /// <summary>A disc of the given radius as a region: one circle ring at <see cref="DiscTolerance"/>.</summary>
    public static Paths64 Disc(CookieCutterPoint center, double radius)
        => CookieCutterPlanar.Region(
            [CookieCutterShapes.CircleRing(center.X, center.Y, radius, DiscTolerance)], FillRule.NonZero);

    /// <summary>X-mirrored region; point order is reversed so that the planar loops keep their orientation after
    /// reflection.</summary>
    public static Paths64 Mirror(Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        var mirrored = new Paths64(region.Count);
        foreach (var path in region)
        {
            var loop = new Path64(path.Count);
            // Walking the points backwards undoes the orientation flip of negating X, so a
            // counter-clockwise outer loop stays counter-clockwise and holes stay clockwise.
            for (var index = path.Count - 1; index >= 0; index--)
                loop.Add(new Point64(-path[index].X, path[index].Y));
            mirrored.Add(loop);
        }
        return mirrored;
    }

    /// <summary>The layer's structural part — <c>grip</c>, <c>flare</c>, … — independent of what the <i>other</i>
    /// part contributed, so extending one part's layer set does not rename the other's.</summary>
    public static string PartKey(HandStampLayerKind kind) => kind switch
    {
        HandStampLayerKind.HandleGrip => "grip",
        HandStampLayerKind.HandleTransition => "flare",
        HandStampLayerKind.HandleRoot => "root",
        HandStampLayerKind.Base => "base",
        HandStampLayerKind.WorkFace => "work",
        HandStampLayerKind.HandleCone => "cone",
        HandStampLayerKind.HandleFlange => "flange",
        HandStampLayerKind.HandleStud => "stud",
        HandStampLayerKind.BaseHole => "hole",
        HandStampLayerKind.BaseHoleChamfer => "chamfer",
        _ => "raise",
    };

    /// <summary>Name of a layer, from its part key, its step and whether it belongs to the negative twin.</summary>
    public static string Name(HandStampLayer layer, bool negative)
    {
        ArgumentNullException.ThrowIfNull(layer);
        // Single-level layers carry step -1, which is clamped to 0 so they are named like the
        // first step.
        return HandStampParameterResolver.PartName(PartKey(layer.Kind), Math.Max(0, layer.Step), negative);
    }

    public static string Key(IReadOnlyList<HandStampLayer> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        // Every layer adds its part, step, both heights and region geometry, so two sets share a
        // key only when all of these agree.
        return string.Join("§", layers.Select(l => PartKey(l.Kind) + l.Step.ToString(CultureInfo.InvariantCulture)
            + ":" + HandStampGeometryCache.Num(l.Z0) + ":" + HandStampGeometryCache.Num(l.Z1) + ":"
            + HandStampGeometryCache.GeoKey(l.Region)));
    }

    /// <summary>Bounded, thread-safe. The limit is counted in entries; the oldest are evicted first.</summary>
    private sealed class Bounded
    {
        private readonly int _limit;
        private readonly ConcurrentDictionary<string, IReadOnlyList<HandStampLayer>> _map;
        private readonly ConcurrentQueue<string> _order;

        public Bounded(int limit)
        {
            _limit = limit;
            _map = new(StringComparer.Ordinal);
            _order = new();
        }

        public IReadOnlyList<HandStampLayer> Get(string key, Func<IReadOnlyList<HandStampLayer>> make)
        {
            if (_map.TryGetValue(key, out var found))
                return found;
            // The factory runs outside any lock, so two threads missing the same key both build
            // the layers; only one result is stored.
            var made = make();
            if (_map.TryAdd(key, made))
            {
                _order.Enqueue(key);
                // Eviction follows insertion order, not use, so a key that is hit often still
                // leaves after 128 newer keys. Under concurrent adds the count can briefly exceed
                // the limit until a later add trims it.
                while (_map.Count > _limit && _order.TryDequeue(out var oldest))
                    _map.TryRemove(oldest, out _);
                return made;
            }
            // Another thread inserted the same key first, so its value is returned and both
            // callers share one instance; this thread's result is only returned if that entry was
            // already evicted.
            return _map.TryGetValue(key, out var raced) ? raced : made;
        }

        public void Clear()
        {
            // The map is cleared before the queue, so an add racing with Clear can leave a stale
            // key in the queue; dequeuing it later removes nothing.
            _map.Clear();
            while (_order.TryDequeue(out _)) { }
        }
    }

    private static readonly Bounded Cache = new(128);
    private static readonly Bounded MemberCache = new(128);

    /// <summary>Drops every memoised layer set — blocks and members.</summary>
    public static void ClearCache()
    {
        Cache.Clear();
        MemberCache.Clear();
    }
}
