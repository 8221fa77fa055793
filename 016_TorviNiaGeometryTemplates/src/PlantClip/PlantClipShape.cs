/*
 * Builds and holds a clip's 2D cross-section for styles S01 and S02; any other style string takes
 * the S03 branch. The section is built twice, as Clipper paths in Regions (from polygon boolean
 * operations) and as exact CSG expressions in Ideal (from disk and rectangle primitives). Build
 * reads template variables through a lookup function and branches on style to compose the body and
 * closure roles, slot cuts, stop intervals and web thicknesses. It then unions every role's CSG
 * into IdealFull and IdealBand. Later queries split the height B into full and band zones and
 * return the base or band geometry for each, and Rings caches the converted planar regions.
 */
using Clipper2Lib;

using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PlantClip;

public sealed class PlantClipShape
{
    public required string Style { get; init; }

    public required string Mode { get; init; }

    /// <summary>Body pot diameter Dc, cylindrical lateral, mm.</summary>
    public double Dc { get; init; }

    /// <summary>Closure diameter Dp.</summary>
    public double Dp { get; init; }

    public double Rc => Dc / 2;

    public double Rp => Dp / 2;

    /// <summary>End-to-end length P.</summary>
    public double P { get; init; }

    /// <summary>Height B.</summary>
    public double B { get; init; }

    /// <summary>Window W; (B-W)/2 from each end.</summary>
    public double W { get; init; }

    /// <summary>
    /// ZA and ZB centre the window band in the height, e.g. B=20 and W=8 give ZA=6 and ZB=14.
    /// </summary>
    public double ZA => (B - W) / 2;

    public double ZB => (B + W) / 2;

    /// <summary>Lip T (Ro=Rc+T, Rpo=Rp+T).</summary>
    public double? T { get; init; }

    /// <summary>
    /// Null whenever T is null, which Build does for S03.
    /// </summary>
    public double? Ro => T is { } t ? Rc + t : null;

    /// <summary>
    /// Only S02 gets a stake-side outer radius; S01 has T but still yields null here.
    /// </summary>
    public double? Rpo => Style == "S02" && T is { } t ? Rp + t : null;

    /// <summary>Cant K.</summary>
    public double K { get; init; }

    /// <summary>Rib width Kw.</summary>
    public double Kw { get; init; }

    /// <summary>Slot width H = s.H.</summary>
    public double? H { get; init; }

    /// <summary>Slot residue Res = s.res.</summary>
    public double? Res { get; init; }

    /// <summary>Window mode.</summary>
    public bool Window { get; init; }

    /// <summary>NoStop: depth of the stop cut-outs (test fixture only).</summary>
    public double NoStop { get; init; }

    /// <summary>h.</summary>
    public double Hh { get; init; }

    /// <summary>S01: Xe = P - Rp.</summary>
    public double Xe { get; init; }

    /// <summary>S01: XcEnd, where the outer circle meets the ear edge.</summary>
    public double XcEnd { get; init; }

    /// <summary>S01: XcIn, where the cavity circle meets the ear edge.</summary>
    public double XcIn { get; init; }

    /// <summary>Bridge width.</summary>
    public double Wb { get; init; }

    /// <summary>S02: lig.</summary>
    public double Lig { get; init; }

    /// <summary>S03: hs.</summary>
    public double Hs { get; init; }

    /// <summary>S03: ex.</summary>
    public double EndMargin { get; init; }

    /// <summary>S03: left end X.</summary>
    public double XL { get; init; }

    /// <summary>S03: right end X.</summary>
    public double XR { get; init; }

    /// <summary>Vertex R of the cavity polygon whose apothem is Dc/2 or Dp/2.</summary>
    public double Rcv => Rc / Math.Cos(Math.PI / CavitySegments);

    /// <summary>
    /// The polygon circumscribes the circle so its flat sides sit at the nominal radius, e.g. Rp=10
    /// with 96 segments gives about 10.0054.
    /// </summary>
    public double Rpv => Rp / Math.Cos(Math.PI / CavitySegments);

    /// <summary>Rib rectangle (K&gt;0).</summary>
    public (double X0, double X1, double Z0, double Z1)? Rib { get; init; }

    public required IReadOnlyList<PlantClipSlot> Slots { get; init; }

    public required IReadOnlyList<PlantClipStop> Stops { get; init; }

    public required IReadOnlyList<PlantClipWeb> Webs { get; init; }

    public (double X0, double X1, double Z0, double Z1)? WindowRect { get; init; }

    public IReadOnlyList<string> Members => PlantClipTemplateDefinition.Members(Style);

    /// <summary>Role -> (base, band). band is valid only when there is a layering difference (otherwise null).</summary>
    public required IReadOnlyDictionary<string, (Paths64 Base, Paths64? Band)> Regions { get; init; }

    /// <summary>The same, in CSG form.</summary>
    public required IReadOnlyDictionary<string, (PlantClipCsg Base, PlantClipCsg? Band)> Ideal { get; init; }

    public required PlantClipCsg IdealFull { get; init; }

    public PlantClipCsg? IdealBand { get; init; }

    /// <summary>
    /// An unknown role gives false instead of throwing.
    /// </summary>
    public bool Layered(string role) => Regions.TryGetValue(role, out var r) && r.Band is not null;

    public bool AnyLayered => Members.Any(Layered);

    /// <summary>Z zones of one role: (0,ZA), [ZA,ZB), [ZB,B).</summary>
    public IReadOnlyList<PlantClipLayer> Layers(string role) =>
        Layered(role)
            ? [new(0, ZA, "full"), new(ZA, ZB, "band"), new(ZB, B, "full")]
            : [new(0, B, "full")];

    /// <summary>Layer zones over all roles: (0,ZA),[ZA,ZB),[ZB,B).</summary>
    public IReadOnlyList<PlantClipLayer> Zones => AnyLayered
        ? [new(0, ZA, "full"), new(ZA, ZB, "band"), new(ZB, B, "full")]
        : [new(0, B, "full")];

    /// <summary>
    /// Uses open bounds, so a z exactly at ZA or ZB counts as full.
    /// </summary>
    public string ZoneAt(double z) => AnyLayered && z > ZA && z < ZB ? "band" : "full";

    /// <summary>
    /// Looks the role up with the indexer, so an unknown role throws; a band request for a role
    /// without a band falls back to Base.
    /// </summary>
    public PlantClipCsg IdealOf(string role, string zone) =>
        zone == "band" && Ideal[role].Band is { } b ? b : Ideal[role].Base;

    /// <summary>
    /// IdealBand is null when no role is layered, so band requests then get IdealFull.
    /// </summary>
    public PlantClipCsg IdealAt(string zone) =>
        zone == "band" && IdealBand is not null ? IdealBand : IdealFull;

    public Paths64 RegionOf(string role, string zone) =>
        zone == "band" && Regions[role].Band is not null ? Regions[role].Band! : Regions[role].Base;

    /// <summary>
    /// Keyed by role and zone joined as "role|zone", compared ordinally.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, IReadOnlyList<PlanterRegion>> _rings =
        new(StringComparer.Ordinal);

    /// <summary>Cached planar regions of one (role, zone).</summary>
    public IReadOnlyList<PlanterRegion> Rings(string role, string zone)
    {
        var key = role + "|" + zone;
        // The conversion runs while holding the lock, so concurrent callers get one shared list
        // per key.
        lock (_rings)
        {
            if (!_rings.TryGetValue(key, out var r))
            {
                // Computed on first request only; later calls return the same cached list.
                _rings[key] = r = PlantClipPlanar.ToRegions(RegionOf(role, zone));
            }
            return r;
        }
    }

    /// <summary>Discrete max deviation = max{r}·(Kc⁻¹-1).</summary>
    public double DiscreteDeviation
    {
        get
        {
            // k is about 0.000535, so Rc=20 gives a deviation near 0.0107 mm; a null Ro or Rpo
            // enters as 0.
            double k = 1 / Math.Cos(Math.PI / 96) - 1;
            return new[] { Rc, Rp, Ro ?? 0, Rpo ?? 0 }.Max(r => r * k);
        }
    }

    /// <summary>
    /// Build overwrites this with its own segment count.
    /// </summary>
    public int CavitySegments { get; init; } = 96;

    /// <summary>Builds the shape from the template variables.</summary>
    public static PlantClipShape Build(string style, string mode, double dc, double dp, Func<string, double> n,
        bool window, PlantClipTestFixture? fixture)
    {
        var Rc = dc / 2; var Rp = dp / 2; var P = n("c.P"); var B = n("c.b"); var W = n("s.W");
        // Half-planes are rectangles reaching 1000 out, so they act as half-planes only for
        // geometry inside that range.
        const double pad = 1000;
        // S03 reads neither c.t nor c.k, so the lookup is never called for those keys.
        double? lipT = style == "S03" ? null : n("c.t");
        double cantK = style == "S03" ? 0 : n("c.k");
        // c.kw is read only when there is a cant.
        double kw = cantK > 0 ? n("c.kw") : 0;
        // S02 has no slots, so s.H and s.res stay null and are not looked up.
        double? H = style == "S02" ? null : n("s.H");
        double? res = style == "S02" ? null : n("s.res");
        // The window band exists only for S02, whatever the caller passes.
        bool win = style == "S02" && window;
        // fixture.NoStop is the exception (0 normally); fixture is only for testing.
        double noStop = fixture is { NoStop: > 0 } f ? f.NoStop : 0;
        const int KN = 96;
        // Vertex radii of the cavity polygons.
        double rcv = Rc / Math.Cos(Math.PI / KN), rpv = Rp / Math.Cos(Math.PI / KN);
        var cavPlant = PlantClipPlanar.Cavity(0, 0, Rc);
        var cavStake = PlantClipPlanar.Cavity(P, 0, Rp);
        (double X0, double X1, double Z0, double Z1)? winRect =
            cantK > 0 ? (-kw / 2, kw / 2, Rc - cantK, Rc + (lipT ?? 0) / 2) : null;
        // Radius grows by 0.001 so the rib piece overlaps the wall rather than meeting it exactly
        // along the cavity edge.
        var cavPlantLip = PlantClipPlanar.Cavity(0, 0, Rc + 0.001);
        var halfPlane = PlanterPlanar.Rect(-pad, -pad, pad, 0);
        var halfPlaneUp = PlanterPlanar.Rect(-pad, 0, pad, pad);
        // Primitive terms (exact CSG part).
        var iC1 = PlantClipPrimitive.Disk(0, 0, Rc);
        var iC2 = PlantClipPrimitive.Disk(P, 0, Rp);
        // PlantClipPrimitive.Rect takes (x0, x1, z0, z1), while PlanterPlanar.Rect takes (x0, z0,
        // x1, z1); compare with the half-planes above.
        var iHd = PlantClipPrimitive.Rect(-pad, pad, -pad, 0);
        var iHu = PlantClipPrimitive.Rect(-pad, pad, 0, pad);
        // The rib spans Kw around x=0 and rises from Rc-K to Rc+T/2, e.g. Rc=15, K=2, T=3 give z
        // 13 to 16.5.
        var iRib = winRect is { } wr ? PlantClipPrimitive.Rect(wr.X0, wr.X1, wr.Z0, wr.Z1) : null;
        var regions = new Dictionary<string, (Paths64, Paths64?)>(StringComparer.Ordinal);
        var ideal = new Dictionary<string, (PlantClipCsg, PlantClipCsg?)>(StringComparer.Ordinal);
        List<PlantClipSlot> slots = [];
        List<PlantClipStop> stops = [];
        List<PlantClipWeb> webs = [];
        // Style-specific values stay 0 for styles that do not set them.
        double Hh = 0, Xe = 0, XcEnd = 0, XcIn = 0, Wb = 0, Lig = 0, Hs = 0, ex = 0, XL = 0, XR = 0;

        (double X0, double X1, double Z0, double Z1)? windowRect = null;
        if (style == "S01")
        {
            Hh = n("c.eh") / 2;
            Xe = P - Rp;
            // Dout is used as a radius: the cavity radius plus the lip.
            double Dout = Rc + lipT!.Value;
            var outer = PlantClipPlanar.Outer(0, 0, Dout);
            // Slot B's near edge lies res beyond the lip, e.g. Rc=15, t=3, res=2, H=4 put its
            // centre at 22; slot A sits the same way inside Xe.
            slots = new() { new("B", "hold", Rc + lipT.Value + res!.Value + H!.Value / 2), new("A", "stake", Xe - res.Value - H.Value / 2) };
            // x where the outer circle crosses the ear edge z=Hh, e.g. Dout=18 and Hh=6 give about
            // 16.97; Max clamps to 0 when Hh exceeds the radius.
            XcEnd = Math.Sqrt(Math.Max(0, Dout * Dout - Hh * Hh));
            XcIn = Math.Sqrt(Math.Max(0, Rc * Rc - Hh * Hh));
            var earSl = PlanterPlanar.Rect(0, -Hh, Xe, Hh);
            // Stop cut-outs exist only when a fixture asks for them.
            var eyel = (noStop > 0)
                ? new List<(double, double)>[] { PlanterPlanar.Rect(-Dout - 1, -noStop, -rcv + 1, 0), PlanterPlanar.Rect(0, Hh - noStop, XcEnd + 1, Hh) }
                : Array.Empty<List<(double, double)>>();
            // Lower half of the outer disk joined to the ear strip from x=0 to Xe.
            var solidRegion = PlantClipPlanar.Union(PlantClipPlanar.Intersect(outer, halfPlane), earSl);
            var body = PlantClipPlanar.Diff(solidRegion, [cavPlant, .. eyel]);
            // Cuts reach 1 beyond both ear edges so they pass fully through.
            var slotCuts = slots.Select(sl => PlanterPlanar.Rect(sl.X - H!.Value / 2, -Hh - 1, sl.X + H!.Value / 2, Hh + 1)).ToArray();
            var bodySlot = PlantClipPlanar.Diff(body, slotCuts);
            // The upper wall loses everything right of x=0 below Hh, which keeps the ear out of
            // the closure.
            var wallHigh = PlantClipPlanar.Diff(PlantClipPlanar.Intersect(outer, halfPlaneUp),
                [PlanterPlanar.Rect(0, -pad, pad, Hh), cavPlant]);
            if (winRect is { } wr1)
            {
                wallHigh = PlantClipPlanar.Union(wallHigh,
                    PlantClipPlanar.Intersect(PlanterPlanar.Rect(wr1.X0, wr1.Z0, wr1.X1, wr1.Z1), cavPlantLip));
            }
            // The band zone uses the slotted body.
            regions["body"] = (body, bodySlot);
            regions["closure"] = (wallHigh, null);
            var sRHs = PlantClipPrimitive.Disk(0, 0, Dout);
            var earPr = PlantClipPrimitive.Rect(0, Xe, -Hh, Hh);
            // The stop and slot cuts are axis-aligned rectangles, so their bounding rectangles
            // reproduce them exactly as primitives.
            var eylP = eyel.Select(BoundingRect).ToArray();
            var slotP = slotCuts.Select(BoundingRect).ToArray();
            // Each term pairs primitives mirroring the planar Intersect with those mirroring the
            // Diff.
            var Hc = new List<PlantClipTerm> { new([sRHs, iHu], [PlantClipPrimitive.Rect(0, pad, -pad, Hh), iC1]) };
            if (iRib is not null)
            {
                Hc.Add(new([iRib, iC1], Array.Empty<PlantClipPrimitive>()));
            }
            // The planar Union-then-Diff becomes two terms that each subtract the cavity, stops
            // and given slots.
            PlantClipCsg BodyCsg(PlantClipPrimitive[] sl) => new(
            [
                new PlantClipTerm([sRHs, iHd], [iC1, .. eylP, .. sl]),
                new PlantClipTerm([earPr], [iC1, .. eylP, .. sl]),
            ]);
            ideal["body"] = (BodyCsg(Array.Empty<PlantClipPrimitive>()), BodyCsg(slotP));
            ideal["closure"] = (new PlantClipCsg(Hc), null);
            // Left stop lies at z=0 across the lip, outside the cavity; right stop lies at the ear
            // edge between the cavity and outer crossings.
            stops =
            [
                new("L", 0, -Dout, -Rc),
                new("R", Hh, XcIn, XcEnd),
            ];
            // Wall thicknesses around the slots, e.g. slot B at 22 with H=4 and Rc=15 leaves a 5
            // mm cav web, which equals t+res.
            webs =
            [
                new("cav", slots[0].X - H.Value / 2 - Rc, "res"),
                new("AB", slots[1].X - slots[0].X - H.Value, "web"),
                new("pad", Xe - slots[1].X - H.Value / 2, "res"),
            ];
        }
        else if (style == "S02")
        {
            // Outer radii of the plant end and the stake end.
            double Re = Rc + lipT!.Value, Rg = Rp + lipT.Value;
            Wb = n("c.wb");
            var oB = PlantClipPlanar.Outer(0, 0, Re);
            var oS = PlantClipPlanar.Outer(P, 0, Rg);
            var ear = PlanterPlanar.Rect(0, -Wb / 2, P, Wb / 2);
            // Covers everything right of x=P, 2 beyond the stake's outer circle; in the window
            // band it removes that half.
            var halfOut = PlanterPlanar.Rect(P, -Rg - 2, P + Rg + 2, Rg + 2);
            // Records the same box in (X0, X1, Z0, Z1) order.
            windowRect = (P, P + Rg + 2, -Rg - 2, Rg + 2);
            var eylCav = (noStop > 0)
                ? new List<(double, double)>[]
                {
                    PlanterPlanar.Rect(-Re - 1, -noStop, -rcv + 1, 0),
                    PlanterPlanar.Rect(rcv - 1, -noStop, P - rpv + 1, 0),
                    PlanterPlanar.Rect(P + rpv - 1, -noStop, P + Rg + 1, 0),
                }
                : Array.Empty<List<(double, double)>>();
            // Both halves come from one outer outline so body and closure share edges at z=0.
            var unionBounds = PlantClipPlanar.UnionAll([oB, oS, ear]);
            var solidRegion = PlantClipPlanar.Intersect(unionBounds, halfPlane);
            var wallHigh = PlantClipPlanar.Intersect(unionBounds, halfPlaneUp);
            var body = PlantClipPlanar.Diff(solidRegion, [cavPlant, cavStake, .. eylCav]);
            var closure = PlantClipPlanar.Diff(wallHigh, [cavPlant, cavStake]);
            if (winRect is { } wrS)
            {
                closure = PlantClipPlanar.Union(closure,
                    PlantClipPlanar.Intersect(PlanterPlanar.Rect(wrS.X0, wrS.Z0, wrS.X1, wrS.Z1), cavPlantLip));
            }
            // Band versions exist only in window mode; otherwise these roles are not layered.
            regions["body"] = (body, win ? PlantClipPlanar.Diff(body, [halfOut]) : null);
            regions["closure"] = (closure, win ? PlantClipPlanar.Diff(closure, [halfOut]) : null);
            var sB = PlantClipPrimitive.Disk(0, 0, Re);
            var sS = PlantClipPrimitive.Disk(P, 0, Rg);
            var ebr = PlantClipPrimitive.Rect(0, P, -Wb / 2, Wb / 2);
            var eylP = eylCav.Select(BoundingRect).ToArray();
            var ons = BoundingRect(halfOut);
            // One term per outer primitive, which distributes the union across the shared
            // subtractions.
            PlantClipCsg CsgS(PlantClipPrimitive[] wn) => new(new[] { sB, sS, ebr }.Select(p => new PlantClipTerm([p, iHd],
                [iC1, iC2, .. eylP, .. wn])));
            PlantClipCsg CsgSClosure(PlantClipPrimitive[] wn)
            {
                var hc = new[] { sB, sS, ebr }.Select(p => new PlantClipTerm([p, iHu], [iC1, iC2, .. wn])).ToList();
                if (iRib is not null)
                {
                    // The rib term subtracts only the window cut, not the cavities.
                    hc.Add(new PlantClipTerm([iRib, iC1], wn));
                }
                return new PlantClipCsg(hc);
            }
            ideal["body"] = (CsgS(Array.Empty<PlantClipPrimitive>()), win ? CsgS([ons]) : null);
            ideal["closure"] = (CsgSClosure(Array.Empty<PlantClipPrimitive>()), win ? CsgSClosure([ons]) : null);
            // Material between the two cavities, e.g. P=40, Rc=15, Rp=10 give 15.
            Lig = P - Rc - Rp;
            stops =
            [
                new("L", 0, -Re, -Rc),
                new("M", 0, Rc, P - Rp),
                new("R", 0, P + Rp, P + Rg),
            ];
            webs = [new("lig", Lig, "lig")];
        }
        else // S03
        {
            Hs = n("c.hs");
            ex = n("c.ex");
            // Ends extend ex past each cavity's outer edge.
            XL = -Rc - ex;
            XR = P + Rp + ex;
            slots =
            [
                new("P", "plant", Rc + res!.Value + H!.Value / 2),
                new("S", "stake", P - Rp - res.Value - H.Value / 2),
            ];
            // Underside section: floor at -Hs, top at z=0, minus both cavities.
            var underwall = PlantClipPlanar.Path(PlanterPlanar.Rect(XL, -Hs, XR, 0));
            // Floor block from -Hs to 0 with both cavities removed.
            var body = PlantClipPlanar.Diff(underwall, [cavPlant, cavStake]);
            // Cuts run from below the floor to z=1 so they clear both faces.
            var slotCuts = slots.Select(sl => PlanterPlanar.Rect(sl.X - H!.Value / 2, -Hs - 1, sl.X + H!.Value / 2, 1)).ToArray();
            regions["body"] = (body, PlantClipPlanar.Diff(body, slotCuts));
            var sUnder = PlantClipPrimitive.Rect(XL, XR, -Hs, 0);
            var slotP = slotCuts.Select(BoundingRect).ToArray();
            ideal["body"] = (new PlantClipCsg([new PlantClipTerm([sUnder], [iC1, iC2])]),
                new PlantClipCsg([new PlantClipTerm([sUnder], [iC1, iC2, .. slotP])]));
            // botP and botS are floor thicknesses under each cavity, e.g. Hs=20 and Rc=15 leave 5.
            webs =
            [
                new("cav", slots[0].X - H.Value / 2 - Rc, "res"),
                new("PS", slots[1].X - slots[0].X - H.Value, "web"),
                new("stk", P - Rp - slots[1].X - H.Value / 2, "res"),
                new("botP", Hs - Rc, "floor"),
                new("botS", Hs - Rp, "floor"),
                new("notch", P - Rc - Rp, "lig"),
            ];
        }
        // Aggregated ideal over all roles.
        var roles = ideal.Keys.ToArray();
        // Union of every role's base expression.
        var aggB = PlantClipCsg.Union(roles.Select(r => ideal[r].Item1).ToArray());
        // Built only if some role has a band; roles without one contribute their base.
        var aggL = roles.Any(r => ideal[r].Item2 is not null)
            ? PlantClipCsg.Union(roles.Select(r => ideal[r].Item2 ?? ideal[r].Item1).ToArray())
            : null;
        // Regions and Ideal are copied into new ordinal dictionaries.
        return new PlantClipShape
        {
            Style = style,
            Mode = mode,
            Dc = dc,
            Dp = dp,
            P = P,
            B = B,
            W = W,
            T = lipT,
            K = cantK,
            Kw = kw,
            H = H,
            Res = res,
            Window = win,
            NoStop = noStop,
            Hh = Hh,
            Xe = Xe,
            XcEnd = XcEnd,
            XcIn = XcIn,
            Wb = Wb,
            Lig = Lig,
            Hs = Hs,
            EndMargin = ex,
            XL = XL,
            XR = XR,
            Rib = winRect,
            CavitySegments = KN,
            Slots = slots,
            Stops = stops,
            Webs = webs,
            WindowRect = windowRect,
            Regions = regions.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal),
            Ideal = ideal.ToDictionary(x => x.Key, x => (x.Value.Item1, x.Value.Item2), StringComparer.Ordinal),
            IdealFull = aggB,
            IdealBand = aggL,
        };
    }

    /// <summary>
    /// Bounding box of the polygon as a rectangle primitive; an empty polygon makes Min throw.
    /// </summary>
    internal static PlantClipPrimitive BoundingRect(IReadOnlyList<(double, double)> poly)
    {
        return PlantClipPrimitive.Rect(poly.Min(q => q.Item1), poly.Max(q => q.Item1),
            poly.Min(q => q.Item2), poly.Max(q => q.Item2));
    }
}
