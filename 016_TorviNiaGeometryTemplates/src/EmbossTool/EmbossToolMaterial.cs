/*
 * Builds and checks the geometric material for an emboss tool, either a flat plate or a roller,
 * from a spec and optional text glyph inputs. Compute hashes every spec value that can change the
 * geometry into a key and asks EmbossToolGeometryCache for the result, running Build only on a
 * miss. Build merges the content parts into one art region and records text, overlap and thin-line
 * issues, then hands off to BuildPlate or BuildRoller. Those add the outer-shape, margin,
 * residual, wall and yoke checks. Each stage copies the record with `with`, and every early return
 * on an error leaves HasMaterial false.
 */
using System.Text;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// Immutable result. Because each stage copies it with `with`, an early return still carries every
/// field filled before it.
/// </summary>
internal sealed record EmbossToolMaterial {

    /// <summary>
    /// Severity labels passed to each EmbossToolIssue.
    /// </summary>
    private const string Error = "error", Warn = "warn", Info = "info";
    /// <summary>
    /// One empty instance is shared as the default of every path field that no build stage sets.
    /// </summary>
    private static readonly Paths64 Empty = [];

    // ---- 身元 ---------------------------------------------------------------
    public required string Key { get; init; }
    /// <summary>
    /// Build sets this from spec.Chain(true), and BuildRoller replaces it with a chain computed
    /// from whether any art exists.
    /// </summary>
    public required EmbossToolChain Chain { get; init; }
    public IReadOnlyList<EmbossToolUnit> Units { get; init; } = [];

    // ---- 材料 ---------------------------------------------------------------
    public bool HasMaterial { get; init; }
    /// <summary>
    /// True when the text content is still pending. Build then stops before any geometry, so every
    /// path field stays empty.
    /// </summary>
    public bool TextPending { get; init; }
    public IReadOnlyList<EmbossToolIssue> Issues { get; init; } = [];
    public EmbossToolOuterResult? OuterResult { get; init; }
    /// <summary>
    /// For a plate this is the evaluated outer shape. For a roller it is the unrolled canvas
    /// rectangle.
    /// </summary>
    public Paths64 Outer { get; init; } = Empty;
    public Paths64 Art { get; init; } = Empty;
    /// <summary>
    /// Differs from Art only when array clipping cut it to the outer shape. Otherwise it is the
    /// same Paths64 as Art.
    /// </summary>
    public Paths64 ArtClipped { get; init; } = Empty;
    /// <summary>
    /// Set only for rollers: the art wrapped around the circumference and blanked along the seam.
    /// </summary>
    public Paths64 Texture { get; init; } = Empty;
    /// <summary>
    /// Set only for rollers. It is the texture itself when positive, or the canvas minus the
    /// texture when negative.
    /// </summary>
    public Paths64 Relief { get; init; } = Empty;
    /// <summary>
    /// Set only for plates: the work layer when negative, the mirrored art when positive.
    /// </summary>
    public Paths64 TopRegion { get; init; } = Empty;
    public IReadOnlyList<EmbossToolPlateLayer> Layers { get; init; } = [];
    public IReadOnlyList<EmbossToolPart> Parts { get; init; } = [];
    public IReadOnlyList<HandStampTextLine> Text { get; init; } = [];
    public EmbossToolSeamState? Seam { get; init; }
    public double Phase { get; init; }
    public double AreaOuter { get; init; }
    public double AreaArt { get; init; }
    public double AreaTexture { get; init; }
    public double AreaRelief { get; init; }
    /// <summary>
    /// Stays NaN for plates and for rollers stopped before the wall is computed.
    /// </summary>
    public double Wall { get; init; } = double.NaN;
    /// <summary>
    /// NaN until a plate is built; rollers never set it.
    /// </summary>
    public double Residual { get; init; } = double.NaN;
    public double ClippedArea { get; init; }
    /// <summary>
    /// Number of pieces in the negative plate's work layer minus one, so a single connected layer
    /// gives 0.
    /// </summary>
    public int GrooveIslands { get; init; }
    public double HoleEdge { get; init; } = double.NaN;
    /// <summary>
    /// Ids of every thin item, although only the first three are reported as issues.
    /// </summary>
    public IReadOnlyList<string> LineThin { get; init; } = [];
    public EmbossToolPlateInput? PlateInput { get; init; }
    public EmbossToolRollerInput? RollerInput { get; init; }
    public EmbossToolYokeInput? YokeInput { get; init; }

    // ---- 決定 ---------------------------------------------------------------
    public static EmbossToolMaterial Compute(EmbossToolSpec spec, EmbossToolTextInputs? text,
        System.Threading.CancellationToken token) {
        // The key is computed before the readiness check so that even the placeholder result
        // carries it.
        var key = KeyOf(spec, text);
        // Not ready: returns an uncached placeholder with the spec's units, no issues and
        // HasMaterial false.
        if (!spec.GeometryReady) return new EmbossToolMaterial { Key = key, Chain = spec.Chain(true), Units = spec.Units, Residual = double.NaN };
        // The "mat|" prefix sets material keys apart from the plate|, roller| and yoke| keys
        // below.
        return EmbossToolGeometryCache.Result("mat|" + key, () => {
            return Build(key, spec, text, token);
        });
    }

    private static string KeyOf(EmbossToolSpec spec, EmbossToolTextInputs? text) {
        static string N(double v) => EmbossToolGeometryCache.Num(v);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        void Add(string? s) => hash.AppendData(Encoding.UTF8.GetBytes((s ?? "\u0001") + "\0"));
        // Fixed leading tag. Changing it changes every key at once.
        Add("rule=" + 1.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + 1.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + 1.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Style, polarity and depth A go into the key for both plates and rollers.
        Add(spec.Style); var t = spec.Tool; Add(t.Polarity); Add(N(t.A));
        // Only the fields of the chosen tool kind are hashed, so editing plate fields cannot
        // change a roller's key, and the reverse.
        if (spec.IsRoller) {
            var r = spec.Roller;
            Add(N(r.R0)); Add(N(r.B)); Add(N(r.Band)); Add(N(r.Db)); Add(N(r.MinWall));
            Add(N(r.PhaseNormalized)); Add(N(r.Seam));
            var y = spec.Yoke;
            Add(N(y.Ga)); Add(N(y.Tf)); Add(N(y.Gr)); Add(N(y.Df)); Add(N(y.Bd));
            Add(N(y.Zh)); Add(N(y.Yf)); Add(N(y.Hw)); Add(N(y.Hl));
            var c = spec.Cycle;
            // The flag is hashed first and the cycle values only when it is on, so edits to an
            // inactive cycle leave the key unchanged.
            Add(c.On ? "1" : "0");
            if (c.On) { Add(N(c.Nx)); Add(N(c.NTheta)); Add(N(c.Px)); Add(N(c.Ox)); Add(N(c.TargetPitch)); }
        } else {
            var o = spec.Outer;
            // The source value decides which of the next two entries carries ring data. The other
            // one contributes "-", so field positions stay fixed.
            Add(o.Source); Add(o.LibraryKey); Add(N(o.W)); Add(N(o.H)); Add(N(o.CornerRadius)); Add(N(o.L)); Add(N(o.Rotation));
            // 領域 ID の並び順もそのまま入れる。
            Add(o.Source == "draw" ? HandStampGeometryCache.RingsKey(o.Drawing?.Rings) + string.Join("\u001F", o.DrawIds) : "-");
            Add(o.Source == "svg" ? HandStampGeometryCache.RingsKey(o.Svg?.Rings) + o.Svg?.Resource : "-");
            Add(N(t.T)); Add(N(t.Margin)); Add(N(t.MinResidual));
            var ar = spec.Array;
            Add(ar.On ? "1" : "0");
            if (ar.On) { Add(N(ar.Nx)); Add(N(ar.Ny)); Add(N(ar.Px)); Add(N(ar.Py)); Add(N(ar.Ox)); Add(N(ar.Oy)); Add(ar.Clip); }
        }
        var art = spec.Art;
        // Art transforms and each active item's JSON are hashed only when art is on, and in item
        // order.
        Add(art.On ? "1" : "0");
        if (art.On) {
            Add(N(art.Dx)); Add(N(art.Dy)); Add(N(art.ScalePercent)); Add(N(art.Rotation)); Add(N(art.Width));
            foreach (var item in art.ActiveItems) Add(item.Json);
        }
        foreach (var line in spec.Lines) {
            Add(EmbossToolContent.Input(line).Key);
            Add(line.On ? text?.Glyphs(line.Line)?.Key : "-");
        }
        // SHA-256 gives 32 bytes, written as 64 lowercase hex characters.
        return System.Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>簡易3D出力の鍵。</summary>
    public static string PlateKey(EmbossToolPlateInput p) => "plate|"
        + EmbossToolGeometryCache.Num(p.Thickness) + "|" + EmbossToolGeometryCache.Num(p.Depth) + "|"
        + (p.Engraved ? "1" : "0") + "|" + EmbossToolGeometryCache.GeoKey(p.Outer) + "|" + EmbossToolGeometryCache.GeoKey(p.Texture);
    /// <summary>
    /// Radius, length, depth, engraved flag, bore and texture geometry, in that fixed order.
    /// </summary>
    public static string RollerKey(EmbossToolRollerInput r) => "roller|"
        + EmbossToolGeometryCache.Num(r.Radius) + "|" + EmbossToolGeometryCache.Num(r.Length) + "|"
        + EmbossToolGeometryCache.Num(r.Depth) + "|" + (r.Engraved ? "1" : "0") + "|" + EmbossToolGeometryCache.Num(r.BoreDiameter)
        + "|" + EmbossToolGeometryCache.GeoKey(r.Texture);
    /// <summary>
    /// The ten yoke values are joined with | in the fixed order of this array.
    /// </summary>
    public static string YokeKey(EmbossToolYokeInput y) => "yoke|" + string.Join("|",
        new[] { y.Front, y.BeamFront, y.BeamBack, y.HandleStart, y.HandleEnd, y.HalfHeight, y.OuterWidth, y.InnerGap, y.HandleHalfWidth, y.HoleDiameter }
            .Select(EmbossToolGeometryCache.Num));

    /// <summary>
    /// 材料の計算。文言行に未計算のものがあれば <see cref="EmbossToolMaterial.TextPending"/> で止まる。
    /// </summary>
    private static EmbossToolMaterial Build(string key, EmbossToolSpec spec, EmbossToolTextInputs? text,
        System.Threading.CancellationToken token) {
        // Issues collected here are passed on to BuildPlate or BuildRoller and extended there.
        var issues = new List<EmbossToolIssue>();
        // Supplies the units, parts, line states, thin items and the pending flag used below.
        var content = EmbossToolContent.Parts(spec, text, token);
        var res = new EmbossToolMaterial { Key = key, Chain = spec.Chain(true), Units = content.Units, Parts = content.Parts, Text = content.Lines };
        // Empty lines give an Info issue only and never stop the build.
        foreach (var line in spec.Lines) if (line.Empty) issues.Add(new EmbossToolIssue("textEmpty", Info,
            EmbossToolParameterResolver.Phrase("textEmpty", EmbossToolTemplateDefinition.LineName(line.Line)), EmbossToolTemplateDefinition.LineKey(line.Line, "s")));
        // Pairs content.Lines[i] with spec.Lines[i] by index, so it relies on both lists having
        // the same order.
        for (var i = 0; i < content.Lines.Count; i++) if (content.Lines[i].State == HandStampTextLineState.Missing) {
            var m = spec.Lines[i];
            issues.Add(new EmbossToolIssue("glyphMissing", Error, EmbossToolParameterResolver.Phrase("glyphMissing", EmbossToolTemplateDefinition.LineName(m.Line),
                m.Text, EmbossToolContent.MissingList(content.Lines[i].Missing)), EmbossToolTemplateDefinition.LineKey(m.Line, "s")));
        }
        // Missing glyphs are checked before the pending flag, so a missing-glyph error is returned
        // even while other lines are pending.
        if (issues.Any(i => i.IsError)) return res with { Issues = issues.AsReadOnly() };
        if (content.Pending) return res with { Issues = issues.AsReadOnly(), TextPending = true };
        // Last cancellation point before the polygon work starts.
        token.ThrowIfCancellationRequested();
        var regions = content.Parts.Select(p => p.Region).ToArray();
        // With no parts the union is skipped and art is empty.
        var artRegion = regions.Length == 0 ? new Paths64() : CookieCutterPlanar.Union(regions);
        var artArea = CookieCutterPlanar.Area(artRegion);
        // 重なっているかどうかは union の面積差で測る。
        var summed = regions.Sum(CookieCutterPlanar.Area);
        // With more than one unit the overlap is a unitOverlap warning. Otherwise it is an
        // artOverlap info about parts of the single unit.
        var multi = content.Units.Count > 1;
        if (regions.Length > 1 && summed - artArea > 1e-4)
            issues.Add(new EmbossToolIssue(multi ? "unitOverlap" : "artOverlap", multi ? Warn : Info,
                EmbossToolParameterResolver.Phrase(multi ? "unitOverlap" : "artOverlap", EmbossToolParameterResolver.R(artArea, 3), EmbossToolParameterResolver.R(summed, 3)),
                spec.IsRoller ? "cy.px" : (spec.Array.On ? "ar.px" : "i.src")));
        // Empty art only warns. A plate then gets just its base layer, and a roller an empty
        // texture.
        if (artRegion.Count == 0) issues.Add(new EmbossToolIssue("noTexture", Warn, EmbossToolParameterResolver.Phrase("noTexture"), "t1.s"));
        // At most three thin items are reported. Each message shows the item's effective width
        // beside the fixed 0.6.
        foreach (var item in content.Thin.Take(3)) {
            var width = item.EffectiveWidth(spec.Art.Width);
            // The source-width phrase is added only when the item has a SourceWidth.
            var source = item.SourceWidth is { } sw ? EmbossToolParameterResolver.Phrase("lineThin.src", EmbossToolParameterResolver.R(sw, 3)) : "";
            issues.Add(new EmbossToolIssue("lineThin", Warn, EmbossToolParameterResolver.Phrase("lineThin",
                EmbossToolParameterResolver.ItemName(item), EmbossToolParameterResolver.R(width, 3), EmbossToolParameterResolver.R(0.6, 2), source), "k.w") { Item = item.Id, Width = width });
        }
        // Art is stored before the split, so both builders read it from res.
        res = res with { Art = artRegion, AreaArt = artArea, LineThin = content.Thin.Select(i => i.Id).ToArray() };
        // Dispatch on the tool kind. Both builders finish the record and attach the issues.
        return spec.IsRoller ? BuildRoller(res, spec, issues, token) : BuildPlate(res, spec, issues, token);
    }

    // ---- 板型工具の材料 -------------------------------------------------------
    private static EmbossToolMaterial BuildPlate(EmbossToolMaterial res, EmbossToolSpec spec,
        List<EmbossToolIssue> issues, System.Threading.CancellationToken token) {
        // Outer-shape issues are appended. On any error the result is returned with OuterResult
        // set but Outer still empty.
        var outer = EmbossToolOuter.Evaluate(spec.Outer);
        issues.AddRange(outer.Issues); res = res with { OuterResult = outer };
        if (issues.Any(i => i.IsError)) return res with { Issues = issues.AsReadOnly() };
        var outerRegion = outer.Region;
        var art = res.Art;
        var artClipped = art;
        // T and A come straight from the tool spec. The clipped area stays 0 unless array clipping
        // applies.
        var residenceT = spec.Tool.T; var a = spec.Tool.A; double clipped = 0;
        var neg = spec.Neg; var arrayOn = spec.Array.On;
        res = res with { Outer = outerRegion, AreaOuter = CookieCutterPlanar.Area(outerRegion) };
        if (art.Count > 0) {
            token.ThrowIfCancellationRequested();
            // Art lying outside the outer shape, measured by area against a 1e-6 tolerance.
            var outside = CookieCutterPlanar.Difference(art, outerRegion);
            var areaOutside = CookieCutterPlanar.Area(outside);
            if (areaOutside > 1e-6) {
                var at = FirstAt(outside);
                // There are three cases. An array in clip mode intersects the art with the outer
                // shape and only informs. Any other array gives an arrayOut error. Single content
                // gives a contentOut error that points at the text field when only text is on.
                // None of these errors stops the build.
                if (arrayOn && spec.Array.Clip == "clip") {
                    artClipped = CookieCutterPlanar.Intersect(art, outerRegion); clipped = areaOutside;
                    issues.Add(new EmbossToolIssue("arrayClip", Info, EmbossToolParameterResolver.Phrase("arrayClip", EmbossToolParameterResolver.R(areaOutside, 3), UnitsOut(res.Units, outerRegion)), "ar.nx") { Area = areaOutside });
                } else if (arrayOn) issues.Add(new EmbossToolIssue("arrayOut", Error, EmbossToolParameterResolver.Phrase("arrayOut", EmbossToolParameterResolver.R(areaOutside, 3), UnitsOut(res.Units, outerRegion), EmbossToolParameterResolver.R(at?.X ?? double.NaN, 1), EmbossToolParameterResolver.R(at?.Y ?? double.NaN, 1)), "ar.nx", at) { Area = areaOutside });
                else issues.Add(new EmbossToolIssue("contentOut", Error, EmbossToolParameterResolver.Phrase("contentOut", EmbossToolParameterResolver.R(areaOutside, 3), EmbossToolParameterResolver.R(at?.X ?? double.NaN, 1), EmbossToolParameterResolver.R(at?.Y ?? double.NaN, 1)), spec.TextOn && !spec.Art.On ? "t1.y" : "i.dx", at) { Area = areaOutside });
            }
            // Margin checks run only when the domain evaluation succeeded and the margin is
            // positive.
            var domain = EmbossToolFace.Domains(outer, spec.Tool.Margin);
            var margin = spec.Tool.Margin;
            if (domain.Ok && margin > 0) {
                // When the margin leaves no allowed area, a single warning replaces the area
                // check.
                if (domain.Allowed.Count == 0) issues.Add(new EmbossToolIssue("marginAll", Warn, EmbossToolParameterResolver.Phrase("marginAll", EmbossToolParameterResolver.R(margin, 2)), "k.m"));
                else {
                    // Measured against the clipped art, so art already cut away by array clipping
                    // does not count.
                    var marginOut = CookieCutterPlanar.Difference(artClipped, domain.Allowed);
                    var marginArea = CookieCutterPlanar.Area(marginOut);
                    // Skipped whenever art already sticks out of the outer shape, so the same
                    // spill is not reported twice.
                    if (marginArea > 1e-6 && !(areaOutside > 1e-6))
                        issues.Add(new EmbossToolIssue("marginIn", Warn, EmbossToolParameterResolver.Phrase("marginIn", EmbossToolParameterResolver.R(marginArea, 3), EmbossToolParameterResolver.R(margin, 2)), "k.m", FirstAt(marginOut)) { Area = marginArea });
                }
            }
        }
        // Both regions go through the same Mirror so the layers stay aligned. PlateInput below
        // keeps the unmirrored regions.
        var outerComp = EmbossToolPlateSolid.Mirror(outerRegion);
        var artComp = EmbossToolPlateSolid.Mirror(artClipped);
        // A negative plate keeps T − A under the grooves, for example T = 3 and A = 1.2 give 1.8.
        // A positive plate keeps the full T.
        res = res with { ArtClipped = artClipped, ClippedArea = clipped, Residual = neg ? residenceT - a : residenceT };
        if (neg) {
            // When the depth reaches or passes the thickness (T = 1, A = 1 gives 0), this error
            // stops the build with no layers.
            if (!(residenceT - a > 1e-7)) { issues.Add(new EmbossToolIssue("residNone", Error, EmbossToolParameterResolver.Phrase("residNone", EmbossToolParameterResolver.R(a, 3), EmbossToolParameterResolver.R(residenceT, 3)), "k.a")); return res with { Issues = issues.AsReadOnly() }; }
            // Below MinResidual only warns. For example, 1.8 against a minimum of 2 warns and the
            // build continues.
            if (residenceT - a < spec.Tool.MinResidual - 1e-7) issues.Add(new EmbossToolIssue("residThin", Warn, EmbossToolParameterResolver.Phrase("residThin", EmbossToolParameterResolver.R(residenceT - a, 3), EmbossToolParameterResolver.R(spec.Tool.MinResidual, 2)), "k.a"));
            // The art is subtracted from the outer shape, so it becomes grooves cut into the top
            // layer.
            var work = artComp.Count > 0 ? CookieCutterPlanar.Difference(outerComp, artComp) : outerComp;
            // Base layer spans [0, T − A]. The work layer above it spans [T − A, T] and is added
            // only when something is left after subtraction.
            var layers = new List<EmbossToolPlateLayer> { new(0, residenceT - a, outerComp, EmbossToolParameterResolver.Phrase("layer.base"), "base") };
            if (work.Count > 0) layers.Add(new(residenceT - a, residenceT, work, EmbossToolParameterResolver.Phrase("layer.work"), "work"));
            // Pieces beyond the first count as islands. For example, 3 separate pieces give 2.
            var islands = HandStampRegions.Pieces(work).Count; var island = islands > 1 ? islands - 1 : 0;
            if (island > 0) issues.Add(new EmbossToolIssue("grooveIsland", Info, EmbossToolParameterResolver.Phrase("grooveIsland", island), null) { Count = island });
            res = res with { Layers = layers.AsReadOnly(), TopRegion = work, GrooveIslands = island };
        } else {
            // Positive plate: a base spanning [0, T], plus a relief layer spanning [T, T + A] only
            // when there is art.
            var layers = new List<EmbossToolPlateLayer> { new(0, residenceT, outerComp, EmbossToolParameterResolver.Phrase("layer.base"), "base") };
            if (artComp.Count > 0) layers.Add(new(residenceT, residenceT + a, artComp, EmbossToolParameterResolver.Phrase("layer.relief"), "relief"));
            res = res with { Layers = layers.AsReadOnly(), TopRegion = artComp };
        }
        return res with { HasMaterial = true, PlateInput = new EmbossToolPlateInput(outerRegion, artClipped, residenceT, a, neg), Issues = issues.AsReadOnly() };
    }

    // ---- ローラーの材料 -------------------------------------------------------
    private static EmbossToolMaterial BuildRoller(EmbossToolMaterial res, EmbossToolSpec spec,
        List<EmbossToolIssue> issues, System.Threading.CancellationToken token) {
        var art = res.Art;
        // The chain is rebuilt with the art presence flag. Its B, C0 and R0 are read as circ, len
        // and radius.
        var chain = spec.Chain(art.Count > 0);
        var circ = chain.B; var len = chain.C0; var radius = chain.R0;
        var phase = spec.Roller.PhaseNormalized;
        var texRegion = EmbossToolFace.Unrolled(circ, len); // 展開キャンバスの矩形
        res = res with { Chain = chain, Outer = texRegion, AreaOuter = CookieCutterPlanar.Area(texRegion), Phase = phase };

        // ---- 展開幅の内包判定 ----
        // 展開幅 B（X 範囲 [-B/2, B/2]）と、余白帯を残した実効幅 B−2·band。
        var shifted = EmbossToolPeriodic.ShiftU(art, CookieCutterPlanar.Q(EmbossToolPeriodic.PhaseShift(radius, phase)));
        // Bounds are null for empty art, and then both width checks are skipped.
        var bb = CookieCutterPlanar.Bounds(shifted);
        // A non-finite band is treated as 0.
        var band = double.IsFinite(spec.Roller.Band) ? spec.Roller.Band : 0.0;
        if (bb is { } b4) {
            // Overflow past either edge of ±circ/2. For example, circ = 100, X0 = −40 and X1 = 52
            // give max(2, −10) = 2, so there is an error, marked at the right edge's mid-height.
            var out2 = Math.Max(b4.X1 - circ / 2.0, -circ / 2.0 - b4.X0);
            if (out2 > 1e-7) issues.Add(new EmbossToolIssue("contentOut", Error,
                EmbossToolParameterResolver.Phrase("contentOut.roller", EmbossToolParameterResolver.R(out2, 3), EmbossToolParameterResolver.R(b4.X0, 2), EmbossToolParameterResolver.R(b4.X1, 2), EmbossToolParameterResolver.R(circ / 2.0, 2)),
                spec.Cycle.On ? "cy.px" : "i.dx", new CookieCutterPoint(b4.X1, (b4.Y0 + b4.Y1) / 2.0)));
            else {
                // Checked only when the art fits the full width. For example, band = 3 and X1 = 48
                // give 48 − 47 = 1, so a bandIn warning is raised.
                var beyond = Math.Max(b4.X1 - (circ / 2.0 - band), -(circ / 2.0 - band) - b4.X0);
                if (beyond > 1e-7)
                    issues.Add(new EmbossToolIssue("bandIn", Warn, EmbossToolParameterResolver.Phrase("bandIn", EmbossToolParameterResolver.R(band, 2), EmbossToolParameterResolver.R(beyond, 3)), "r.band"));
            }
        }

        // ---- 周方向に巻き付け、継ぎ目の重複を測る ----
        var wrap = EmbossToolPeriodic.Wrap(shifted, circ, len, token);
        // A positive wrap overlap only warns. The marker position is used when the wrap reports
        // one.
        if (wrap.Overlap > 0) issues.Add(new EmbossToolIssue("seamOverlap", Warn, EmbossToolParameterResolver.Phrase("seamOverlap", EmbossToolParameterResolver.R(wrap.Overlap, 3), wrap.OverlapAt is {} wo ? EmbossToolParameterResolver.Phrase("seamOverlap.at", EmbossToolParameterResolver.R(wo.Y, 1)) : ""), spec.Cycle.On ? "cy.nth" : "i.dy", wrap.OverlapAt) { Area = wrap.Overlap });
        // A non-finite seam width is treated as 0.
        var seam = double.IsFinite(spec.Roller.Seam) ? spec.Roller.Seam : 0.0;
        var (texture, blank) = EmbossToolPeriodic.Blank(wrap.Union, circ, len, seam);
        // The blank area is reported only when a seam width is set and something was wrapped.
        if (seam > 0 && wrap.Union.Count > 0) issues.Add(new EmbossToolIssue("seamBlank", Info, EmbossToolParameterResolver.Phrase("seamBlank", EmbossToolParameterResolver.R(seam, 2), EmbossToolParameterResolver.R(blank, 2)), "r.seam") { Area = blank });
        var seamInfo = EmbossToolPeriodic.Seam(texture, len, wrap, seam, blank);
        var areaTexture = CookieCutterPlanar.Area(texture);

        res = res with { Texture = texture, AreaTexture = areaTexture, Seam = seamInfo };
        var db = chain.Db;

        // ---- 円筒孔と壁厚 ----
        if (chain.Db >= 2.0 * radius - 1e-9) {
            // A bore as wide as the roller diameter leaves no material, so the build stops here.
            issues.Add(new EmbossToolIssue("boreBig", Error, EmbossToolParameterResolver.Phrase("boreBig", EmbossToolParameterResolver.R(chain.Db, 2), EmbossToolParameterResolver.R(2.0 * radius, 2)), "r.db"));
            return res with { Issues = issues.AsReadOnly() };
        }
        // A negative roller with texture has grooves cut in to radius − A, otherwise the wall is
        // measured from the full radius. For example, radius 15, A 1 and bore 8 give 14 − 4 = 10.
        var cavity = chain.Neg && texture.Count > 0 ? radius - chain.A : radius;
        var wall = cavity - db / 2.0;
        res = res with { Wall = wall };
        // A wall at or below 1e-7 is an error that stops the build. Below MinWall only warns.
        if (!(wall > 1e-7)) { issues.Add(new EmbossToolIssue("boreCut", Error, EmbossToolParameterResolver.Phrase("boreCut", EmbossToolParameterResolver.R(cavity, 3), EmbossToolParameterResolver.R(db / 2.0, 3)), "k.a")); return res with { Issues = issues.AsReadOnly() }; }
        if (wall < spec.Roller.MinWall - 1e-7) issues.Add(new EmbossToolIssue("wallThin", Warn, EmbossToolParameterResolver.Phrase("wallThin", EmbossToolParameterResolver.R(wall, 3), EmbossToolParameterResolver.R(spec.Roller.MinWall, 2)), "k.a"));

        // ---- materials ----
        var relief = chain.Neg ? (texture.Count > 0 ? CookieCutterPlanar.Difference(texRegion, texture) : texRegion) : texture;

        // Relief is the canvas minus the texture when negative, otherwise the texture itself.
        // Engraved is set only when negative and textured, matching the cavity rule above.
        res = res with {
            Relief = relief, AreaRelief = CookieCutterPlanar.Area(relief),
            RollerInput = new EmbossToolRollerInput(radius, circ, chain.A, chain.Neg && texture.Count > 0, chain.Db, texture)
        };

        // ---- ハンドル・ヨーク ----
        var issueCount = issues.Count;
        // Both yoke checks run before returning, so both errors can be reported together.
        if (chain.Hw >= chain.G / 2.0) issues.Add(new EmbossToolIssue("yokeBad", Error, EmbossToolParameterResolver.Phrase("yokeBad.handle", EmbossToolParameterResolver.R(chain.Hw, 2), EmbossToolParameterResolver.R(chain.G / 2.0, 2)), "y.hw"));
        if (chain.Yb <= chain.Df / 2.0 + 0.2) issues.Add(new EmbossToolIssue("yokeBad", Error, EmbossToolParameterResolver.Phrase("yokeBad.beam", EmbossToolParameterResolver.R(chain.Yb, 2)), "y.gr"));
        // Compares against the earlier count, so only the yoke errors just added stop here. An
        // earlier contentOut error does not.
        if (issues.Count > issueCount) return res with { Issues = issues.AsReadOnly() };
        // Material left beside the yoke hole. For example, Yf = 6, Zh = 5 and Df = 4 give min(6,
        // 5) − 2 = 3.
        var holeEdge = Math.Min(chain.Yf, chain.Zh) - chain.Df / 2.0;
        res = res with { HoleEdge = holeEdge };
        if (!(holeEdge > 0)) { issues.Add(new EmbossToolIssue("yokeBad", Error, EmbossToolParameterResolver.Phrase("yokeBad", EmbossToolParameterResolver.R(chain.Df, 2), EmbossToolParameterResolver.R(holeEdge, 3)), "y.df")); return res with { Issues = issues.AsReadOnly() }; }
        // Edges under the fixed 1.2 warn but still produce the yoke.
        if (holeEdge < 1.2 - 1e-7) issues.Add(new EmbossToolIssue("yokeThin", Warn, EmbossToolParameterResolver.Phrase("yokeThin", EmbossToolParameterResolver.R(holeEdge, 3), EmbossToolParameterResolver.R(1.2, 2)), "y.df"));
        // HasMaterial becomes true here even if a contentOut error was recorded earlier.
        res = res with { YokeInput = new EmbossToolYokeInput(chain.Yf, chain.Yb, chain.Yk, chain.H0, chain.Yh, chain.Zh, chain.S, chain.G, chain.Hw, chain.Df), HasMaterial = true };
        var hot = issues.Any(i => i.IsError && i.Code != "contentOut");
        // Pitch advice is given only for an active cycle that has a target pitch.
        if (!hot && spec.Cycle.On && spec.Cycle.HasTarget) {
            // 候補は EmbossToolPeriodic.PitchAdvice が出す。
            var target = spec.Cycle.TargetPitch; var n = spec.Cycle.NTheta;
            // The pitch that fits len evenly. For example, len = 94.248 and n = 12 give 7.854, so
            // a target of 8 differs and PitchAdvice offers a radius and count.
            var fit = len / n;
            if (Math.Abs(target - fit) > 1e-6) {
                var adv = EmbossToolPeriodic.PitchAdvice(target, len, n);
                issues.Add(new EmbossToolIssue("pitchTarget", Warn, EmbossToolParameterResolver.Phrase("pitchTarget", EmbossToolParameterResolver.R(target, 3), EmbossToolParameterResolver.R(radius, 3), n.ToString(System.Globalization.CultureInfo.InvariantCulture), EmbossToolParameterResolver.R(fit, 6), EmbossToolParameterResolver.R(fit - target, 4), EmbossToolParameterResolver.R(adv.Radius, 6), adv.Count, EmbossToolParameterResolver.R(adv.Pitch, 4)), "cy.tpu") { CandidateRadius = adv.Radius, CandidateCount = adv.Count });
            }
        }
        // A seam break is reported only when the texture has area.
        if (!hot && seamInfo.Break && areaTexture > 0)
            issues.Add(new EmbossToolIssue("seamBreak", Warn, EmbossToolParameterResolver.Phrase("seamBreak"), "r.ph"));
        return res with { Issues = issues.AsReadOnly() };
    }

    /// <summary>先頭の部品の面積以下の部品のうち、x・y が最小のものの重心を返す。</summary>
    private static CookieCutterPoint? FirstAt(Paths64 region) {
        // Returns null for an empty region. Callers then format NaN coordinates.
        var pieces = HandStampRegions.Pieces(region);
        if (pieces.Count == 0) return null;
        // The first piece's outer area is the cap. Pieces at or under it, within 1e-9, are
        // candidates.
        var least = HandStampRegions.OuterArea(pieces[0]);
        return CookieCutterPlanar.Centroid(pieces.Where(p => HandStampRegions.OuterArea(p) <= least + 1e-9)
            .OrderBy(p => Math.Round(p.Outer.Min(q => q.X), 6)).ThenBy(p => Math.Round(p.Outer.Min(q => q.Y), 6)).First().Outer);
    }

    /// <summary>外形の外にある単位の一覧を文言にする。</summary>
    private static string UnitsOut(IReadOnlyList<EmbossToolUnit> content, Paths64 o) {
        // Tests each unit's reference point against the outer region.
        var bad = content.Where(u => CookieCutterPlanar.Locate(o, new CookieCutterPoint(u.X, u.Y)) == CookieCutterPointLocation.Outside).ToArray();
        // When no reference point is outside, the spill came from units whose points lie inside,
        // so a generic edge phrase is used.
        if (bad.Length == 0) return EmbossToolParameterResolver.Phrase("array.edge");
        // The first three ids are listed. A count phrase is added only when more than three units
        // are outside.
        var more = bad.Length > 3 ? EmbossToolParameterResolver.Phrase("array.more", bad.Length) : "";
        return EmbossToolParameterResolver.Phrase("array.units", string.Join("、", bad.Take(3).Select(u => u.Id)), more);
    }
}
