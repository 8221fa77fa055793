/*
 * Computes the material layer of a stencil plate. It starts from the outer shape region and unions
 * the non-empty art items and laid-out text glyphs into the content set G. It subtracts G and the
 * holes to get the base material, adds the live bridges, and splits the result into pieces. From
 * those pieces it finds islands not joined to the root, floating fragments, thin webs and named
 * opening regions. Build runs these stages in order and returns a partial result on an error,
 * pending text or an exceeded edge budget. Compute caches Build under a SHA-256 hash of the spec
 * fields that KeyOf appends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using Pt = TorviNia.Core.Templates.CookieCutterPoint;
using R = TorviNia.Core.Templates.StencilParameterResolver;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>遮罩材質層的結果。</summary>
internal sealed record StencilMaterial
{
  /// <summary>
  /// One shared instance is the default for every Paths64 property, so a result that returns early
  /// leaves its unset geometry fields pointing here.
  /// </summary>
  private static readonly Paths64 Empty = new();

  /// <summary>外型層的結果。</summary>
  public required StencilOuterResult Outer { get; init; }

  /// <summary>有沒有板。</summary>
  public bool HasMaterial { get; init; }

  /// <summary>有文字還在等字形。</summary>
  public bool TextPending { get; init; }

  /// <summary>提醒。</summary>
  public IReadOnlyList<StencilIssue> Issues { get; init; } = [];

  /// <summary>外型輪廓集合。</summary>
  public Paths64 O { get; init; } = Empty;

  /// <summary>字形集合。</summary>
  public Paths64 G { get; init; } = Empty;

  /// <summary>集合 G 落在外型裡的部分。</summary>
  public Paths64 GIn { get; init; } = Empty;

  /// <summary>孔的聯集。</summary>
  public Paths64 H { get; init; } = Empty;

  /// <summary>外型減字形再減孔的板材料（加橋之前）。</summary>
  public Paths64 Base { get; init; } = Empty;

  /// <summary>板材料縮過 δ。</summary>
  public Paths64 BaseE { get; init; } = Empty;

  /// <summary>板材料加上橋。</summary>
  public Paths64 M { get; init; } = Empty;

  /// <summary>加橋的材料縮過 δ；存根、合法性只吃這個。</summary>
  public Paths64 ME { get; init; } = Empty;

  /// <summary>外型減材料的鏤空區。</summary>
  public Paths64 Opening { get; init; } = Empty;

  /// <summary>外型面積。</summary>
  public double AreaO { get; init; }

  /// <summary>字形面積。</summary>
  public double AreaG { get; init; }

  /// <summary>材料面積。</summary>
  public double AreaM { get; init; }

  /// <summary>外型與字形的輪廓頂點數。</summary>
  public int EdgeCount { get; init; }

  /// <summary>外型邊框。</summary>
  public CookieCutterBounds? BoxO { get; init; }

  /// <summary>加橋前板材料縮過 δ 後的分塊。</summary>
  public IReadOnlyList<CookieCutterPiece> BasePieces { get; init; } = [];

  /// <summary>根在 <see cref="BasePieces"/> 裡的索引。</summary>
  public int BaseRoot { get; init; } = -1;

  /// <summary>材料縮過 δ 後的所有塊。</summary>
  public IReadOnlyList<CookieCutterPiece> MePieces { get; init; } = [];

  /// <summary>根在 <see cref="MePieces"/> 裡的索引。</summary>
  public int FinalRoot { get; init; } = -1;

  /// <summary>各部位。</summary>
  public IReadOnlyList<StencilPart> Parts { get; init; } = [];

  /// <summary>每行文字。</summary>
  public IReadOnlyList<StencilTextLine> Text { get; init; } = [];

  /// <summary>孔。</summary>
  public IReadOnlyList<StencilHoleState> Holes { get; init; } = [];

  /// <summary>懸梁。</summary>
  public IReadOnlyList<StencilIslandState> Islands { get; init; } = [];

  /// <summary>橋。按橋的排列順序。</summary>
  public IReadOnlyList<StencilBridgeState> Bridges { get; init; } = [];

  /// <summary>漂浮的碎片。</summary>
  public IReadOnlyList<StencilFloating> Floating { get; init; } = [];

  /// <summary>細腰。</summary>
  public IReadOnlyList<StencilWeb> Webs { get; init; } = [];

  /// <summary>鏤空區的分塊。</summary>
  public IReadOnlyList<StencilOpening> Openings { get; init; } = [];

  /// <summary>算出遮罩的材質層。</summary>
  public static StencilMaterial Compute(StencilSpec spec, StencilTextInputs text,
    CancellationToken token)
  {
    // The token is captured by the factory, so cancellation can only interrupt the call that
    // actually runs Build for this key.
    return StencilGeometryCache.Result("mat|" + KeyOf(spec, text), () =>
      Build(spec, text, token));
  }

  /// <summary>分出一個集合的「塊」。</summary>
  public static IReadOnlyList<CookieCutterPiece> PiecesOf(Paths64 region)
  {
    // 與 HandStampRegions 共用，兩邊的塊索引一致。
    return HandStampRegions.Pieces(region);
  }

  /// <summary>計算鍵。不列的欄位不影響材質層。</summary>
  private static string KeyOf(StencilSpec spec, StencilTextInputs text)
  {
    // Numbers are formatted through the cache's own formatter, so equal values produce equal key
    // text.
    string N(double i) => StencilGeometryCache.Num(i);

    using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    void A(string? s) { h.AppendData(Encoding.UTF8.GetBytes((s ?? "\u0001") + "\0")); }

    var o = spec.Outer;
    A(o.Source);
    A(o.LibraryKey);
    A(N(o.W));
    A(N(o.H));
    A(N(o.CornerRadius));
    A(N(o.L));
    A(N(o.Rotation));
    // Drawing rings and ids count only when the source is "draw". Otherwise a fixed "-" is hashed,
    // so leftover drawing data of an unused source does not change the key.
    A(o.Source == "draw"
      ? StencilGeometryCache.RingsKey(o.Drawing?.Rings) + string.Join("\x1f", o.DrawIds) : "-");
    // Same rule for the SVG rings and resource, which count only when the source is "svg".
    A(o.Source == "svg"
      ? StencilGeometryCache.RingsKey(o.Svg?.Rings) + o.Svg?.Resource : "-");
    var pl = spec.Plate;
    A(N(pl.T));
    A(N(pl.Margin));
    A(N(pl.Web));
    A(N(pl.MinBridge));
    var ar = spec.Art;
    A(ar.On ? "1" : "0");
    A(N(ar.Dx));
    A(N(ar.Dy));
    A(N(ar.ScalePercent));
    A(N(ar.Rotation));
    A(N(ar.Width));
    // Active art items enter the key through their JSON text in list order, so reordering items
    // also changes the key.
    foreach (var i in ar.ActiveItems) A(((CookieCutterJsonObject)i).Json);
    foreach (var t in spec.Lines)
    {
      A(StencilText.Input(t).Key);
      A(t.On ? (text?.Glyphs(t.Line)?.Key ?? null) : "-");  // 關掉的那行的字形不影響
    }
    // Every bridge item is hashed, not only live ones, because Build places all of them and
    // reports the stale ones.
    foreach (var b in spec.BridgeList.Items) A(((CookieCutterJsonObject)b).Json);
    A(spec.HoleList.On ? "1" : "0");
    foreach (var p in spec.HoleList.ActiveItems) A(((CookieCutterJsonObject)p).Json);
    // The lowercase hex SHA-256 digest becomes the part of the cache key after "mat|".
    return Convert.ToHexStringLower(h.GetHashAndReset());
  }

  /// <summary>
  /// Stages run in a fixed order because each stage reads the previous one's sets: outer, art and
  /// text parts, G, holes, base pieces, islands, bridges, webs, openings. Cancellation is checked
  /// between the heavy stages.
  /// </summary>
  private static StencilMaterial Build(StencilSpec spec, StencilTextInputs text,
    CancellationToken token)
  {
    var issues = new List<StencilIssue>();

    // ── 外型 ──────────────────────────────────────────────────────────
    var outer = StencilOuter.Evaluate(spec.Outer);
    // Outer-shape issues come first. Any error among them returns with only Outer and O set, and
    // HasMaterial stays false.
    issues.AddRange(outer.Issues);
    var result = new StencilMaterial { Outer = outer, O = outer.Region };

    if (issues.Any(i => i.IsError))
    {
      return result with { Issues = issues.AsReadOnly() };
    }

    var o = outer.Region;
    double areaO = CookieCutterPlanar.Area(o);
    var boxO = CookieCutterPlanar.Bounds(o);
    result = result with { AreaO = areaO, BoxO = boxO };

    // Cancellation checkpoint after the outer stage.
    token.ThrowIfCancellationRequested();

    // ── 圖遮罩 ────────────────────────────────────────────────────────
    var art = StencilArt.Build(spec.Art, token);

    var parts = new List<StencilPart>();
    foreach (var it in art.Items)
    {
      // Art items whose region came out empty produce no part, so they never join G and never name
      // an island.
      if (it.Region.Count > 0)
      {
        parts.Add(new StencilPart(
          R.ItemKey(it.Item.Id), StencilPartKind.Item, it.Region, R.ItemName(it.Item))
        { Item = it.Item });
      }
    }

    // ── 文字 ──────────────────────────────────────────────────────────
    var lines = spec.Lines.Select(l =>
      StencilText.Layout(l, l.Enabled ? text?.Glyphs(l.Line) : null)).ToArray();

    foreach (var l in spec.Lines)
    {
      if (l.Empty)
      {
        // An empty line is only an info issue and does not stop the build.
        issues.Add(new StencilIssue("textEmpty", "info",
          R.Phrase("textEmpty", StencilTemplateDefinition.LineName(l.Line)),
          StencilTemplateDefinition.LineKey(l.Line, "s")));
      }
    }

    for (int i = 0; i < lines.Length; i++)
    {
      if (lines[i].State == HandStampTextLineState.Missing)
      {
        var li = spec.Lines[i];
        // Missing characters are joined with an ideographic comma. Kind "nofont" is reported as
        // "unavailable", "noref" as "noref", and any other kind as "missing".
        string list = string.Join("、", lines[i].Missing.Select(m =>
          R.GlyphMissingItem(new Rune(m.CodePoint), m.Kind switch
          {
            "nofont" => "unavailable", "noref" => "noref", _ => "missing"
          })));
        issues.Add(new StencilIssue("glyphMissing", "error",
          R.Phrase("glyphMissing", StencilTemplateDefinition.LineName(li.Line), li.Text, list),
          StencilTemplateDefinition.LineKey(li.Line, "s")));
      }
    }

    // Text and the art parts are stored before the error and pending checks, so an early result
    // still carries the text layout.
    result = result with { Text = lines, Parts = parts.AsReadOnly() };

    if (issues.Any(i => i.IsError)) return result with { Issues = issues.AsReadOnly() };

    // While any line is still waiting for glyphs, no material is computed and the result is
    // flagged TextPending instead.
    if (lines.Any(l => l.State == HandStampTextLineState.Pending))
    {
      return result with { Issues = issues.AsReadOnly(), TextPending = true };
    }

    foreach (var l in lines)
    {
      foreach (var g in l.Glyphs)
      {
        parts.Add(new StencilPart(g.Key, StencilPartKind.Glyph, g.Region,
          R.GlyphName(g.Line, g.Scalar, g.Index))
        {
          Line = g.Line, Index = g.Index, Character = g.Scalar, Contours = g.Contours
        });
      }
    }

    // 集合 G = 各部位的聯集。
    var regions = parts.Select(p => p.Region).ToArray();
    // The union is cached by the geometry keys of all part regions in order. With no parts, G is
    // empty and Union is never called.
    var gr = regions.Length == 0 ? new Paths64()
      : StencilGeometryCache.Region("gu|" + string.Join("|", regions.Select(StencilGeometryCache.GeoKey)),
        () => CookieCutterPlanar.Union(regions));

    double areaG = CookieCutterPlanar.Area(gr);
    // When parts overlap, the sum of their areas exceeds the union area. Example: two 10 mm² parts
    // sharing 2 mm² give sum 20 and areaG 18. The gap of 2 is above 1e-4, so an artOverlap info is
    // added.
    double sum = regions.Sum(CookieCutterPlanar.Area);

    // 各部位兩兩不重疊才是設計值。
    if (regions.Length > 1 && sum - areaG > 1e-4)
    {
      issues.Add(new StencilIssue("artOverlap", "info",
        R.Phrase("artOverlap", R.R(areaG, 3), R.R(sum, 3)), "i.src"));
    }

    // Having no content means the stencil has nothing cut out. This is a warning, and the build
    // goes on.
    if (gr.Count == 0) issues.Add(new StencilIssue("noOpening", "warn", R.Phrase("noOpening"), "t1.s"));

    if (gr.Count > 0)
    {
      // Spill is the content lying outside the outer shape. Any spill above 1e-6 is an error,
      // pointed at the text field for text-only stencils and at the art offset otherwise.
      var spill = CookieCutterPlanar.Difference(gr, o);
      double areaSpill = CookieCutterPlanar.Area(spill);

      if (areaSpill > 1e-6)
      {
        var at = HandStampRegions.FirstCentroid(spill);
        issues.Add(new StencilIssue("contentOut", "error",
          R.Phrase("contentOut", R.R(areaSpill, 3), R.R(at?.X ?? double.NaN, 1), R.R(at?.Y ?? double.NaN, 1)),
          spec.TextOn && !spec.Art.On ? "t1.y" : "i.dx", at) { Area = areaSpill });
      }

      // 安全面積：板緣要留 margin 的寬度。
      var fst = StencilFace.Domains(outer, spec.Plate.Margin);
      // Margin checks run only when the margin domains were computed and the margin is positive.
      double mg = spec.Plate.Margin;

      if (fst.Ok && mg > 0)
      {
        if (fst.Allowed.Count == 0)
        {
          // A margin that leaves no allowed area at all gets one marginAll warning instead of a
          // per-area report.
          issues.Add(new StencilIssue("marginAll", "warn", R.Phrase("marginAll", R.R(mg, 2)), "k.m"));
        }
        else
        {
          var over = CookieCutterPlanar.Difference(gr, fst.Allowed);
          double areaOver = CookieCutterPlanar.Area(over);

          // marginIn is skipped when content already spills outside the outer shape, so the same
          // overflow is not reported twice.
          if (areaOver > 1e-6 && !(areaSpill > 1e-6))
          {
            var at = HandStampRegions.FirstCentroid(over);
            issues.Add(new StencilIssue("marginIn", "warn",
              R.Phrase("marginIn", R.R(areaOver, 3), R.R(mg, 2), R.R(at?.X ?? double.NaN, 1), R.R(at?.Y ?? double.NaN, 1)),
              "k.m", at) { Area = areaOver });
          }
        }
      }
    }

    // 線寬太細的項目，最多提三個。
    foreach (var t in art.LineThin.Take(3))
    {
      // Up to three items flagged thin by StencilArt are reported. Each uses its effective width
      // under the global art width, and its source width is quoted when known.
      double effective = t.Item.EffectiveWidth(spec.Art.Width);
      string src = t.Item.SourceWidth is double sw ? R.Phrase("lineThin.src", R.R(sw, 3)) : "";
      issues.Add(new StencilIssue("lineThin", "warn",
        R.Phrase("lineThin", R.ItemName(t.Item), R.R(effective, 3), R.R(0.6, 2), src),
        "k.w", HandStampRegions.FirstCentroid(t.Region)) { Item = t.Item.Id, Width = effective });
    }

    // ── 增量邊預算中止 ────────────────────────────────────────────────
    int edgeCount = o.Sum(p => p.Count) + gr.Sum(p => p.Count);
    result = result with { EdgeCount = edgeCount, G = gr, AreaG = areaG };

    if (edgeCount > 60000)
    {
      issues.Add(new StencilIssue("edgeBudget", "error",
        R.Phrase("edgeBudget",
          edgeCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
          60000.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)), null));
      return result with { Issues = issues.AsReadOnly() };
    }

    // ── 孔 ────────────────────────────────────────────────────────────
    var holes = spec.HoleList.ActiveItems.Select(h =>
    {
      // A hole with a diameter of zero or less gets an empty region. It still appears in Holes but
      // is left out of holesOk and every geometric check.
      double r = h.Diameter / 2;
      Paths64 region = h.Diameter > 0
        ? CookieCutterPlanar.Region([CookieCutterShapes.CircleRing(h.X, h.Y, r, 0.01)], FillRule.NonZero)
        : new Paths64();

      return new StencilHoleState(h.Id, R.HoleName(h), h.Diameter,
        new CookieCutterPoint(h.X, h.Y), region);
    }).ToArray();

    var holesOk = holes.Where(h => h.Region.Count > 0).ToArray();
    var hr = holesOk.Length == 0 ? new Paths64()
      : CookieCutterPlanar.Union(holesOk.Select(h => h.Region));

    foreach (var h in holesOk)
    {
      // Any part of a hole outside the outer shape above 1e-6 is an error on that hole.
      double spill = CookieCutterPlanar.Area(CookieCutterPlanar.Difference(h.Region, o));

      if (spill > 1e-6)
      {
        issues.Add(new StencilIssue("holeOut", "error",
          R.Phrase("holeOut", h.Role, R.R(h.Center.X, 2), R.R(h.Center.Y, 2), R.R(h.Diameter, 2), R.R(spill, 3)),
          StencilTemplateDefinition.HoleKey(h.Id, "x"), h.Center) { Hole = h.Id, Area = spill });
      }

      // 孔不得挖到輸出內容。
      double hit = gr.Count == 0 ? 0 : CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(h.Region, gr));

      if (hit > 1e-6)
      {
        issues.Add(new StencilIssue("holeContent", "error",
          R.Phrase("holeContent", h.Role, R.R(hit, 3)),
          StencilTemplateDefinition.HoleKey(h.Id, "x"), h.Center) { Hole = h.Id, Area = hit });
      }
    }

    // 孔與孔不得相交。
    for (int i = 0; i < holesOk.Length; i++)
    {
      // Each pair is tested once. The issue is attached to the later hole j in list order.
      for (int j = i + 1; j < holesOk.Length; j++)
      {
        if (CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(holesOk[i].Region, holesOk[j].Region)) > 1e-6)
        {
          issues.Add(new StencilIssue("holeOverlap", "error",
            R.Phrase("holeOverlap", holesOk[i].Role, holesOk[j].Role),
            StencilTemplateDefinition.HoleKey(holesOk[j].Id, "x"), holesOk[j].Center) { Hole = holesOk[j].Id });
        }
      }
    }

    token.ThrowIfCancellationRequested();

    // ── 懸梁 ──────────────────────────────────────────────────────────
    double delta = 0.005;

    string basis = StencilGeometryCache.GeoKey(o) + "|" + StencilGeometryCache.GeoKey(gr) + "|" +
      StencilGeometryCache.GeoKey(hr);
    // Base material is O minus G minus H, cached by the geometry keys of those three sets. Empty G
    // or H skips its subtraction.
    var preview = StencilGeometryCache.Region("base|" + basis, () =>
    {
      var cut = gr.Count > 0 ? CookieCutterPlanar.Difference(o, gr) : o;
      return hr.Count > 0 ? CookieCutterPlanar.Difference(cut, hr) : cut;
    });
    var shrunkBase = StencilGeometryCache.Offset(preview, -delta);
    var pieces0 = PiecesOf(shrunkBase);
    // pieces0 and root describe the material before bridges. Diagnose later uses them to find
    // which pieces a bridge's ends sit on.
    int root = StencilIslands.RootOf(pieces0, o);

    // 認出每一塊懸梁。
    var idList = new List<(StencilIslandIdentity Id, Pt At, int Index)>();

    for (int i = 0; i < pieces0.Count; i++)
    {
      if (i == root) continue;
      var pp = pieces0[i];
      // The representative point is the center of the largest inscribed circle when one is found,
      // else the outer-ring centroid. The inscribed center lies inside the piece even for concave
      // shapes.
      Pt rep = CookieCutterPlanar.MaxInscribedCircle(pp.Region, 0.05, 400_000) is { } c ? c.Center
        : CookieCutterPlanar.Centroid(pp.Outer);
      idList.Add((StencilIslands.Identify(parts, rep), rep, i));
    }

    var seen = new Dictionary<string, int>(StringComparer.Ordinal);
    var raw = idList.Select(t => (t.Id, t.At)).ToArray();
    var islands = new List<StencilIslandState>(idList.Count);

    foreach (var t in idList)
    {
      string key = t.Id.Key;

      // Repeated identity keys get a suffix. The first keeps the plain key, the second becomes
      // key#2, the third key#3.
      if (seen.TryGetValue(key, out int k)) { seen[key] = ++k; key += "#" + k; }
      else seen[key] = 1;
      // Connection, component and via are placeholders here. They are filled in after the bridged
      // material is split.
      islands.Add(new StencilIslandState(
        key, StencilIslands.NameOf(t.Id, t.At, raw), t.At,
        CookieCutterPlanar.Area(pieces0[t.Index].Region), t.Index,
        pieces0[t.Index].Region, false, -1, [], t.Id.Part is null) { PartKey = t.Id.Part?.Key ?? "" });
    }

    // 橋：活的才參與；死的只出提醒。
    var briRaw = spec.BridgeList.Items.Select(b => Place(b, spec, parts, islands, o, hr, gr)).ToList();
    // Only live bridges add material. Stale ones only produce a bridgeStale warning naming the
    // reason found by Place.
    var liveB = briRaw.Where(b => b.Live).ToList();

    foreach (var b in briRaw.Where(b => b.Stale))
    {
      issues.Add(new StencilIssue("bridgeStale", "warn", R.Phrase("bridgeStale", b.Id, b.Why),
        StencilTemplateDefinition.BridgeKey(b.Id, "cx"))
      { Bridge = b.Id });
    }

    var rects = liveB.Select(x => x.Piece).Where(r => r.Count > 0).ToArray();
    // keep is M: the base material joined with the full clipped bridge pieces. It is what webs,
    // openings and AreaM are computed from.
    var keep = rects.Length == 0 ? preview
      : CookieCutterPlanar.Union(new[] { preview }.Concat(rects));

    // 加上縮過 δ 的橋，再縮 δ 取材料分塊；存根與合法性都吃這個。
    var keepRects = liveB.Select(x => x.Shrunk).Where(r => r.Count > 0).ToArray();
    // ME joins the base with the δ-shrunk bridges and then shrinks the whole by δ. Pieces are
    // split from this set, so islands, floating parts and stubs follow the bridged topology.
    var shrunk = StencilGeometryCache.Offset(keepRects.Length == 0 ? preview
      : CookieCutterPlanar.Union(new[] { preview }.Concat(keepRects)), -delta);
    var pieces = PiecesOf(shrunk);
    int finalRoot = StencilIslands.RootOf(pieces, o);

    // Returns the first final piece that contains the point, or -1 when the point lies in none.
    int PieceAt(Pt pt)
    {
      for (int pi = 0; pi < pieces.Count; pi++)
        if (CookieCutterPlanar.Contains(pieces[pi].Region, pt)) return pi;
      return -1;
    }

    // 每塊懸梁接到了哪一塊，用材料分塊索引判定。
    for (int i = 0; i < islands.Count; i++)
    {
      var ik = islands[i];
      int bi = PieceAt(ik.At);
      var via = liveB.Where(x => x.Shrunk.Count > 0 &&
        CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(x.Shrunk, ik.Region)) > 1e-6).Select(x => x.Id).ToArray();

      // An island counts as connected only when its representative point lies in the final root
      // piece. Via lists each live bridge whose shrunk shape overlaps the island by more than
      // 1e-6.
      islands[i] = ik with { Connected = bi >= 0 && bi == finalRoot, Component = bi, Via = via };
    }

    // A final piece that is neither the root nor the piece holding some island's point is
    // floating. The -1 of an unplaced island in this set matches no index.
    var used = islands.Select(k => k.Component).Append(finalRoot).ToHashSet();
    var floating = pieces.Select((c, i) => (Piece: c, Index: i))
      .Where(z => !used.Contains(z.Index))
      .Select(z => new StencilFloating(CookieCutterPlanar.Centroid(z.Piece.Outer), CookieCutterPlanar.Area(z.Piece.Region)))
      .ToArray();

    token.ThrowIfCancellationRequested();

    // ── 懸梁診斷 ──────────────────────────────────────────────────────
    var gIn = gr.Count > 0 ? CookieCutterPlanar.Intersect(gr, o) : new Paths64();
    double bmin = spec.Plate.MinBridge;
    for (int i = 0; i < briRaw.Count; i++)
    {
      // Diagnosis replaces entries in place, so Bridges keeps the original bridge order and stale
      // or bad states stay as Place built them.
      if (briRaw[i].Live)
        briRaw[i] = Diagnose(briRaw[i], keep, gIn, pieces0, root, islands, bmin, issues);
    }

    // 沒接到根的懸梁。
    foreach (var k in islands.Where(k => !k.Connected))
    {
      string via = k.Via.Count > 0 ? R.Phrase("islandFree.via", string.Join("、", k.Via)) : "";
      issues.Add(new StencilIssue("islandFree", "error",
        R.Phrase("islandFree", k.Name, R.R(k.Area, 2), R.R(k.At.X, 1), R.R(k.At.Y, 1), via), null, k.At)
      { Island = k.Key, Area = k.Area });
    }

    foreach (var z in floating)
    {
      issues.Add(new StencilIssue("bridgeFloat", "error",
        R.Phrase("bridgeFloat", R.R(z.At.X, 1), R.R(z.At.Y, 1), R.R(z.Area, 3)), "br.w", z.At) { Area = z.Area });
    }

    // ── 細腰 ──────────────────────────────────────────────────────────
    token.ThrowIfCancellationRequested();
    // FindWebs returns every thin spot, but only the first three become webThin warnings.
    var webs = FindWebs(keep, spec.Plate.Web, briRaw, token);

    foreach (var w in webs.Take(3))
    {
      issues.Add(new StencilIssue("webThin", "warn",
        R.Phrase("webThin", R.R(w.At.X, 1), R.R(w.At.Y, 1), R.R(spec.Plate.Web, 2),
          R.Phrase(w.Whole ? "webThin.whole" : "webThin.neck"), R.R(w.Area, 3)), "k.web", w.At) { Area = w.Area });
    }

    // ── 鏤空區 ─────────────────────────────────────────────────────────
    var opening = CookieCutterPlanar.Difference(o, keep);
    var openings = FindOpenings(opening, holesOk, parts, token);

    result = result with
    {
      HasMaterial = true,
      Issues = issues.AsReadOnly(),
      GIn = gIn,
      H = hr,
      Base = preview,
      BaseE = shrunkBase,
      M = keep,
      ME = shrunk,
      Opening = opening,
      AreaM = CookieCutterPlanar.Area(keep),
      BasePieces = pieces0,
      BaseRoot = root,
      MePieces = pieces,
      FinalRoot = finalRoot,
      Parts = parts.AsReadOnly(),
      Holes = holes,
      Islands = islands.AsReadOnly(),
      Bridges = briRaw.AsReadOnly(),
      Floating = floating,
      Webs = webs,
      Openings = openings
    };

    return result;
  }

  /// <summary>依錨定位一座橋。錨解不出時回 Stale 狀態。</summary>
  private static StencilBridgeState Place(StencilBridge b, StencilSpec spec,
    IReadOnlyList<StencilPart> parts, IReadOnlyList<StencilIslandState> islands, Paths64 o, Paths64 h, Paths64 g)
  {
    // An anchor with an empty or missing island key means the bridge is placed in plain
    // coordinates with the identity frame.
    var anc = b.Anchor;

    // Island 空白＝定座標、"root"＝根板本身。
    bool hasIsland = anc?.Island is { Length: > 0 };
    // The anchor resolves when there is no island key, when the key is "root", or when some island
    // has exactly that key.
    bool resolved = !hasIsland || anc!.Island == "root" ||
      islands.Any(x => x.Key == anc.Island);
    var fr = hasIsland ? AnchorFrame(anc!.Island!, spec, parts) : StencilFrame.Identity;

    // The stale reason depends on the anchor kind: glyph, item, or any other encoded key.
    if (!resolved || fr == null)
    {
      string why = !hasIsland ? R.Phrase("bridgeStale.noAnchor") :
        R.ParseAnchorKey(anc!.Island!).Kind switch
        {
          "glyph" => R.Phrase("bridgeStale.glyph", anc.Island),
          "item" => R.Phrase("bridgeStale.item", anc.Island),
          _ => R.Phrase("bridgeStale.enc", anc.Island)
        };
      return new StencilBridgeState { Id = b.Id, Source = b, Stale = true, Why = why };
    }

    // A frame is passed to placement only when the anchor stores one. Otherwise the bridge is
    // placed without a frame.
    var pl = R.PlaceBridge(b, anc?.Frame, anc?.Frame is null ? null : fr);
    var ring = StencilBridges.Rect(pl, 0);
    // A placement that yields no rectangle returns a Bad state with only the placement and reason,
    // and no geometry.
    if (ring == null)
    {
      return new StencilBridgeState { Id = b.Id, Source = b, Placement = pl, Bad = true,
        Why = R.Phrase("bridge.bad") };
    }

    var shape = CookieCutterPlanar.Region([ring], FillRule.NonZero);
    // The bridge piece is clipped to the outer shape and has the holes removed, so it never adds
    // material outside O or inside a hole.
    var piece = CookieCutterPlanar.Intersect(shape, o);

    if (h.Count > 0) piece = CookieCutterPlanar.Difference(piece, h);

    // 存根用縮過 δ 的橋來判定。
    var shrunk = new Paths64();
    // This rectangle uses the same 0.005 δ as Build. Its clipped copy, Shrunk, is what stub and
    // end checks measure.
    var ringR = StencilBridges.Rect(pl, 0.005);

    if (ringR != null)
    {
      shrunk = CookieCutterPlanar.Intersect(
        CookieCutterPlanar.Region([ringR], FillRule.NonZero), o);
      if (h.Count > 0) shrunk = CookieCutterPlanar.Difference(shrunk, h);
    }

    return new StencilBridgeState
    {
      Id = b.Id,
      Source = b,
      Placement = pl,
      Moved = R.BridgeMoved(pl, b),
      Ring = ring,
      Piece = piece,
      Shrunk = shrunk,
      OutArea = CookieCutterPlanar.Area(CookieCutterPlanar.Difference(shape, o)),
      CutArea = h.Count > 0 ? CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(shape, h)) : 0,
      InOpeningArea = g.Count > 0 ? CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(shape, g)) : 0,
    };
  }

  /// <summary>錨懸梁的參考系。Glyph 吃字內 frame、Item 吃 mm 化過 shape transform、其他 identity、
  /// 解不出來 null（判 Stale）。</summary>
  internal static StencilFrame? AnchorFrame(string key, StencilSpec spec, IReadOnlyList<StencilPart> parts)
  {
    var k = R.ParseAnchorKey(key);
    switch (k.Kind)
    {
    case "glyph":
      {
        var part = parts.FirstOrDefault(p => p.Key == k.PartKey);
        // 字不在了交給 Stale；有字則字內 frame 直接採用。
        return part is null
            ? (StencilFrame?)null
            : StencilBridges.GlyphFrame(part.Region, spec.Line(part.Line!));
      }
    case "item":
      {
        // 找得到特徵才送 mm 化過的 shape transform；找不到送 null → 呼叫端判 Stale。
        if (!parts.Any(p => p.Key == k.PartKey)) return null;
        // Every item anchor gets the same art-wide transform rather than one per item, once the
        // anchored part is known to exist.
        var tr = StencilArt.TransformOf(spec.Art);
        return new StencilFrame(tr.Dx, tr.Dy, tr.Scale, tr.Rotation);
      }
    default:
      return StencilFrame.Identity;
    }
  }

  /// <summary>診斷一座活的橋：兩端接到哪一塊、有效寬度、被孔切到多少、遮住多少字，
  /// 出提醒並寫回狀態。</summary>
  private static StencilBridgeState Diagnose(StencilBridgeState x, Paths64 m, Paths64 gIn,
    IReadOnlyList<CookieCutterPiece> basePieces, int baseRoot,
    IReadOnlyList<StencilIslandState> islands, double bmin, List<StencilIssue> issues)
  {
    var q = x.Placement!.Value;
    double eps = 0.005;
    // The placement angle is in degrees; ux, uy is the unit axis along the bridge length.
    double ang = q.Angle * Math.PI / 180;
    double ux = Math.Cos(ang),
      uy = Math.Sin(ang),
      hl = q.Length / 2;

    // End points are pulled in by 2ε from each tip. Example: length 4 gives hl 2, so the probes
    // sit 1.99 from the center on each side.
    Pt End(int sgn) => new Pt(q.Cx + sgn * (hl - 2 * eps) * ux, q.Cy + sgn * (hl - 2 * eps) * uy);

    // Ends are looked up in the pre-bridge pieces, so they land on the material the bridge is
    // meant to join. -1 means the end is over no material.
    int Piece(int sgn)
    {
      var h = End(sgn);
      for (int i = 0; i < basePieces.Count; i++)
        if (CookieCutterPlanar.Contains(basePieces[i].Region, h)) return i;
      return -1;
    }

    // An end is named root, the island whose index matches, generic material, or dangling when it
    // lies in no piece.
    string Name(int bi) => bi >= 0
        ? (bi == baseRoot ? R.Phrase("bridge.end.root") : islands.FirstOrDefault(k => k.Index == bi)?.Name ?? R.Phrase("bridge.end.material"))
        : R.Phrase("bridge.end.dangling");

    double Inter(int bi)
    {
      // Overlap of the shrunk bridge with the end's piece. A bridge that only touches a piece edge
      // scores near zero here.
      return bi < 0 || x.Shrunk.Count == 0
        ? 0
        : CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(x.Shrunk, basePieces[bi].Region));
    }

    string Key(string f) => StencilTemplateDefinition.BridgeKey(x.Id, f);

    void Issue(string code, string level, string text, string field, Pt? at,
      double? width = null, double? area = null)
    {
      issues.Add(new StencilIssue(code, level, text, field, at) { Bridge = x.Id, Width = width, Area = area });
    }

    int ei = Piece(-1), ej = Piece(1);
    double ai = Inter(ei), aj = Inter(ej);
    var w = StencilBridges.EffectiveWidth(q, m);
    var occl = StencilBridges.Occlusion(q, gIn);
    string ni = Name(ei), nj = Name(ej);
    string label = R.Phrase("bridge.label", x.Id, R.Phrase("bridge.ends", ni, nj));
    var ctr = new Pt(q.Cx, q.Cy);

    // Dangling, idle and touch are exclusive, checked in that order. The checks after this block
    // are independent and can all fire.
    if (ei < 0 || ej < 0)
    {
      // 有一端沒落在任何一塊材料上。
      Issue("bridgeDangling", "error", R.Phrase("bridgeDangling", label),
        Key("len"), ei < 0 ? End(-1) : End(1));
    }
    else if (ei == ej)
    {
      // 兩端落在同一塊。
      Issue("bridgeIdle", "warn",
        R.Phrase("bridgeIdle", label, R.R(occl.Length, 2)),
        Key("cx"), ctr);
    }
    else if (ai <= 1e-6 || aj <= 1e-6)
    {
      // Both ends sit on different pieces, but the shrunk bridge barely overlaps one of them, so
      // the joint is only touching.
      Issue("bridgeTouch", "error", R.Phrase("bridgeTouch", label, R.R(ai, 4) + "／" + R.R(aj, 4)), Key("len"),
        new Pt(q.Cx, q.Cy));
    }

    if (x.CutArea > 1e-6)
    {
      // A cut bridge is an error only when its remaining effective width is at most 2ε, which is
      // 0.01, and a warning otherwise.
      bool kill = w.Width <= 2 * eps;
      Issue("bridgeCut", kill ? "error" : "warn",
        kill ? R.Phrase("bridgeCut", label, R.R(x.CutArea, 3))
             : R.Phrase("bridgeCut.warn",
          label, R.R(x.CutArea, 3), R.R(w.Width, 3)),
        Key("cx"), w.At, w.Width, x.CutArea);
    }

    // Widths at or under 2ε were already handled as cut. The 1e-7 slack lets a width equal to the
    // minimum bridge width pass.
    if (w.Width > 2 * eps && w.Width < bmin - 1e-7)
    {
      Issue("bridgeThin", "warn",
        R.Phrase("bridgeThin", label, R.R(w.Width, 4), R.R(w.At.X, 2), R.R(w.At.Y, 2),
          R.R(q.Width, 3), R.R(bmin, 2)), Key("w"), w.At, w.Width);
    }

    if (x.OutArea > 1e-6)
      Issue("bridgeOut", "info", R.Phrase("bridgeOut", label, R.R(x.OutArea, 3)), Key("len"), new Pt(q.Cx, q.Cy), area: x.OutArea);

    // A bridge whose ends both sit on material but that crosses no content covers no gap, so it is
    // noted as info.
    if (x.InOpeningArea <= 1e-6 && ei >= 0 && ej >= 0)
    {
      Issue("bridgeNoGap", "info", R.Phrase("bridgeNoGap", label),
        Key("cx"), new Pt(q.Cx, q.Cy));
    }

    return x with { EndA = ei, EndB = ej, EndNameA = ni, EndNameB = nj, Label = label,
      OverlapA = ai, OverlapB = aj, EffectiveWidth = w.Width, WidthAt = w.At,
      Occlusion = occl.Length, OcclusionSegments = occl.Segments };
  }

  /// <summary>材料裡比 web 還細的地方：整塊都細的碎片，以及收殼再長回來後夾在兩塊之間
  /// 的細頸。落在橋（外擴 web）裡的不算。</summary>
  private static StencilWeb[] FindWebs(Paths64 m, double web, IReadOnlyList<StencilBridgeState> bridges,
    CancellationToken token)
  {
    if (m.Count == 0 || !(web > 0) || !double.IsFinite(web)) return [];

    // The radius sits just under half the web width. A strip exactly web wide therefore keeps a
    // 2e-6 core after shrinking and is not flagged.
    double r = web / 2 - 1e-6;

    var cand = new List<StencilWeb>();
    var whole = new List<StencilWeb>();

    var rects = bridges.Where(b => b.Live).Select(b => b.Placement!.Value).Select(q =>
    {
      // Each live bridge rectangle is grown by the web width on every side. Thin spots inside
      // these zones are ignored.
      var qr = q with { Width = q.Width + 2 * web, Length = q.Length + 2 * web };
      return StencilBridges.Rect(qr, 0);
    })
      .OfType<IReadOnlyList<Pt>>().ToArray();
    var regions = rects.Select(x => CookieCutterPlanar.Region([x], FillRule.NonZero)).ToArray();

    // A spot is in a bridge when its point lies in a grown rectangle, or when a grown rectangle
    // covers more than half the piece's outer area.
    bool InBridge(Pt c, CookieCutterPiece? l)
    {
      for (int k = 0; k < rects.Length; k++)
      {
        if (StencilIslands.PointInRing(c, rects[k])) return true;

        if (l is not null &&
          CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(l.Region, regions[k])) >
          0.5 * Math.Abs(CookieCutterPlanar.SignedArea(l.Outer))) return true;
      }

      return false;
    }

    foreach (var l in PiecesOf(m))
    {
      token.ThrowIfCancellationRequested();

      var shrunk = StencilGeometryCache.Offset(l.Region, -r);
      double totalArea = Math.Abs(CookieCutterPlanar.SignedArea(l.Outer));

      // Nothing survives the shrink, so the whole piece is thinner than the web width. It is
      // reported once at its centroid.
      if (shrunk.Count == 0)
      {
        // 整塊都比 web 細。
        var at = CookieCutterPlanar.Centroid(l.Outer);

        if (!InBridge(at, null))
          whole.Add(new StencilWeb(at, totalArea, true));

        continue;
      }

      // 收殼後分成兩塊以上，才可能有細頸。
      var eps = PiecesOf(shrunk);
      // With fewer than two cores left after shrinking there is no neck between cores to find.
      if (eps.Count < 2) continue;
      // Shrinking then growing back removes the necks and narrow edges. The difference below is
      // exactly what was removed.
      var grown = StencilGeometryCache.Offset(shrunk, r);
      var index = eps.Select(x => CookieCutterEdgeIndex.Build(x.Region)).ToArray();
      var boxes = eps.Select(x => CookieCutterPlanar.Bounds(x.Region)!.Value).ToArray();

      bool Near(CookieCutterPiece p, int k)
      {
        // Bounding boxes are rejected first. Then about every fortieth share of outer vertices is
        // probed, so 100 vertices give step 2 and 50 probes.
        double tol = r + 0.05;
        if (CookieCutterPlanar.Bounds(p.Region) is not { } bb ||
          bb.X0 > boxes[k].X1 + tol || bb.X1 < boxes[k].X0 - tol ||
          bb.Y0 > boxes[k].Y1 + tol || bb.Y1 < boxes[k].Y0 - tol) return false;

        int step = Math.Max(1, p.Outer.Count / 40);
        for (int e = 0; e < p.Outer.Count; e += step)
        {
          if (index[k].Distance(CookieCutterPlanar.Q(p.Outer[e].X), CookieCutterPlanar.Q(p.Outer[e].Y)) <= tol)
            return true;
        }
        return false;
      }

      // 細頸要同時貼著兩塊收殼後的殘塊。
      bool TouchesTwo(CookieCutterPiece p)
      {
        int n = 0;
        // Counting stops at two, since a neck only needs to lie near two distinct cores.
        for (int k = 0; k < eps.Count && n < 2; k++)
          if (Near(p, k)) n++;
        return n >= 2;
      }

      // Removed bits under 1e-4 area or touching fewer than two cores are dropped. The rest are
      // sorted largest first.
      var segs =
        PiecesOf(CookieCutterPlanar.Difference(l.Region, grown))
        .Select(x => (P: x, At: CookieCutterPlanar.Centroid(x.Outer),
          A: Math.Abs(CookieCutterPlanar.SignedArea(x.Outer))))
        .Where(x => x.A > 1e-4)
        .Where(x => TouchesTwo(x.P))
        .OrderByDescending(x => x.A).ToArray();

      // At most four necks per piece are kept after bridge zones are excluded. Necks are listed
      // before whole thin pieces.
      cand.AddRange(segs.Where(z => !InBridge(z.At, z.P)).Take(4)
        .Select(z => new StencilWeb(z.At, z.A, false)));
    }

    return cand.Concat(whole).ToArray();
  }

  /// <summary>鏤空區的分塊：落在孔裡的以孔命名，其餘以碰到的部位命名。</summary>
  private static StencilOpening[] FindOpenings(Paths64 opening, StencilHoleState[] holes,
    List<StencilPart> parts, CancellationToken token)
  {
    var list = new List<StencilOpening>();
    var partBoxes = parts.Select(p => CookieCutterPlanar.Bounds(p.Region)).ToArray();

    foreach (var piece in PiecesOf(opening))
    {
      token.ThrowIfCancellationRequested();

      // The label point uses the same inscribed-circle rule as islands, so it lies inside the
      // opening piece.
      Pt at = CookieCutterPlanar.MaxInscribedCircle(piece.Region, 0.05, 400_000) is { } c ? c.Center
        : CookieCutterPlanar.Centroid(piece.Outer);
      // A piece whose label point lies in any hole is treated as a hole opening and named after
      // those holes.
      var inHoles = holes.Where(h => CookieCutterPlanar.Contains(h.Region, at)).ToArray();
      var box = CookieCutterPlanar.Bounds(piece.Region)!.Value;

      var touched = new List<StencilPart>();
      for (int t = 0; t < parts.Count; t++)
      {
        if (partBoxes[t] is not { } pb) continue;
        // A bounding-box test skips parts that cannot overlap before the exact intersection is
        // computed.
        if (pb.X0 > box.X1 || pb.X1 < box.X0 || pb.Y0 > box.Y1 || pb.Y1 < box.Y0) continue;
        if (CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(piece.Region, parts[t].Region)) > 1e-6)
          touched.Add(parts[t]);
      }

      bool isHole = inHoles.Length != 0;
      // Touched parts are de-duplicated by key and sorted ordinally, so the opening key does not
      // depend on part order.
      var hit = touched.DistinctBy(p => p.Key).OrderBy(p => p.Key, StringComparer.Ordinal).ToArray();
      string[] refs = isHole
        ? inHoles.Select(h => R.HoleOpeningKey(h.Id)).OrderBy(k => k, StringComparer.Ordinal).ToArray()
        : hit.Select(p => p.Key).ToArray();
      // With no hole and no touched part, the key falls back to a hash of the label point's
      // position.
      string key = refs.Length != 0 ? string.Join("+", refs) : "open:" + StencilIslands.PositionHash(at);
      string name = isHole
        ? string.Join("＋", inHoles.Select(h => h.Role))
        : R.OpeningName(hit.Select(p => R.Phrase("open.part", p.Kind == StencilPartKind.Glyph ? p.Character : p.Name)));

      list.Add(new StencilOpening(key, piece.Region, at, isHole, CookieCutterPlanar.Area(piece.Region), refs, name));
    }

    return list.ToArray();
  }
}
