/*
 * Builds the drawable part list for the E2 emboss tool. Each active art item's region is computed
 * once and copied into every unit, and each text line is laid out from glyph outlines read from
 * fixed template slots, with every glyph becoming its own part. ItemKey and GlyphKey produce the
 * state keys for those parts. AdoptInto resolves the spec to pick an allowed domain, adopts a
 * library graphic into it, and returns a copied parameter map with placement reset.
 */
using System.Globalization;
using System.Text;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Stencil;

namespace TorviNia.Geometry.Templates.EmbossTool;

// 刻印台（E2）の部品化（描画専用）。

/// <summary>刻む文字列の入力（描画層）。行ごとの本文＋CJK＋ラテンの輪郭。</summary>
public sealed record EmbossToolTextInputs(HandStampTextGlyphs? Line1, HandStampTextGlyphs? Line2)
{
    /// <summary>
    /// Any line number other than 2 returns Line1; for example, 0 or 3 both give Line1.
    /// </summary>
    public HandStampTextGlyphs? Glyphs(int line) => line == 2 ? Line2 : Line1;

    /// <summary>テンプレート文書の固定スロットから描画入力を解決する。</summary>
    public static EmbossToolTextInputs? FromOutlines(
        IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        HandStampTextGlyphs? Line(int n)
        {
            // A line with no main outline resolves to null, even when its reference slots exist.
            if (outlines is null
                || !outlines.TryGetValue(EmbossToolTemplateDefinition.MainSlot(n), out var main))
                return null;
            // The lookup result is ignored, so a missing reference leaves the out variable at its
            // default and passes it on as is.
            outlines.TryGetValue(EmbossToolTemplateDefinition.ReferenceSlot(n, "cjk"), out var cjk);
            outlines.TryGetValue(EmbossToolTemplateDefinition.ReferenceSlot(n, "lat"), out var lat);
            return HandStampTextGlyphs.FromOutline(main, cjk, lat);
        }

        // Each line is resolved separately, so this path always returns an instance even if both
        // lines are null.
        return new EmbossToolTextInputs(Line(1), Line(2));
    }
}

/// <summary>部品列・行レイアウト・ユニット・細線図形。</summary>
public sealed record EmbossToolContentResult(
    IReadOnlyList<EmbossToolPart> Parts,
    IReadOnlyList<HandStampTextLine> Lines,
    IReadOnlyList<EmbossToolUnit> Units,
    IReadOnlyList<CookieCutterItem> Thin)
{
    /// <summary>
    /// A single pending line marks the whole result as pending.
    /// </summary>
    public bool Pending => Lines.Any(l => l.State == HandStampTextLineState.Pending);
}

public static class EmbossToolContent
{
    /// <summary>ユニットの領域半辺（値域の既定の箱。±4 単位の正方形）。</summary>
    public const double UnitHalfBox = 4.0;

    /// <summary>正規の図形内側変換（描画が何から形を作るかの単一真実。CC と同じ式）。</summary>
    public static CookieCutterInnerTransform TransformOf(EmbossToolArtSpec art)
    {
        ArgumentNullException.ThrowIfNull(art);
        // Shapes for drawing come from this one transform, built with the same formula as the
        // cookie cutter.
        return HandStampArt.TransformOf(art.ScalePercent, art.Rotation, art.Dx, art.Dy);
    }

    /// <summary>公開領域（幅オフセット込み）。描画に渡すのはこの値でありプリミティブの座標そのものではない。</summary>
    public static Paths64 ItemRegion(CookieCutterItem item, EmbossToolArtSpec art)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(art);
        // The region includes the width offset, and Parts drops any item whose region comes back
        // empty.
        return CookieCutterPattern.ItemRegion(item, TransformOf(art), art.Width);
    }

    /// <summary>本文の生の入力（未決・除外でも保持される）。</summary>
    public static HandStampTextLineInput Input(EmbossToolTextLineSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return new HandStampTextLineInput(
            spec.Line, spec.Enabled, spec.On ? spec.Text : "",
            spec.Height, spec.X, spec.Y, spec.Rotation, spec.Spacing, spec.Align);
    }

    /// <summary>行の層の解決結果（除外・未決・不正もここで分けて示す）。</summary>
    public static HandStampTextLine Layout(
        EmbossToolTextLineSpec spec, HandStampTextGlyphs? glyphs)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Glyphs are passed in separated stencil form. Null stays null, so layout can still
        // classify a line that has no outlines.
        return HandStampText.Layout(Input(spec), glyphs is null ? null : StencilText.Separated(glyphs));
    }

    /// <summary>グリフ部品の状態キー。</summary>
    public static string ItemKey(string itemId, string unit) =>
        "item:" + itemId + (unit == "one" ? "" : "@" + unit);

    public static string GlyphKey(int line, int index, string character) =>
        "t" + line.ToString(CultureInfo.InvariantCulture) + ":"
        + index.ToString(CultureInfo.InvariantCulture) + ":" + character;

    /// <param name="token">キャンセルトークン（省略可）。図形ごとの領域計算の前に確認する。</param>
    public static EmbossToolContentResult Parts(
        EmbossToolSpec spec, EmbossToolTextInputs? text,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var units = spec.Units;
        var parts = new List<EmbossToolPart>();

        // 有効な図形 × 全ユニット（領域が空の図形は除く）
        foreach (var item in spec.Art.ActiveItems)
        {
            // Cancellation is checked once per item, before its region is computed, and not once
            // per unit.
            token.ThrowIfCancellationRequested();
            var region = ItemRegion(item, spec.Art);
            // An empty region skips the item for every unit.
            if (region.Count == 0) continue;
            foreach (var unit in units)
            {
                // The "one" unit keeps the untranslated region and the plain name, and ItemKey
                // adds no suffix for it. Other units shift by the unit's X and Y and get a
                // unit-qualified name; item "a" in unit "u2" gets the key "item:a@u2".
                var one = unit.Id == "one";
                parts.Add(new EmbossToolPart(
                    ItemKey(item.Id, unit.Id), EmbossToolPartKind.Item, unit.Id,
                    one ? region : CookieCutterPlanar.Translate(region, unit.X, unit.Y),
                    one
                        ? EmbossToolParameterResolver.ItemName(item)
                        : UnitName(EmbossToolParameterResolver.ItemName(item), unit.Id))
                {
                    Item = item,
                });
            }
        }

        // 本文（文字ごとの部品。既定は One でずれなし）
        var laid = spec.Lines
            .Select(l => Layout(l, l.Enabled ? text?.Glyphs(l.Line) : null))
            .ToArray();
        // Every line spec is laid out, including disabled ones that get null glyphs, so Lines
        // shows excluded and pending lines. Only the glyphs that layout produces become parts.
        foreach (var line in laid)
        {
            // Glyph parts always belong to unit "one" and are never translated.
            foreach (var g in line.Glyphs)
                parts.Add(new EmbossToolPart(
                    GlyphKey(line.Line, g.Index, g.Scalar), EmbossToolPartKind.Glyph, "one",
                    g.Region, GlyphName(line.Line, g.Scalar, g.Index))
                {
                    Line = line.Line,
                    Index = g.Index,
                    Character = g.Scalar,
                });
        }

        // Thin-line items come from all active items and the width, whether or not their regions
        // were empty.
        return new EmbossToolContentResult(
            parts.AsReadOnly(), Array.AsReadOnly(laid), units,
            EmbossToolParameterResolver.ThinLineItems(spec.Art.ActiveItems, spec.Art.Width));
    }

    /// <summary>
    /// Entries are joined with the ideographic comma. A space code point is shown through the
    /// glyph.space phrase. Kinds "nofont" and "noref" pick their own phrases, and any other kind
    /// uses the generic missing phrase.
    /// </summary>
    public static string MissingList(IEnumerable<HandStampMissingGlyph> missing)
    {
        ArgumentNullException.ThrowIfNull(missing);
        return string.Join("、", missing.Select(m =>
            EmbossToolParameterResolver.Phrase(
                "glyphMissing.item",
                new Rune(m.CodePoint).Value == ' ' ? EmbossToolParameterResolver.Phrase("glyph.space") : new Rune(m.CodePoint).ToString(),
                m.CodePointText,
                EmbossToolParameterResolver.Phrase(m.Kind switch
                {
                    "nofont" => "glyphMissing.unavailable",
                    "noref" => "glyphMissing.noref",
                    _ => "glyphMissing.missing"
                }))));
    }

    /// <summary>図形の採用（許可領域を指定して <see cref="StencilGraphics"/> に委譲する）。</summary>
    public static StencilGraphicAdoption Adopt(string key, Paths64? allowedDomain, HandStampGraphicStore? store = null) =>
        StencilGraphics.Adopt(key, allowedDomain, store);

    /// <summary>E2 の図形採用デリゲート（<see cref="AdoptInto"/> に委譲する）。</summary>
    public static EmbossToolGraphicAdopter Adopter(HandStampGraphicStore? store = null) =>
        (values, key) => AdoptInto(values, key, store);

    /// <summary>図形を採用し、値を複製して更新する。採用に失敗した場合は null。
    /// 成功時は <paramref name="graphicKey"/> と採用集合を i.items/i.lib へ写し、
    /// 取込元を図書館、表示を ON にして、位置・倍率・回転を既定値に戻す。</summary>
    public static Dictionary<string, TemplateParameterValue>? AdoptInto(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string graphicKey,
        HandStampGraphicStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(graphicKey);
        // 配列・循環配置ではユニットの箱、それ以外は許可領域（無ければ null）を採用 API に渡す
        var spec = EmbossToolParameterResolver.Resolve(values);
        Paths64? domain;
        // Array and cycle layouts confine adoption to the fixed unit square, ±UnitHalfBox on both
        // axes.
        if (spec.Array.On || spec.Cycle.On)
        {
            domain = EmbossToolFace.Rect(-UnitHalfBox, UnitHalfBox, -UnitHalfBox, UnitHalfBox);
        }
        else
        {
            var model = EmbossToolFace.Domains(spec);
            // The domain is null when the domain model fails or leaves no allowed area.
            domain = model.Ok && model.Allowed.Count > 0 ? model.Allowed : null;
        }
        var r = Adopt(graphicKey, domain, store);
        // When adoption fails, null is returned and the input map is not touched.
        if (!r.Ok) return null;
        // The input is copied with an ordinal comparer, and the listed keys replace any existing
        // entries. The scale resets to 100 and the offsets and rotation to 0.
        return new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal)
        {
            ["i.items"] = new TemplateTextValue(EmbossToolParameterResolver.FormatItems(r.Items!)),
            ["i.lib"] = new TemplateTextValue(graphicKey),
            ["i.src"] = new TemplateEnumValue("lib"),
            ["i.on"] = new TemplateBooleanValue(true),
            ["i.dx"] = new TemplateNumberValue(0),
            ["i.dy"] = new TemplateNumberValue(0),
            ["i.sc"] = new TemplateNumberValue(100),
            ["i.rot"] = new TemplateNumberValue(0)
        };
    }

    /// <summary>
    /// The item name and unit id are combined through the part.unit phrase.
    /// </summary>
    private static string UnitName(string item, string unit) =>
        EmbossToolParameterResolver.Phrase("part.unit", item, unit);

    /// <summary>
    /// The index is shown one-based, so index 0 is named 1.
    /// </summary>
    private static string GlyphName(int line, string character, int index) =>
        EmbossToolParameterResolver.Phrase(
            "part.glyph", EmbossToolTemplateDefinition.LineName(line), character, index + 1);
}
