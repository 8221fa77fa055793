/*
 * Works out how the inked layers of a stamp meet a paper sheet and an optional box obstacle over a
 * range of travel, and turns the result into issue codes. Prepare converts layers into U ranges
 * measured from the face height and sorts them. The private BoxRelation classifies each layer in
 * XY against nominal, error-grown, error-shrunk and cover rectangles, and in Z against the box. It
 * collects Hit, Poss, Touch and PTouch intervals per part in an Accumulator. Compute runs this for
 * the paper through PaperRelation and for the obstacle, and Conclude ranks the rows into one
 * verdict. Evaluate caches Compute's results under a key built from every input field, and Issues
 * reads a finished result without recomputing geometry.
 */
using TorviNia.Geometry.Templates.CookieCutter;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>HandStamp 下段机械关系。涂墨层以 u=FaceHeight−Z 计量。</summary>
public static class HandStampRelations
{
    /// <summary>纸张半厚（模型单位）。</summary>
    public const double PaperHalfThickness = 25.0;
    private const double Tol = 1e-12;          // 区间切分与相邻区间判定的局部容差
    private const double InterfaceTol = 1e-09; // 相邻层界面重合判定容差（模型单位）

    /// <summary>
    /// The field is static, so cached results are shared by every Evaluate call in the process and
    /// stay until ClearCache runs. A result is reused only when Key produces an equal key.
    /// </summary>
    private static readonly CookieCutterLruCache<HandStampRelationResult> Cache = new(32);

    /// <summary>Clear the bounded relation cache.</summary>
    public static void ClearCache() => Cache.Clear();

    /// <summary>gap±error 区间相对零的关系。</summary>
    public static HandStampGapClass GapClass(double gap, double error)
    {
        const double tol = 1e-7;
        // The checks run in order, so a band wholly above zero wins first. For example, gap 0.5
        // with error 0.5 gives lo 0 and hi 1, which is PossibleTouch. Gap 0 with error 0.2 gives
        // lo −0.2 and hi 0.2, which is Unconfirmed.
        var lo = gap - error;
        var hi = gap + error;
        if (lo > tol) return HandStampGapClass.Separated;
        if (hi < -tol) return HandStampGapClass.Penetrating;
        // Touch needs both ends within tol of zero, which means gap ≈ 0 and error ≈ 0. Any wider
        // band that straddles zero falls through to the last line.
        if (Math.Abs(lo) <= tol && Math.Abs(hi) <= tol) return HandStampGapClass.Touch;
        return lo >= -tol ? HandStampGapClass.PossibleTouch : HandStampGapClass.Unconfirmed;
    }

    /// <summary>h 是否包含 j（端点开/闭一并比较）。</summary>
    public static bool Contains(CookieCutterInterval h, CookieCutterInterval j) =>
        (h.Lo < j.Lo - Tol || (Math.Abs(h.Lo - j.Lo) <= Tol && (h.LoClosed || !j.LoClosed))) &&
        (h.Hi > j.Hi + Tol || (Math.Abs(h.Hi - j.Hi) <= Tol && (h.HiClosed || !j.HiClosed)));

    /// <summary>按 AlignX/AlignY 镜像平移后的层使用域。</summary>
    public static Paths64 UseRegion(HandStampLayer layer, double alignX, double alignY)
    {
        ArgumentNullException.ThrowIfNull(layer);
        // Non-finite alignments count as 0. They are quantized with CookieCutterPlanar.Q so they
        // can be combined with the integer coordinates of Region.
        var ax = CookieCutterPlanar.Q(Finite(alignX));
        var ay = CookieCutterPlanar.Q(Finite(alignY));
        var p = new Paths64(layer.Region.Count);
        foreach (var path in layer.Region)
        {
            var o = new Path64(path.Count);
            // Each point becomes (ax − x, y + ay), a mirror in X plus a shift. A mirror reverses
            // winding, so vertices are emitted in reverse order to keep each path's orientation.
            // Rect.ToLayer applies the inverse mapping to query rectangles.
            for (var i = path.Count - 1; i >= 0; i--) o.Add(new Point64(ax - path[i].X, path[i].Y + ay));
            p.Add(o);
        }
        return p;
    }

    /// <summary>盒体相对各涂墨层沿加工行程的关系：Hit/Poss/Touch/PTouch 区间及参与构件。
    /// (zBase, travel) 为加工基准与行程。</summary>
    public static HandStampBoxRelation BoxRelation(
        IReadOnlyList<HandStampLayer> layers,
        double faceHeight,
        bool negative,
        double alignX,
        double alignY,
        double zBase,
        double travel,
        HandStampBox box,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(box);
        // Layers are prepared again on every call, with no caching. Alignments go through Finite,
        // while zBase and travel are passed on as given.
        return BoxRelation(Prepare(layers, faceHeight, negative),
            Finite(alignX), Finite(alignY), zBase, travel, box, cancellationToken);
    }

    /// <summary>Evaluate or reuse the cached relation result. Layers, face height, contact, paper,
    /// obstacle and process inputs form the cache key.</summary>
    public static HandStampRelationResult Evaluate(
        HandStampRelationInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Layers);
        ArgumentNullException.ThrowIfNull(input.Paper);
        ArgumentNullException.ThrowIfNull(input.Obstacle);
        ArgumentNullException.ThrowIfNull(input.Process);
        var key = Key(input);
        // The lookup happens before Compute, so a cache hit skips all geometry work and never
        // checks the cancellation token.
        if (Cache.TryGet(key, out var cached)) return cached;
        var result = Compute(input, cancellationToken);
        Cache.Set(key, result);
        return result;
    }

    /// <summary>Issue list derived from a computed relation result; geometry is not recomputed.</summary>
    public static IReadOnlyList<HandStampRelationIssue> Issues(HandStampRelationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var issues = new List<HandStampRelationIssue>();
        var noParts = Array.Empty<HandStampPart>();
        var paper = result.Paper;
        // Paper issues come first and are chosen by paper.State: Off, Unknown, or the known-paper
        // checks below.
        if (paper.State == HandStampReferenceScope.Off)
            issues.Add(new HandStampRelationIssue("paperOff", null, HandStampRelationObject.Paper, noParts));
        else if (paper.State == HandStampReferenceScope.Unknown)
        {
            // Unknown paper caused only by missing process input adds no paper issue. An invalid
            // value adds paperUnk.
            if (paper.Why.GetValueOrDefault() != HandStampUnknownWhy.ProcessInput)
                issues.Add(new HandStampRelationIssue("paperUnk", null, HandStampRelationObject.Paper, noParts));
        }
        else
        {
            // The material checks form one chain. A Hit anywhere on the paper row masks the
            // contact verdicts, and a null Row counts as no Hit. noContact needs both a Separated
            // material verdict and FaceOver.
            if (paper.Row?.Hit.Count > 0)
                issues.Add(new HandStampRelationIssue("pressThrough", "mv.d1",
                    HandStampRelationObject.Paper, paper.HitWho));
            else if (paper.Material == HandStampGapClass.Unconfirmed)
                issues.Add(new HandStampRelationIssue("contactUnconf", "pp.ez",
                    HandStampRelationObject.Paper, paper.MaterialWho));
            else if (paper.Material == HandStampGapClass.PossibleTouch)
                issues.Add(new HandStampRelationIssue("contactPoss", "pp.ez",
                    HandStampRelationObject.Paper, paper.MaterialWho));
            else if (paper.Material == HandStampGapClass.Separated && paper.FaceOver)
                issues.Add(new HandStampRelationIssue("noContact", "mv.d1", HandStampRelationObject.Paper, noParts));
            // Coverage is checked apart from the material chain, so one paper can yield both a
            // contact issue and a coverage issue.
            if (paper.Coverage is HandStampPaperCoverage.None or HandStampPaperCoverage.Off)
                issues.Add(new HandStampRelationIssue("notOnPaper", "mv.x",
                    HandStampRelationObject.Paper, paper.MaterialWho));
            else
            {
                if (paper.Coverage == HandStampPaperCoverage.Partial)
                    issues.Add(new HandStampRelationIssue("paperPartial", "pp.w", HandStampRelationObject.Paper, noParts));
                else if (paper.Coverage == HandStampPaperCoverage.Edge)
                    issues.Add(new HandStampRelationIssue("edgeContact", "pp.x", HandStampRelationObject.Paper, noParts));
                // contactNominal is added together with paperPartial when coverage is Partial, and
                // on its own when coverage is Full.
                if (paper.Class == HandStampGapClass.Touch &&
                    paper.Material == HandStampGapClass.Touch &&
                    paper.Coverage is HandStampPaperCoverage.Full or HandStampPaperCoverage.Partial)
                    issues.Add(new HandStampRelationIssue("contactNominal", null, HandStampRelationObject.Paper,
                        paper.MaterialWho));
            }
        }

        // Each known non-paper row adds at most one path issue, taking the strongest of Hit, Poss
        // and PTouch. Touch alone adds none.
        foreach (var row in result.Rows)
        {
            if (row.IsUnknown || row.Target == HandStampRelationObject.Paper) continue;
            // A row that is not unknown is taken to carry a Relation, hence the null-forgiving
            // operator.
            var relation = row.Relation!;
            if (relation.Hit.Count > 0)
                issues.Add(new HandStampRelationIssue("pathHit", "ob.z", row.Target, relation.PartsAny(HandStampRelationKind.Hit)));
            else if (relation.Poss.Count > 0)
                issues.Add(new HandStampRelationIssue("pathPoss", "ob.ex", row.Target, relation.PartsAny(HandStampRelationKind.Poss)));
            else if (relation.PTouch.Count > 0)
                issues.Add(new HandStampRelationIssue("pathPTouch", null, row.Target, relation.PartsAny(HandStampRelationKind.PTouch)));
        }

        // Only the first invalid key is reported.
        if (result.InputInvalid)
            issues.Add(new HandStampRelationIssue("pathInput", result.InvalidKeys[0], null, noParts));
        // refUnk issues follow the path issues, one per unknown non-paper row. Unknown paper was
        // handled above.
        foreach (var row in result.Rows.Where(r => r.IsUnknown && r.Target != HandStampRelationObject.Paper))
            issues.Add(new HandStampRelationIssue("refUnk", null, row.Target, noParts));
        return issues;
    }

    private static HandStampRelationResult Compute(HandStampRelationInput input, CancellationToken ct)
    {
        // eps is a distance threshold and aeps an area threshold. Both are also handed to
        // PaperRelation.
        const double eps = 1e-7;
        const double aeps = 1e-6;
        var process = input.Process;
        var fh = input.FaceHeight;
        var d0 = process.D0;
        var d1 = process.D1;
        var ax = Finite(process.AlignX);
        var ay = Finite(process.AlignY);
        // For example, d0 = 12 and d1 = 5 give travel 7. d0 = 5 and d1 = 12 give 0, and a
        // non-finite d0 or d1 also gives 0.
        var travel = double.IsFinite(d0) && double.IsFinite(d1) ? Math.Max(0, d0 - d1) : 0;
        var prepared = Prepare(input.Layers, fh, input.Negative);
        // c1 is the largest layer U1, or 0 when there are no layers. It is used only in the
        // reported position.
        var c1 = prepared.Count > 0 ? prepared.Max(p => p.U1) : 0;
        var position = new HandStampRelationPosition(fh, d0, d1, ax, ay, travel, c1);
        var uses = prepared.Select(p => new HandStampUseLayer(p.Part, p.U0, p.U1)).ToArray();
        // A null InvalidKeys list is treated as empty.
        var invalid = process.InvalidKeys?.ToArray() ?? Array.Empty<string>();
        var rows = new List<HandStampProcessRow>();

        var pin = input.Paper;
        var usePaper = pin.Use;
        var paperDefined = double.IsFinite(pin.X) && double.IsFinite(pin.Y) && double.IsFinite(pin.Z) &&
                           double.IsFinite(pin.Width) && double.IsFinite(pin.Depth) &&
                           pin.Width > 0 && pin.Depth > 0;
        // The paper counts only if it is in use, marked Known, not Invalid, and has finite
        // coordinates and positive width and depth.
        var paperUsable = usePaper && pin.Known && !pin.Invalid && paperDefined;
        var paperState = !usePaper ? HandStampReferenceScope.Off :
            paperUsable ? HandStampReferenceScope.Known : HandStampReferenceScope.Unknown;
        HandStampPaperRelation paper;
        if (!usePaper)
            paper = new HandStampPaperRelation(HandStampReferenceScope.Off);
        else if (!paperUsable)
        {
            // InvalidValue blames bad numbers: flagged invalid, or known but undefined. Otherwise
            // the paper is just not known, which is ProcessInput.
            var why = pin.Invalid || (pin.Known && !paperDefined)
                ? HandStampUnknownWhy.InvalidValue : HandStampUnknownWhy.ProcessInput;
            paper = new HandStampPaperRelation(HandStampReferenceScope.Unknown, why);
            // An unusable paper still adds an unknown row, so Conclude yields Unknown.
            rows.Add(new HandStampProcessRow(HandStampRelationObject.Paper, null, why));
        }
        else if (!double.IsFinite(d1))
            paper = new HandStampPaperRelation(HandStampReferenceScope.Unknown, HandStampUnknownWhy.ProcessInput);
        else
        {
            // A null contact becomes empty paths, which PaperRelation reports as coverage Off.
            paper = PaperRelation(prepared, input.Contact ?? new Paths64(),
                pin, ax, ay, d1, travel, eps, aeps, ct);
            rows.Add(new HandStampProcessRow(HandStampRelationObject.Paper, paper.Row, null));
        }

        var obstacle = input.Obstacle;
        var useObstacle = obstacle.Use;
        var obstacleDefined = double.IsFinite(obstacle.X) && double.IsFinite(obstacle.Y) && double.IsFinite(obstacle.Z) &&
                              double.IsFinite(obstacle.SizeX) && double.IsFinite(obstacle.SizeY) && double.IsFinite(obstacle.SizeZ) &&
                              obstacle.SizeX > 0 && obstacle.SizeY > 0 && obstacle.SizeZ > 0;
        var obstacleUsable = useObstacle && obstacle.Known && !obstacle.Invalid && obstacleDefined;
        var obstacleState = !useObstacle ? HandStampReferenceScope.Off :
            obstacleUsable ? HandStampReferenceScope.Known : HandStampReferenceScope.Unknown;
        if (obstacleUsable && double.IsFinite(d1))
        {
            // Obstacle sizes are full extents, halved here into half sizes. Err makes the errors
            // finite and non-negative.
            var box = new HandStampBox(obstacle.X, obstacle.Y, obstacle.Z,
                obstacle.SizeX / 2, obstacle.SizeY / 2, obstacle.SizeZ / 2,
                Err(obstacle.ErrorX), Err(obstacle.ErrorY), Err(obstacle.ErrorZ));
            rows.Add(new HandStampProcessRow(HandStampRelationObject.Obstacle,
                BoxRelation(prepared, ax, ay, d1, travel, box, ct), null));
        }
        else if (useObstacle && !obstacleUsable)
        {
            var why = obstacle.Invalid || (obstacle.Known && !obstacleDefined)
                ? HandStampUnknownWhy.InvalidValue : HandStampUnknownWhy.ProcessInput;
            rows.Add(new HandStampProcessRow(HandStampRelationObject.Obstacle, null, why));
        }

        // Invalid process keys or a non-finite d1 discard all rows and force an Unknown
        // conclusion. When only d1 is bad, "mv.d1" becomes the key. Any paper relation built above
        // is still returned.
        if (invalid.Length != 0 || !double.IsFinite(d1))
        {
            var keys = invalid.Length != 0 ? invalid : ["mv.d1"];
            return new HandStampRelationResult(position, paper,
                Array.Empty<HandStampProcessRow>(), paperState, obstacleState, keys,
                HandStampPathConclusion.Unknown, uses);
        }

        var conclusion = Conclude(rows);
        return new HandStampRelationResult(position, paper, rows.AsReadOnly(),
            paperState, obstacleState, Array.Empty<string>(), conclusion, uses);
    }

    private static HandStampPathConclusion Conclude(List<HandStampProcessRow> rows)
    {
        // The rules are ranked. Any Hit beats everything, then any Poss or unknown row gives
        // Unknown, then PTouch. No rows gives Off, then Touch counts only on non-paper rows, so
        // nominal paper contact still ends as Ok.
        if (rows.Any(r => r.Hit.Count > 0))
            return HandStampPathConclusion.Hit;
        if (rows.Any(r => r.Poss.Count > 0) || rows.Any(r => r.IsUnknown))
            return HandStampPathConclusion.Unknown;
        if (rows.Any(r => r.PTouch.Count > 0)) return HandStampPathConclusion.PossibleTouch;
        if (rows.Count == 0) return HandStampPathConclusion.Off;
        if (rows.Any(r => r.Target != HandStampRelationObject.Paper && r.Touch.Count > 0))
            return HandStampPathConclusion.Touch;
        return HandStampPathConclusion.Ok;
    }

    private static HandStampPaperRelation PaperRelation(
        IReadOnlyList<PreparedLayer> layers,
        Paths64 contact,
        HandStampPaperInput pin,
        double mx,
        double my,
        double d1,
        double travel,
        double eps,
        double aeps,
        CancellationToken ct)
    {
        var px = pin.X;
        var py = pin.Y;
        var pw = pin.Width;
        var pd = pin.Depth;
        var pz = pin.Z;
        // Only the paper's Z error is used; the box gets X and Y errors of 0.
        var pezErr = Err(pin.ErrorZ);
        var rect = new Rect(px - pw / 2, px + pw / 2, py - pd / 2, py + pd / 2);
        // The paper is a slab of thickness 2·PaperHalfThickness whose top face is at pz. Its
        // centre is pz − 25 and its half height 25, so it spans [pz − 50, pz].
        var box = new HandStampBox(px, py, pz - PaperHalfThickness, pw / 2, pd / 2,
            PaperHalfThickness, 0, 0, pezErr);
        var row = BoxRelation(layers, mx, my, d1, travel, box, ct);

        // Contact is compared with the paper rectangle shifted by (−mx, −my) without mirroring,
        // unlike the layer queries, which use Rect.ToLayer.
        var macroRect = new Rect(rect.X0 - mx, rect.X1 - mx, rect.Y0 - my, rect.Y1 - my);
        var contactArea = contact.Count > 0 ? CookieCutterPlanar.Area(contact) : 0;
        var overlap = contactArea > 0 ? OverlapArea(macroRect, contact) : 0;
        // Boundary distance is needed only when the overlap is negligible and contact exists.
        // Otherwise it stays 0 and is unused.
        var boundary = overlap > aeps || contact.Count == 0
            ? 0
            : BoundaryDistance(macroRect, CookieCutterEdgeIndex.Build(contact));
        // Full needs the overlap to reach contactArea within a relative 1e-6: contactArea 100
        // needs overlap ≥ 99.9999. Partial needs any overlap above aeps. Edge means only the
        // boundaries meet, within eps.
        var coverage = contactArea <= 0 ? HandStampPaperCoverage.Off :
            overlap >= contactArea - 1e-6 * Math.Max(1, contactArea) ? HandStampPaperCoverage.Full :
            overlap > aeps ? HandStampPaperCoverage.Partial :
            boundary <= eps ? HandStampPaperCoverage.Edge : HandStampPaperCoverage.None;

        // The gap is classed using the paper's Z error alone.
        var gap = d1 - pz;
        var pclass = GapClass(gap, pezErr);
        // Ink area is the overlap only for a nominal Touch with Full or Partial coverage;
        // otherwise it is 0.
        var inkArea = pclass == HandStampGapClass.Touch && coverage is HandStampPaperCoverage.Full or HandStampPaperCoverage.Partial
            ? overlap : 0d;

        // Material verdict at travel 0: the strongest relation kind present there.
        var material = HandStampGapClass.Separated; IReadOnlyList<HandStampPart> materialWho = Array.Empty<HandStampPart>();
        // The array order sets the priority. The first kind whose intervals include travel 0
        // decides the material and its parts, so Hit beats Poss, Poss beats PTouch and PTouch
        // beats Touch. If none is present, material stays Separated with no parts.
        foreach (var state in new[]
        {
            (HandStampRelationKind.Hit, HandStampGapClass.Penetrating),
            (HandStampRelationKind.Poss, HandStampGapClass.Unconfirmed),
            (HandStampRelationKind.PTouch, HandStampGapClass.PossibleTouch),
            (HandStampRelationKind.Touch, HandStampGapClass.Touch)
        })
        {
            if (!CookieCutterIntervals.Any(row.Of(state.Item1), 0d)) continue;
            material = state.Item2;
            materialWho = row.PartsAt(state.Item1, 0d);
            break;
        }

        var over = new List<HandStampPaperOverlap>();
        foreach (var layer in layers)
        {
            // The paper rectangle is mapped into each layer's coordinates. Layers that overlap by
            // no more than aeps are skipped.
            var area = OverlapArea(rect.ToLayer(mx, my), layer.Region);
            if (area <= aeps) continue;
            // For example, d1 = 10, U0 = 2 and pz = 11 give g = 1.
            var g = d1 + layer.U0 - pz;
            // Several layers can share a part. Each part keeps one entry holding its smallest gap,
            // while the area stays that of its first qualifying layer.
            var index = over.FindIndex(x => x.Part.Equals(layer.Part));
            if (index < 0) over.Add(new HandStampPaperOverlap(layer.Part, g, area));
            else if (g < over[index].Gap) over[index] = over[index] with { Gap = g };
        }
        // Entries are sorted nearest first by gap.
        var ordered = over.OrderBy(x => x.Gap).ToArray();

        return new HandStampPaperRelation(HandStampReferenceScope.Known)
        {
            X0 = rect.X0,
            X1 = rect.X1,
            Y0 = rect.Y0,
            Y1 = rect.Y1,
            Z = pz,
            ErrorZ = pezErr,
            Gap = gap,
            Class = pclass,
            Coverage = coverage,
            OverlapArea = overlap,
            ContactArea = contactArea,
            InkArea = inkArea,
            Row = row,
            Material = material,
            MaterialWho = materialWho,
            Over = ordered,
            HitWho = row.PartsAny(HandStampRelationKind.Hit)
        };
    }

    private static HandStampBoxRelation BoxRelation(
        IReadOnlyList<PreparedLayer> layers,
        double mx,
        double my,
        double zBase,
        double travel,
        HandStampBox box,
        CancellationToken ct)
    {
        const double eps = 1e-7;
        const double aeps = 1e-6;
        var cx = box.X;
        var cy = box.Y;
        var oz = box.Z;
        var hx = box.HalfX;
        var hy = box.HalfY;
        var hz = box.HalfZ;
        var ex = box.ErrorX;
        var ey = box.ErrorY;
        var ez = box.ErrorZ;
        // xyErr turns on the grown, shrunk and cover tests in XY. certainMode, meaning any error,
        // turns on Poss and the error-based PTouch, and makes the result carry the error triple.
        var xyErr = ex > Tol || ey > Tol;
        var certainMode = xyErr || ez > Tol;
        var acc = new Accumulator();
        // rect is the nominal footprint and erectSmall is grown by (ex, ey). erectBig is shrunk by
        // (ex, ey) and is empty or inverted when an error exceeds a half size. cover is the ±ex by
        // ±ey rectangle around the centre.
        var rect = new Rect(cx - hx, cx + hx, cy - hy, cy + hy);
        var erectSmall = new Rect(cx - hx - ex, cx + hx + ex, cy - hy - ey, cy + hy + ey);
        var erectBig = new Rect(cx - hx + ex, cx + hx - ex, cy - hy + ey, cy + hy - ey);
        var cover = new Rect(cx - ex, cx + ex, cy - ey, cy + ey);
        // Every rectangle is mapped into layer coordinates by ToLayer, which mirrors X about mx
        // and shifts Y by −my.
        var macroRect = rect.ToLayer(mx, my);
        var macroErrSmall = erectSmall.ToLayer(mx, my);
        var macroErrBig = erectBig.ToLayer(mx, my);
        var macroCover = cover.ToLayer(mx, my);
        // The box centre in those same layer coordinates, used by the Cover test.
        var originX = mx - cx;
        var originY = cy - my;

        // Per-layer XY classification against the nominal, error-grown, error-shrunk and cover rectangles.
        var layerXys = new List<LayerXy>(layers.Count);
        foreach (var layer in layers)
        {
            ct.ThrowIfCancellationRequested();
            // A layer with an empty region, or one that neither overlaps the grown rectangle nor
            // comes within eps of it, is dropped. It then takes no part in tiers or in Inner
            // checks.
            if (layer.Region.Count == 0) continue;
            var overlapErrSmall = OverlapArea(macroErrSmall, layer.Region);
            var dSmall = overlapErrSmall > aeps ? 0 : BoundaryDistance(macroErrSmall, layer.Index);
            if (overlapErrSmall <= aeps && dSmall > eps) continue;
            var overlapNominal = OverlapArea(macroRect, layer.Region);
            var xyDef = false; HandStampXyBasis? how = null;
            // Without XY error, definite overlap means nominal overlap above aeps. With XY error,
            // the shrunk rectangle must keep positive width and height and overlap the region.
            // Failing that, the centre must be inside the region with the whole cover rectangle
            // inside it.
            if (!xyErr) xyDef = overlapNominal > aeps;
            else if (macroErrBig.X1 - macroErrBig.X0 > Tol && macroErrBig.Y1 - macroErrBig.Y0 > Tol &&
                     OverlapArea(macroErrBig, layer.Region) > aeps)
            {
                xyDef = true;
                how = HandStampXyBasis.Shrink;
            }
            else if (layer.Index.Locate(CookieCutterPlanar.Q(originX), CookieCutterPlanar.Q(originY)) ==
                     CookieCutterPointLocation.Inside && Inside(macroCover, layer.Index))
            {
                xyDef = true;
                how = HandStampXyBasis.Cover;
            }
            // Without XY error the grown rectangle equals the nominal one, so xyPoss then matches
            // the definite test.
            var xyPoss = overlapErrSmall > aeps;
            // Side contact is tested only without XY error: no area overlap, but a boundary within
            // eps.
            var xySide = !xyErr && overlapNominal <= aeps &&
                         BoundaryDistance(macroRect, layer.Index) <= eps;
            // The U values are offset by zBase here, so every Z interval below is in travel
            // coordinates.
            layerXys.Add(new LayerXy(layer, zBase + layer.U0, zBase + layer.U1, dSmall,
                xyDef, how, xyPoss, xySide));
        }

        foreach (var x in layerXys)
        {
            var part = x.Layer.Part;
            var u0 = x.U0;
            var u1 = x.U1;

            // Certain Z overlap uses the box shrunk by ez; possible Z overlap uses the box grown by ez.
            var zHit = ez > Tol
                ? CookieCutterInterval.Open(oz + ez - hz - u1, oz - ez + hz - u0)
                : CookieCutterIntervals.ZOverlap(oz - hz, oz + hz, u0, u1);
            // Each Z interval is the set of travel t at which [u0 + t, u1 + t] overlaps the box's
            // Z span. For example, oz = 10, hz = 1, ez = 0 and a layer [2, 3] give t from 6 to 9.
            var zPoss = CookieCutterIntervals.ZOverlap(oz - ez - hz, oz + ez + hz, u0, u1);
            // A Hit needs definite XY overlap and a Z interval longer than Tol, clipped to [0,
            // travel]. It is filed under Cover when the cover test decided XY, or when XY had no
            // error but Z did. Otherwise it goes under Shrink.
            if (x.XyDef && zHit.Hi - zHit.Lo > Tol)
            {
                var def = CookieCutterIntervals.Clip(new List<CookieCutterInterval> { zHit }, 0, travel);
                acc.Put(HandStampRelationKind.Hit, part, def);
                (x.How == HandStampXyBasis.Cover || (x.How is null && ez > Tol) ? acc.Cover : acc.Shrink).AddRange(def);
                // Used lists each part once, and only after it has a Hit interval within the
                // travel.
                if (def.Count > 0 && !acc.Used.Contains(part)) acc.Used.Add(part);
            }

            // Poss arises only when some error is present and the grown rectangle overlaps the
            // region by area.
            if (certainMode && x.XyPoss && zPoss.Hi - zPoss.Lo > Tol)
            {
                acc.Put(HandStampRelationKind.Poss, part,
                    CookieCutterIntervals.Clip(new List<CookieCutterInterval> { zPoss }, 0, travel));
            }

            // Top and bottom faces of the layer, unless another definite layer continues there.
            if (x.XyPoss && zPoss.Hi - zPoss.Lo > Tol)
            {
                var peakGaps = new List<CookieCutterInterval>(2);
                // An end point of zPoss is kept only if no other definite layer starts or ends
                // within InterfaceTol of that face, so faces shared by stacked layers are not
                // reported.
                if (!Inner(layerXys, x, u1, true)) peakGaps.Add(CookieCutterInterval.Point(zPoss.Lo));
                if (!Inner(layerXys, x, u0, false)) peakGaps.Add(CookieCutterInterval.Point(zPoss.Hi));
                if (peakGaps.Count > 0)
                {
                    // Exact Z with definite XY makes these points Touch. Any Z error, or XY that
                    // is only possible, makes them PTouch.
                    var possKind = ez <= Tol && x.XyDef ? HandStampRelationKind.Touch : HandStampRelationKind.PTouch;
                    acc.Put(possKind, part, CookieCutterIntervals.Clip(peakGaps, 0, travel));
                }
            }

            // The error-grown rectangle meets the layer only at its boundary.
            if (certainMode && !x.XyPoss && x.DExp <= eps)
                acc.Put(HandStampRelationKind.PTouch, part, CookieCutterIntervals.Clip(
                    new List<CookieCutterInterval> { CookieCutterInterval.Closed(zPoss.Lo, zPoss.Hi) }, 0, travel));

            // Without Z error, side contact of the nominal rectangle is Touch.
            if (x.XySide && ez <= Tol)
                acc.Put(HandStampRelationKind.Touch, part, CookieCutterIntervals.Clip(
                    new List<CookieCutterInterval> { CookieCutterInterval.Closed(oz - hz - u1, oz + hz - u0) }, 0, travel));
        }

        // Definite layers grouped into overlapping tiers; a crossing inside a multi-layer tier that
        // no existing Hit interval contains becomes a joint Hit of the layers spanning it.
        var ddefs = layerXys.Where(x => x.XyDef)
            .Select(x => (U0: x.U0 - oz - hz, U1: x.U1 - oz + hz, X: x))
            .OrderBy(s => s.U0).ThenBy(s => s.U1).ToList();
        // Each definite layer's range is widened by the box height, so two layers share a tier
        // when the gap between them is under 2·hz. For example, hz = 1 and layers [0, 3] and [4,
        // 6] give ranges ending at 4 − oz and starting at 3 − oz, so they join.
        var tier = new List<(double U0, double U1, List<(double U0, double U1, LayerXy X)> L)>();
        foreach (var (u0, u1, x) in ddefs)
            if (tier.Count > 0 && u0 < tier[^1].U1 - Tol)
            {
                // The last tier is extended. Its U1 is kept as a running maximum because sorting
                // is by U0 only.
                var h = tier[^1]; h.L.Add((u0, u1, x));
                tier[^1] = (h.U0, Math.Max(h.U1, u1), h.L);
            }
            else tier.Add((u0, u1, [(u0, u1, x)]));
        // existing is taken once, before joint hits are added, so crossings are tested only
        // against per-layer Hit intervals.
        var existing = CookieCutterIntervals.Merge(acc.Hit);
        foreach (var g in tier)
        {
            // Single-layer tiers are skipped, since their Hit is already recorded per layer.
            if (g.L.Count < 2) continue;
            // gapLo and gapHi are the tier's combined Hit interval with the box shrunk by ez. They
            // equal oz + ez − hz − u1 at the tier's highest end and oz − ez + hz − u0 at its
            // lowest.
            var gapLo = ez - g.U1;
            var gapHi = -ez - g.U0;
            if (gapHi - gapLo <= Tol) continue;
            foreach (var crossing in CookieCutterIntervals.Clip([CookieCutterInterval.Open(gapLo, gapHi)], 0, travel))
            {
                // A crossing already contained, endpoint openness included, in a merged per-layer
                // Hit is not reported again.
                if (existing.Any(i => Contains(i, crossing))) continue;
                // Owners are tier layers whose ez-grown Z interval, equal to their zPoss, overlaps
                // the crossing by more than Tol.
                var owners = g.L.Where(s => -ez - s.U1 < crossing.Hi - Tol && ez - s.U0 > crossing.Lo + Tol).ToList();
                // The joint part is built from the owners' layer kinds. It enters Joint and Used
                // once each, while Evidence gets one entry per crossing.
                var joint = HandStampPart.Joint(owners.Select(s => s.X.Layer.Layer.Kind));
                acc.Put(HandStampRelationKind.Hit, joint, new List<CookieCutterInterval> { crossing });
                if (!acc.Joint.Contains(joint)) acc.Joint.Add(joint);
                if (!acc.Used.Contains(joint)) acc.Used.Add(joint);
                // Evidence records the owners' U span, the box centre ±ez and its grown extent.
                // Per owner it records the XY basis, falling back to Shrink under XY error and to
                // Nominal otherwise.
                acc.Evidence.Add(new HandStampJointEvidence(crossing, joint,
                    owners.Select(s => s.X.Layer.Part).ToArray(), owners.Min(s => s.X.U0),
                    owners.Max(s => s.X.U1), oz - ez, oz + ez, oz - ez - hz, oz + ez + hz,
                    owners.Select(s => s.X.How ?? (xyErr ? HandStampXyBasis.Shrink : HandStampXyBasis.Nominal)
                        ).ToArray()));
            }
        }

        (double Ex, double Ey, double Ez)? error = certainMode ? (ex, ey, ez) : null;
        // The error triple is attached only when some error was in effect.
        return acc.Build(error);
    }

    /// <summary>
    /// True when another definite layer has its U0 (for up) or its U1 (for down) within
    /// InterfaceTol of u.
    /// </summary>
    private static bool Inner(List<LayerXy> xs, LayerXy x, double u, bool up) =>
        xs.Any(m => !ReferenceEquals(m, x) && m.XyDef && Math.Abs((up ? m.U0 : m.U1) - u) <= InterfaceTol);

    private static List<PreparedLayer> Prepare(
        IReadOnlyList<HandStampLayer> layers, double h, bool negative)
    {
        // With U0 = h − Z1 and U1 = h − Z0, a layer with Z from 2 to 5 and h = 10 gets U from 5 to
        // 8. A null layer throws. Sorting by U0 fixes the order in which parts first appear in
        // BoxRelation results.
        var prepared = new List<PreparedLayer>(layers.Count);
        foreach (var l in layers)
        {
            ArgumentNullException.ThrowIfNull(l);
            prepared.Add(new PreparedLayer(
                l,
                HandStampPart.Of(l, negative),
                h - l.Z1,
                h - l.Z0,
                l.Region,
                CookieCutterEdgeIndex.Build(l.Region)));
        }
        return prepared.OrderBy(p => p.U0).ToList();
    }

    /// <summary>
    /// Finite maps NaN and infinities to 0. Err also clamps negatives to 0, so errors are never
    /// negative.
    /// </summary>
    private static double Finite(double v) => double.IsFinite(v) ? v : 0;
    private static double Err(double v) => double.IsFinite(v) ? Math.Max(0, v) : 0;

    private static CookieCutterGeometryKey Key(HandStampRelationInput input)
    {
        // The layer count and the invalid-code count are written before their lists, keeping lists
        // of different lengths apart in the key.
        var key = new CookieCutterKeyBuilder("hst.rel.1");
        key.Add(input.Layers.Count);
        foreach (var layer in input.Layers)
            key.Add((long)layer.Kind).Add((long)layer.Step).Add(layer.Z0).Add(layer.Z1).Add(layer.Region);
        // A null Contact is keyed as empty paths, matching how Compute treats it.
        key.Add(input.FaceHeight).Add(input.Contact ?? new Paths64()).Add(input.Negative);
        var paper = input.Paper;
        key.Add(paper.Use).Add(paper.Known).Add(paper.Invalid)
            .Add(paper.X).Add(paper.Y).Add(paper.Width).Add(paper.Depth).Add(paper.Z).Add(paper.ErrorZ);
        var obstacle = input.Obstacle;
        key.Add(obstacle.Use).Add(obstacle.Known).Add(obstacle.Invalid).Add(obstacle.X).Add(obstacle.Y).Add(obstacle.Z)
            .Add(obstacle.SizeX).Add(obstacle.SizeY).Add(obstacle.SizeZ)
            .Add(obstacle.ErrorX).Add(obstacle.ErrorY).Add(obstacle.ErrorZ);
        var process = input.Process;
        key.Add(process.D0).Add(process.D1).Add(process.AlignX).Add(process.AlignY);
        var invalid = process.InvalidKeys ?? Array.Empty<string>();
        key.Add(invalid.Count);
        foreach (var code in invalid) key.Add(code);
        return key.Build();
    }

    /// <summary>[X0,X1]×[Y0,Y1] 与涂墨层的相交面积。无相交为 0；边界相接（面积为零）亦为 0。</summary>
    private static double OverlapArea(Rect r, Paths64 region)
    {
        // Rectangles thinner than Tol in either direction give 0 without clipping, including
        // inverted ones such as an over-shrunk erectBig.
        if (r.X1 - r.X0 < Tol || r.Y1 - r.Y0 < Tol || region.Count == 0) return 0;
        var p = new Paths64();
        // The corners are quantized by Q before they are intersected with the integer region.
        p.Add(r.Path());
        return CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(p, region));
    }

    /// <summary>Distance from r to the nearest region edge; zero when an edge touches r's boundary.</summary>
    private static double BoundaryDistance(Rect r, CookieCutterEdgeIndex idx)
    {
        // With no edges the distance is infinite, so callers treat the layer as apart.
        if (idx.EdgeCount == 0) return double.PositiveInfinity;
        var c = r.Corners();
        for (var i = 0; i < 4; i++)
            if (idx.TouchesSegment(c[i].X, c[i].Y, c[(i + 1) % 4].X, c[(i + 1) % 4].Y)) return 0;
        var d = double.PositiveInfinity;
        // Otherwise the result is the minimum of each corner's distance to the edges and each
        // region vertex's rescaled distance to the rectangle sides.
        foreach (var p in c) d = Math.Min(d, idx.Distance(p.X, p.Y));
        for (var i = 0; i < idx.VertexCount; i++)
        {
            var vx = idx.VertexX(i);
            var vy = idx.VertexY(i);
            for (var j = 0; j < 4; j++)
                d = Math.Min(d, CookieCutterPlanar.SegmentDistance(
                    vx, vy, c[j].X, c[j].Y, c[(j + 1) % 4].X, c[(j + 1) % 4].Y) / 1073741824d);
        }
        return d;
    }

    private static bool Inside(Rect r, CookieCutterEdgeIndex idx)
    {
        // All four corners must locate Inside, no region vertex may lie strictly within the
        // rectangle, and no side may touch an edge. Together these reject holes or notches inside
        // the rectangle.
        var c = r.Corners();
        foreach (var p in c)
            if (idx.Locate(p.X, p.Y) != CookieCutterPointLocation.Inside) return false;
        // c[0] and c[2] are the low and high corners, which requires X0 ≤ X1 and Y0 ≤ Y1. ToLayer
        // keeps that order.
        var minX = c[0].X; var maxX = c[2].X; var minY = c[0].Y; var maxY = c[2].Y;
        for (var i = 0; i < idx.VertexCount; i++)
        {
            var vx = idx.VertexX(i);
            var vy = idx.VertexY(i);
            if (vx > minX && vx < maxX && vy > minY && vy < maxY) return false;
        }
        for (var i = 0; i < 4; i++)
            if (idx.TouchesSegment(c[i].X, c[i].Y, c[(i + 1) % 4].X, c[(i + 1) % 4].Y)) return false;
        return true;
    }

    private readonly record struct Rect(double X0, double X1, double Y0, double Y1)
    {
        /// <summary>
        /// ToLayer swaps the X ends while mirroring, so X0 stays the smaller.
        /// </summary>
        public Rect ToLayer(double mx, double my) => new(mx - X1, mx - X0, Y0 - my, Y1 - my);
        /// <summary>
        /// The corners go round the rectangle, so consecutive pairs, plus the wrap from index 3 to
        /// 0, are its four sides.
        /// </summary>
        public (long X, long Y)[] Corners() => [(CookieCutterPlanar.Q(X0), CookieCutterPlanar.Q(Y0)),
            (CookieCutterPlanar.Q(X1), CookieCutterPlanar.Q(Y0)), (CookieCutterPlanar.Q(X1), CookieCutterPlanar.Q(Y1)),
            (CookieCutterPlanar.Q(X0), CookieCutterPlanar.Q(Y1))];

        public Path64 Path()
        {
            var p = new Path64(4);
            foreach (var (x, y) in Corners()) p.Add(new Point64(x, y));
            return p;
        }
    }

    /// <summary>
    /// Keeps the prebuilt edge index with the region, so repeated distance and location queries do
    /// not rebuild it.
    /// </summary>
    private sealed record PreparedLayer(
        HandStampLayer Layer,
        HandStampPart Part,
        double U0,
        double U1,
        Paths64 Region,
        CookieCutterEdgeIndex Index);

    /// <param name="DExp">distance from the error-grown XY rectangle to the layer boundary, zero if overlapping</param>
    /// <param name="How">rectangle that decided a definite XY overlap under XY error</param>
    /// <param name="XySide">without XY error, the nominal rectangle meets the layer only at its boundary</param>
    private sealed record LayerXy(
        PreparedLayer Layer, double U0, double U1, double DExp, bool XyDef, HandStampXyBasis? How,
        bool XyPoss, bool XySide);

    /// <summary>
    /// Intervals are stored twice: in per-kind lists for the whole box and in per-part lists, kept
    /// in first-seen order. Cover and Shrink sort Hit intervals by XY basis, and BoxRelation fills
    /// Used, Joint and Evidence directly.
    /// </summary>
    private sealed class Accumulator
    {
        private readonly List<HandStampPart> _order = new();
        /// <summary>
        /// Each part maps to four lists indexed by (int)kind, which requires the kinds used here to
        /// have the values 0 to 3.
        /// </summary>
        private readonly Dictionary<HandStampPart, List<CookieCutterInterval>[]> _parts = new();
        public List<CookieCutterInterval> Hit { get; } = new();
        public List<CookieCutterInterval> Poss { get; } = new();
        public List<CookieCutterInterval> Touch { get; } = new();
        public List<CookieCutterInterval> PTouch { get; } = new();
        public List<CookieCutterInterval> Cover { get; } = new();
        public List<CookieCutterInterval> Shrink { get; } = new();
        public List<HandStampPart> Used { get; } = new();
        public List<HandStampPart> Joint { get; } = new();
        public List<HandStampJointEvidence> Evidence { get; } = new();
        public void Put(HandStampRelationKind kind, HandStampPart part, IEnumerable<CookieCutterInterval> list)
        {
            // The first Put for a part creates its lists even when no intervals are given, so that
            // part still appears in the output, with empty lists.
            if (!_parts.TryGetValue(part, out var p))
            {
                p = new[] { new List<CookieCutterInterval>(), new List<CookieCutterInterval>(),
                    new List<CookieCutterInterval>(), new List<CookieCutterInterval>() };
                _parts[part] = p;
                _order.Add(part);
            }
            foreach (var i in list) { Row(kind).Add(i); p[(int)kind].Add(i); }
        }

        /// <summary>
        /// Every list passes through CookieCutterIntervals.Merge, and the per-part relations follow
        /// first-seen order.
        /// </summary>
        public HandStampBoxRelation Build((double Ex, double Ey, double Ez)? error) =>
            new(CookieCutterIntervals.Merge(Hit).AsReadOnly(),
                CookieCutterIntervals.Merge(Poss).AsReadOnly(),
                CookieCutterIntervals.Merge(Touch).AsReadOnly(),
                CookieCutterIntervals.Merge(PTouch).AsReadOnly(),
                CookieCutterIntervals.Merge(Cover).AsReadOnly(),
                CookieCutterIntervals.Merge(Shrink).AsReadOnly(),
                Used.ToArray(),
                [.. _order.Select(p =>
                {
                    var v = _parts[p];
                    return new HandStampPartRelation(p,
                        CookieCutterIntervals.Merge(v[(int)HandStampRelationKind.Hit]).AsReadOnly(),
                        CookieCutterIntervals.Merge(v[(int)HandStampRelationKind.Poss]).AsReadOnly(),
                        CookieCutterIntervals.Merge(v[(int)HandStampRelationKind.Touch]).AsReadOnly(),
                        CookieCutterIntervals.Merge(v[(int)HandStampRelationKind.PTouch]).AsReadOnly());
                })],
                Joint.ToArray(),
                Evidence.ToArray(),
                error);

        /// <summary>
        /// Any kind other than Hit, Poss and Touch goes to PTouch.
        /// </summary>
        private List<CookieCutterInterval> Row(HandStampRelationKind kind) => kind switch
        {
            HandStampRelationKind.Hit => Hit,
            HandStampRelationKind.Poss => Poss,
            HandStampRelationKind.Touch => Touch,
            _ => PTouch
        };
    }
}
