/*
 * Resolves a name-to-value parameter map into a `BookmarkSpec` and judges its problems. `Resolve`
 * first collects active keys and the field, dormant and content errors. It then builds each part
 * spec according to the style kind and turns those errors into issues. Combination issues are
 * added last, and only when no geometry field error exists and the name is not too long.
 * `CombinationIssues` runs the geometry chain from `ChainInput` and stops at the first blocking
 * problem in a fixed order. The remaining helpers map codes to phrases, pick the animation phase,
 * wrap SVG reading and fingerprint SVG adoption records.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// 中層：把書籤參數與文案解成可問之規格，並判其問題。
/// </summary>
public static partial class BookmarkParameterResolver
{
    /// <summary>把整組「名→值」解成 `BookmarkSpec`。</summary>
    public static BookmarkSpec Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string> raw = null)
    {
        // `values` is required, and a null `raw` is replaced by `NoRaw` so later lookups always
        // receive a map.
        ArgumentNullException.ThrowIfNull(values);
        raw ??= NoRaw;

        // 啟用之行。
        IReadOnlyList<string> active = ActiveKeys(values);
        // Ordinal set so `A` tests membership with exact, case-sensitive key matches.
        HashSet<string> activeSet = active.ToHashSet(StringComparer.Ordinal);

        // `V` reads any key, while `A` yields null for inactive keys, so inactive optional fields
        // reach the part specs as null rather than as a number.
        double V(string key) => Value(values, key, raw);
        double? A(string key) => activeSet.Contains(key) ? V(key) : null;

        // Errors are gathered before any spec is built; the same `fieldErrors` list is later
        // handed to `ResolvePage` and read again for motion keys and issues.
        List<(string Key, string Why)> fieldErrors = FieldErrors(values, active, raw);
        List<(string Key, string Why)> dormant = DormantErrors(values, raw);
        IReadOnlyList<(string Key, string Why)> contentText = ContentErrors(values);

        // 式樣與構件。
        string script = Style(values);
        // The style kind decides which parts exist. S01 gets a slip and no head, every other kind
        // gets a head, and only S03 also gets a slot; for S03 the slip is null while head and slot
        // are both built.
        BookmarkStyle kind = BookmarkTemplateDefinition.StyleKind(script);
        // `End` is read twice here, and `RoundEnd` is true only when it returns "round".
        bool s01 = kind == BookmarkStyle.S01;
        bool s03 = kind == BookmarkStyle.S03;

        // 各段規格（僅就所選構件 值 — 不含之段 = null）。
        BookmarkSlipSpec slip = s01 ? new BookmarkSlipSpec(
            V("b.W"), End(values), End(values) == "round",
            A("b.rc"), HoleOn(values), A("hl.d"), A("hl.y"), A("b.tz")) : null;
        // Built for every kind except S01, so an S03 spec carries both head and slot.
        BookmarkHeadSpec head = s01 ? null : new BookmarkHeadSpec(
            Head(values), V("s.W"), V("b.rt"), V("q.W"), V("q.H"), V("q.th"), V("q.lam"),
            V("q.ov"), A("q.rc"), A("q.nt"));
        // Slot values are read with `V`, not `A`, so they are numbers even when their keys are
        // inactive.
        BookmarkSlotSpec slot = s03 ? new BookmarkSlotSpec(
            V("u.T"), V("u.G"), V("u.Ls"), V("u.gr"), V("u.rc"), V("u.tr"),
            V("u.amin"), V("u.tmin")) : null;
        // Relief and border are built for every style, independent of `kind`.
        BookmarkReliefSpec relief = new BookmarkReliefSpec(
            Polarity(values), Neg(values), A("k.h"), A("k.d"), A("k.rmin"));
        // Two flags are stored side by side: the raw `bd.on` flag and the result of `BorderOn`.
        BookmarkBorderSpec border = new BookmarkBorderSpec(
            Flag(values, "bd.on"), BorderOn(values), A("bd.w"), A("bd.i"));

        // 文字 — 字數由解析端量之。
        string nameText = NameText(values);
        // The length comes from `ScalarLength` rather than `string.Length`, and this count drives
        // the 32 limit and the `txtLong` message.
        int nameLength = ScalarLength(nameText);
        bool nameEnabled = NameEnabled(values);
        bool nameOn = NameOn(values);
        string font = NameFont(values);
        string direction = Direction(values);
        // Too long only when the name is enabled: a count of 33 fails and 32 passes.
        bool tooLong = nameEnabled && nameLength > 32;
        BookmarkNameSpec name = new(
            nameEnabled, nameOn, nameText, nameLength, tooLong,
            font, BookmarkTemplateDefinition.FontFamily(font),
            BookmarkTemplateDefinition.FontStyleIndex(font),
            HeightMode(values), A("t1.h"), A("t1.hmin"), A("t1.hcap"), A("t1.sp"),
            A("t1.dx"), A("t1.dy"), direction, BookmarkTemplateDefinition.DirectionRotation(direction),
            // 字集僅在文字開時取。
            !nameOn
                ? (IReadOnlySet<string>)new HashSet<string>(StringComparer.Ordinal)
                : BookmarkTemplateDefinition.NameSlots(nameText));

        // 圖案插槽。
        IReadOnlyList<CookieCutterItem> items = Items(values);
        // A null item list is stored as an empty array with the presence flag false, so the spec
        // can tell absent items apart from an empty list.
        string graphicKey = GraphicKey(values);
        BookmarkArtSpec art = new(
            Flag(values, "i.on"), ArtOn(values), ArtSource(values),
            graphicKey, BookmarkTemplateDefinition.Graphic(graphicKey),
            items ?? Array.Empty<CookieCutterItem>(), items != null,
            SvgReference(values),
            A("i.dx"), A("i.dy"), A("i.sc"), A("i.rot"), A("k.w"));

        // 版面。
        BookmarkPageSpec page = ResolvePage(values, raw, fieldErrors);

        // 動畫欄之範圍錯鍵。
        List<string> motionKeys = fieldErrors.Select(e => e.Key)
            .Where(k => k.StartsWith("mv.", StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal).ToList();
        // Motion keys are taken from `fieldErrors` after `ResolvePage` has received that list;
        // each distinct key starting with "mv." appears once.
        BookmarkMotionSpec motion = new(V("mv.g"), motionKeys);

        BookmarkOutputSpec output = new(Pose(values), V("out.rot"));
        BookmarkTraceSpec trace = new(Flag(values, "tr.use"), Flag(values, "tr.keep"), Trace(values));

        // 書籤形問題。
        List<BookmarkBasicIssue> issues = new();
        // Each field error becomes one "range" error, placed on its panel and field by `PlaceOf`.
        foreach (var (k, why) in fieldErrors)
        {
            (string panel, string field) = PlaceOf(k);
            issues.Add(new BookmarkBasicIssue(
                "range", "error",
                Phrase("range", BookmarkTemplateDefinition.FieldLabel(k), why), k, panel, field));
        }
        // Only `i.items` and `i.svg` content errors become issues, and only while the art slot is
        // on. Other content errors stay solely in the spec's content error list.
        foreach (var (k, why) in contentText)
        {
            // 圖案之內容問題只在插槽啟用時報。
            if ((k is "i.items" or "i.svg") && art.On)
            {
                (string panel, string field) = PlaceOf(k);
                // For `i.items` the stored reason is replaced by the fixed unreadable-items
                // phrase, while `i.svg` keeps its own reason.
                issues.Add(new BookmarkBasicIssue(
                    "range", "error",
                    Phrase("range", BookmarkTemplateDefinition.FieldLabel(k), k == "i.items" ? Phrase("content.unreadableItems") : why), k, panel, field));
            }
        }
        // Anchored on `t1.s`, and the message carries the text, its counted length and the limit
        // 32.
        if (tooLong)
        {
            // `IssuePlace` maps the issue code and key to the panel and field the issue points at.
            var (txtPanel, txtField) = BookmarkTemplateDefinition.IssuePlace("txtLong", "t1.s");
            issues.Add(new BookmarkBasicIssue("txtLong", "error",
                Phrase("txtLong", nameText, nameLength, 32), "t1.s", txtPanel, txtField));
        }
        // 高度順序壞。
        if (HeightOrderBroken(name))
        {
            // `HeightOrderBroken` returns true only when both heights are present, so the `!`
            // accesses below have values; both are rounded to 2 places.
            var (heightPanel, heightField) = BookmarkTemplateDefinition.IssuePlace("textHOrder", "t1.hcap");
            issues.Add(new BookmarkBasicIssue("textHOrder", "error",
                Phrase("textHOrder", R(name.MinHeight!.Value, 2), R(name.MaxHeight!.Value, 2)), "t1.hcap", heightPanel, heightField));
        }

        // `CombinationIssues` needs the finished spec, so it runs only after construction and its
        // results are appended to the issues list passed in here.
        BookmarkSpec spec = new(
            values, raw,
            T(values, "preset"), script, kind, BookmarkTemplateDefinition.MembersOf(script),
            V("b.L"), V("b.ts"), V("q.m"), slip, head, slot, relief, border, name,
            Layout(values), art, page, motion, output, trace,
            active, fieldErrors, dormant, contentText, issues);

        // 無幾何欄錯且字數未超才算組合問題。
        bool anyBadBasic = fieldErrors.Any(e => BookmarkTemplateDefinition.FieldDependency(e.Key) == "geo");
        if (!anyBadBasic && !name.TooLong)
            issues.AddRange(CombinationIssues(spec));

        return spec;
    }

    /// <summary>文字開、非手動、上下限皆給且有限時，下限大於上限即為高度順序壞。</summary>
    public static bool HeightOrderBroken(BookmarkNameSpec name)
    {
        // The order applies only with text on and height mode not "manual". Example: min 5, max 4
        // is broken, while min 4, max 4 is not, because of the `Eps` slack.
        ArgumentNullException.ThrowIfNull(name);
        return name.On && name.HeightMode != "manual"
            && name.MinHeight is { } minimum && name.MaxHeight is { } maximum
            && double.IsFinite(minimum) && double.IsFinite(maximum)
            && minimum > maximum + Eps;
    }

    /// <summary>組合問題：依幾何鏈判厚序、頭部、槽與圓角上限。</summary>
    public static IReadOnlyList<BookmarkBasicIssue> CombinationIssues(BookmarkSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // A chain that is not `Ok` produces no combination issues at all.
        BookmarkChain c = Chain(spec);
        if (!c.Ok) return Array.Empty<BookmarkBasicIssue>();

        // 厚序
        if (!c.IsS01 && c.Th < c.Ts - 1e-12)
        {
            // Each check below returns a single issue, so at most one head or slot problem is
            // reported and the check order decides which. A thickness under `Ts` (beyond 1e-12) is
            // reported first.
            string text = Phrase("thickOrder", R(c.Th), R(c.Ts));
            return new[] { ErrorIssue("thickOrder", text, "q.th") };
        }

        // 頭部
        if (!c.IsS01 && c.Y0 <= Eps)
            return new[] { ErrorIssue("rampOver", Phrase("rampOver", R(c.H), R(c.Lam), R(c.L)), "q.lam") };
        // The head must be at least as wide as `W`, within `Eps`.
        if (!c.IsS01 && c.Wq < c.W - Eps)
            return new[] { ErrorIssue("headNarrow", Phrase("headNarrow", R(c.Wq), R(c.W)), "q.W") };
        // Overlap may not exceed the head height `H` beyond `Eps`; both values are shown to 3
        // places.
        if (!c.IsS01 && c.Ov > c.H + Eps)
            return new[] { ErrorIssue("ovOver", Phrase("ovOver", R(c.Ov, 3), R(c.H, 3)), "q.ov") };

        // 槽（僅 S03）
        if (c.IsS03)
        {
            // Written as `!(A > 1e-7)` so a NaN strip value also counts as no strip.
            if (!(c.A > 1e-7))
                return new[] { ErrorIssue("stripNone", Phrase("stripNone", R(c.W), R(c.T), R(c.G), R(c.A, 3)), "u.T") };
            // The slot length must exceed the gap `G` by more than `Eps`.
            if (c.Ls <= c.G + Eps)
                return new[] { ErrorIssue("slotShort", Phrase("slotShort", R(c.Ls), R(c.G)), "u.Ls") };
            // The slot corner radius is capped at half the gap: with G = 4 the cap is 2.
            if (c.Urc > c.G / 2 + Eps)
                return new[] { ErrorIssue("slotRc", Phrase("slotRc", R(c.Urc), R(c.G / 2)), "u.rc") };
            // The tongue radius is capped at half of `T`.
            if (c.Utr > c.T / 2 + Eps)
                return new[] { ErrorIssue("slotRc", Phrase("slotRc.tongue", R(c.Utr), R(c.T / 2)), "u.tr") };
            // Both radii must fit in the free length `Ls - G`. Example: Ls 10, G 4 gives 6, so Urc
            // 3 with Utr 3.5 (6.5) fails.
            if (c.Urc + c.Utr > c.Ls - c.G + Eps)
                return new[]
                {
                    ErrorIssue("slotRc", Phrase("slotRc.free", R(c.Urc), R(c.Utr), R(c.Ls - c.G)), "u.tr"),
                };
        }

        // 圓角上限
        var issues = new List<BookmarkBasicIssue>();
        // Unlike the checks above, every radius error is kept, each carrying its source record in
        // `Radius`. The shape defaults to "rrect" when there is no head, as with S01.
        issues.AddRange(RadiusErrors(c, spec.Head?.Shape ?? "rrect").Select(e => ErrorIssue("rcOver", e.Message, e.Field) with { Radius = e }));
        return issues;
    }

    /// <summary>取 `BookmarkMechanics.Chain` 的輸入。</summary>
    public static BookmarkChainInput ChainInput(BookmarkSpec spec)
    {
        // Parts the style lacks come through as NaN (or false for flags), so the chain always
        // receives a full input. Relief height and depth default to 0 instead.
        ArgumentNullException.ThrowIfNull(spec);
        BookmarkSlipSpec slip = spec.Slip;
        BookmarkHeadSpec head = spec.Head;
        BookmarkSlotSpec slot = spec.Slot;
        BookmarkStyle kind = spec.StyleKind;
        return new(
            kind,
            spec.L, spec.Ts,
            slip?.W ?? double.NaN,
            head?.RodW ?? double.NaN,
            head?.Th ?? double.NaN,
            head?.H ?? double.NaN,
            head?.Lam ?? double.NaN,
            head?.Ov ?? double.NaN,
            head?.W ?? double.NaN,
            slot?.T ?? double.NaN,
            slot?.G ?? double.NaN,
            slot?.Ls ?? double.NaN,
            slot?.Gr ?? double.NaN,
            spec.M,
            spec.Neg,
            spec.Relief.Height ?? 0d,
            spec.Relief.Depth ?? 0d,
            slot?.TMin ?? double.NaN,
            slot?.AMin ?? double.NaN,
            slot?.Rc ?? double.NaN,
            slot?.Tr ?? double.NaN,
            head?.Rt ?? double.NaN,
            head?.Rc ?? double.NaN,
            head?.Nt ?? double.NaN,
            slip?.RoundEnd ?? false,
            slip?.Rc ?? double.NaN,
            slip?.TopZone ?? double.NaN,
            slip?.HoleOn ?? false,
            slip?.HoleD ?? double.NaN,
            slip?.HoleY ?? double.NaN);
    }

    /// <summary>幾何鏈（包一層 `BookmarkMechanics.Chain`）。</summary>
    public static BookmarkChain Chain(BookmarkSpec spec) => BookmarkMechanics.Chain(ChainInput(spec));

    /// <summary>便利入口：Chain(Resolve(values, raw))。</summary>
    public static BookmarkChain Chain(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string> raw = null) => Chain(Resolve(values, raw));

    // ===== 層名與狀態文 =====

    /// <summary>取得對應的層名；簡名取短詞條。</summary>
    public static string LayerName(string layer, bool shortName = false)
        => Phrase((shortName ? "lay.short." : "lay.") + layer);

    /// <summary>狀態字。</summary>
    public static string StateWord(string state)
        => Phrases.TryGetValue("st." + state, out string w) ? w : state;

    /// <summary>以狀態詞譯出狀態文；有上限文時併入。</summary>
    public static string StateText(string state, string word, string limit)
    {
        // An explicit word overrides the looked-up state word.
        string w = word ?? StateWord(state);
        // The limit text is merged only when it is non-empty and the state is not off, unknown or
        // na.
        bool usedLimit = limit is { Length: > 0 } && state is not ("off" or "unknown" or "na");
        return usedLimit ? Phrase("status.lim", w, limit) : w;
    }

    /// <summary>一行式：每層「層名·狀態文」以分隔符相接。</summary>
    public static string StatusLine(IEnumerable<(string Layer, string Text)> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        // Each entry uses the short layer name, and entries are joined with `ReadingSeparator`.
        return string.Join(ReadingSeparator, layers.Select(l => Phrase("status.line", LayerName(l.Layer, true), l.Text)));
    }

    /// <summary>關係詞→中文；不認之詞原樣歸回。</summary>
    public static string RelationName(string relation)
        => Phrases.TryGetValue("rel." + relation, out string name) ? name : relation;

    /// <summary>相詞→中文。</summary>
    public static string PhaseName(string phase) => Phrase("phase." + phase);

    /// <summary>相詞→移動說明。</summary>
    public static string PhaseMover(string phase) => Phrase("mover." + phase);

    /// <summary>依動畫進度取相（app／hold／out）。</summary>
    public static string PhaseAt(double progress)
    {
        // Non-finite progress counts as 0, giving "app". Bounds 0.4 and 0.6 carry a tiny slack so
        // exact values fall in the earlier phase: 0.4 gives app, 0.5 gives hold, 0.61 gives out.
        double q = double.IsFinite(progress) ? Math.Clamp(progress, 0d, 1d) : 0d;
        return q <= 0.400000000001 ? "app"
            : q <= 0.600000000001 ? "hold" : "out";
    }

    /// <summary>尺規層→中文。</summary>
    public static string DimensionLayerName(string layer) => Phrase("dim." + layer);

    /// <summary>呈現模式→中文。</summary>
    public static string TraceModeName(string mode) => Phrase("view." + mode);

    /// <summary>裁體層 →（代碼，人語）；S03 待確認。</summary>
    public static (string Layer, string Text) ClipLayer(string style)
        => style == "S03" ? ("unverified", Phrase("clip.pending")) : ("na", Phrase("clip.na", BookmarkTemplateDefinition.StyleName(style)));

    // ===== 字元 =====

    /// <summary>碼位 表 U+XXXX。</summary>
    public static string CodePoint(Rune rune) => "U+" + ((uint)rune.Value).ToString("X4", CultureInfo.InvariantCulture);

    /// <summary>「缺字」條列的單行。</summary>
    public static string GlyphMissingItem(Rune rune)
        => Phrase("glyphMissing.item",
            rune.Value == 32 ? Phrase("glyph.space") : rune.ToString());

    /// <summary>式樣代碼→呈現名。</summary>
    public static string StyleName(string style) => BookmarkTemplateDefinition.StyleName(style);

    // ===== SVG =====

    /// <summary>損失碼清單。</summary>
    public static IReadOnlyList<string> SvgLossyCodes => CookieCutterParameterResolver.SvgLossyCodes;

    /// <summary>單位與每單位毫米清單。</summary>
    public static IReadOnlyList<(string Unit, double PerUnit)> SvgUnitChoices => CookieCutterParameterResolver.SvgUnitChoices;

    /// <summary>讀取 SVG 全文。</summary>
    public static CookieCutterSvgRead ReadSvg(string text, double tolerance)
        => Localize(CookieCutterParameterResolver.ReadSvg(text, tolerance));

    /// <summary>以角色 inner 讀 SVG。</summary>
    /// <remarks>未給每單位毫米而給 `FitShortSide` 時，依外框最大邊與 `SvgFitFactor` 推算縮放。</remarks>
    public static CookieCutterSvgRoleResult SvgForRole(string text, BookmarkSvgOptions options = null)
    {
        // With no options, both scale inputs are null and no fitted scale is computed.
        options ??= new(null, null);
        double? scale = options.MillimetersPerUnit;
        // A fitted scale is computed only when no explicit millimetres-per-unit is given.
        if (scale is null && options.FitShortSide is { } fit)
        {
            // The file is read once here just for its bounds, with tolerance 0.05.
            HolidayPendantSvgBounds bounds = CookieCutterParameterResolver.ReadSvg(text, 0.05).Bounds;
            if (bounds is not null)
            {
                // This takes the larger of width and height, and a zero extent is divided as 1.
                // Example: 50 by 20 bounds with fit 30 give SvgFitFactor × 30 / 50.
                double shortSide = Math.Max(bounds.X1 - bounds.X0, bounds.Y1 - bounds.Y0);
                scale = BookmarkParameterResolver.SvgFitFactor * fit / (shortSide > 0d ? shortSide : 1d);
            }
        }
        // The read always uses the inner role.
        CookieCutterSvgRoleResult result = CookieCutterParameterResolver.SvgForRole(text, SvgRoleInner,
            new CookieCutterSvgRoleOptions(70d, scale, null));
        // Only the `Read` part of the result is localized; the rest is passed through.
        return result with { Read = Localize(result.Read) };
    }

    /// <summary>角色圖元。</summary>
    public static IReadOnlyList<CookieCutterItem> SvgItems(CookieCutterSvgRoleResult result, string resource)
        => CookieCutterParameterResolver.SvgItems(result, resource);

    /// <summary>有效線寬大於 0 且小於 0.6 mm 之線段。</summary>
    public static IReadOnlyList<CookieCutterItem> ThinLineItems(IEnumerable<CookieCutterItem> items, double globalWidth)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Keeps lines whose effective width is above 0 and below 0.5999999, so 0.3 stays while 0.6
        // and non-line items are dropped.
        return items.Where(i => i.IsLine && i.EffectiveWidth(globalWidth) is > 0d and var width && width < 0.5999999).ToList();
    }

    /// <summary>讀取內容之主鍵。</summary>
    public static string SvgContentId(string source) => CookieCutterParameterResolver.SvgContentId(source);

    /// <summary>判是否為合法的 SVG 內容碼。</summary>
    public static bool IsSvgContentId(string id) => CookieCutterParameterResolver.IsSvgContentId(id);

    /// <summary>採用指紋：規則、內容碼、角色、保留與損失清單之 SHA-256。</summary>
    public static string SvgAdoptKey(string contentId, CookieCutterSvgRead read, string role = SvgRoleInner, int rule = 1)
    {
        ArgumentNullException.ThrowIfNull(contentId);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(role);
        // Keep names and loss (code, element) pairs are serialized as JSON arrays, so any change
        // in their order or content changes the key.
        string keep = JsonSerializer.Serialize(read.Keep.Select(k => k.Name).ToArray());
        string loss = JsonSerializer.Serialize(read.Loss.Select(x => new[] { x.Code, x.Element }).ToArray());
        // Rule, content id, role and both lists are joined with "|" under a fixed prefix.
        string sig = "F34adopt|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + contentId + "|" + role + "|" + keep + "|" + loss;
        // SHA-256 of the UTF-8 bytes, as lowercase hex.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sig)));
    }

    /// <summary>記錄採用（依內容與角色算指紋）。</summary>
    public static CookieCutterSvgAdoption SvgAdoption(string contentId, CookieCutterSvgRead read, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(read);
        // The default role and rule 1 are used, matching the values stored in the record.
        string key = SvgAdoptKey(contentId, read); // = 現規則（規則一） 角色 = `inner`
        return new(key, 1, SvgRoleInner, read.Keep.Select(k => k.Name).ToList(),
            read.Loss.Select(x => (x.Code, x.Element)).ToList(), at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }

    /// <summary>採用狀態（有無損失、記錄是否仍合用）。</summary>
    public static CookieCutterSvgAdoptState SvgAdoptState(string contentId, CookieCutterSvgRead read, CookieCutterSvgAdoption saved)
    {
        ArgumentNullException.ThrowIfNull(read);
        // With no loss there is nothing to adopt, so no key is computed and the state reports no
        // loss and usable.
        if (read.Loss.Count == 0)
        {
            return new(false, true, false, null);
        }
        string key = SvgAdoptKey(contentId, read);
        // A saved record is usable only when its key, rule 1 and inner role all match. The third
        // flag marks a record that exists but is stale.
        bool usable = saved is not null && saved.Key == key && saved.Rule == 1 && saved.Role == SvgRoleInner;
        return new(true, usable, saved is not null && !usable, key);
    }

    // ===== 讀入描述 =====

    /// <summary>讀入描述：保留清單與依元素歸併之損失說明。</summary>
    public static (IReadOnlyList<(string Code, string Element)> Keep, IReadOnlyList<(string Element, string Why)> Lost)
        SvgDescribe(CookieCutterSvgRead read)
    {
        ArgumentNullException.ThrowIfNull(read);
        var groups = new List<(string Element, List<string> Why)>();
        foreach (CookieCutterSvgLoss item in read.Loss)
        {
            // Losses with an empty element are grouped under the file-level phrase.
            string element = item.Element.Length > 0 ? item.Element : Phrase("svg.fileEl");
            (string Item1, List<string> Item2) grouped = groups.FirstOrDefault(d => d.Item1 == element);
            // The tuple is a copy, but its list is shared with the entry in `groups`, so adding
            // reasons updates that group.
            if (grouped.Item2 is null) { grouped = (element, new List<string>()); groups.Add(grouped); }
            // Repeated reasons for one element are dropped, and first-seen order is kept.
            if (!grouped.Item2.Contains(item.Why)) grouped.Item2.Add(item.Why);
        }
        // Each element's reasons are joined with "、"; the keep list is returned as read.
        return (read.Keep,
            groups.Select(d => (Element: d.Element, Why: string.Join("、", d.Item2))).ToList());
    }

    /// <summary>無可用圖元之說明文。</summary>
    public static string SvgNoneMessage() => Phrase("svg.none");

    /// <summary>損失碼→說明；無詞條時原歸碼本身。</summary>
    public static string SvgLossWhy(string code) => Phrases.TryGetValue("svg.loss." + code, out string why) ? why : code;
}
