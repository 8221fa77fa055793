/*
 * Reads a bookmark template's parameter dictionary as typed values with fallbacks, and builds the
 * evidence rows, hashes and snapshots that record those values. The getters N, T, Flag and Pick
 * never throw on a missing or mistyped entry; they return NaN, an empty string or a default
 * instead. The style, hole, text and border predicates are built on top of them, and several
 * depend on Style, so style S01 alone enables holes, round ends and free text direction. Item,
 * shape and number handling is passed on to CookieCutterParameterResolver. RecordCurrent produces
 * ordered key/value rows that RecordHash signs and SnapshotJson stores, and RecordSnapshot reads
 * them back from the kind's ".cond" field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>栞テンプレートのパラメータを読み解く。</summary>
public static partial class BookmarkParameterResolver
{
	/// <summary>図面内の手動図形の名前空間。</summary>
	public const string DrawNamespace = "draw";

	private const double Eps = 1e-9;

	/// <summary>資料素材の無適用。</summary>
	public const string EvidenceNotApplied = "#na";

	/// <summary>解消できないとき。</summary>
	public const string EvidenceUnknown = "#unk";

	/// <summary>受理しない CAD 要求値を原文でも失わない payload の接頭辞。</summary>
	public const string EvidenceRawPrefix = "#raw:";

	/// <summary>SVG を栞の外形へ収める役。</summary>
	public const string SvgRoleInner = "inner";

	/// <summary>SVG の収め率。</summary>
	public const double SvgFitFactor = 0.8;

	/// <summary><c>.strings</c> のキーに付ける接頭辞。</summary>
	public const string ResourcePrefix = "TemplateUi.Bookmark.";

	/// <summary>一覧の区切り（読点）。</summary>
	public const string ListSeparator = "、";

	/// <summary>並列の節の区切り（全角セミコロン）。</summary>
	public const string ClauseSeparator = "；";

	/// <summary>読み取り専用セクション内の所見の区切り。</summary>
	public const string ReadingSeparator = " · ";

	/// <summary>図形ライブラリの名前空間（版込み）。</summary>
	public static string GraphicNamespace(string graphicKey)
		=> $"lib:{graphicKey}@{1.ToString(CultureInfo.InvariantCulture)}";

	/// <summary>SVG 資料の名前空間。</summary>
	public static string SvgNamespace(string resource) => $"svg:{resource}";

	/// <summary>資料内項目を一意に指す ID（名前空間 + 資料内 ID）。</summary>
	public static string ItemId(string ns, string path) => $"{ns}/{path}";

	/// <summary>項目の表示名。</summary>
	public static string ItemName(CookieCutterItem item)
	{
		// Throws on a null item before reading Name, so callers get an argument error rather than
		// a null dereference.
		ArgumentNullException.ThrowIfNull(item);
		return item.Name;
	}

	/// <summary>詳細図形選択の保存形式を表示値へ戻す。</summary>
	public static IReadOnlyList<CookieCutterItem>? ParseItems(string? text)
		=> CookieCutterParameterResolver.ParseItems(text);

	/// <summary>詳細図形選択を表示値へ戻す。</summary>
	public static IReadOnlyList<CookieCutterItem>? Items(
		IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> ParseItems(T(values, "i.items"));

	/// <summary>詳細図形選択を保存形式へ戻す。</summary>
	public static string FormatItems(IEnumerable<CookieCutterItem> items)
		=> CookieCutterParameterResolver.FormatItems(items);

	/// <summary>SVG 参照。無ければ null。</summary>
	public static CookieCutterSvgReference? SvgReference(
		IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		// A missing "i.svg" entry reaches Parse as an empty string; a null parse result yields
		// null instead of a reference.
		var parsed = CookieCutterJson.Parse(T(values, "i.svg"));
		return parsed == null ? null : CookieCutterSvgReference.FromJson(parsed.Value);
	}

	/// <summary>線画素材参照。</summary>
	public static CookieCutterTraceReference? Trace(
		IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		var parsed = CookieCutterJson.Parse(T(values, "tr"));
		return parsed == null ? null : CookieCutterTraceReference.FromJson(parsed.Value);
	}

	/// <summary>読めない本文値の所見。</summary>
	public static IReadOnlyList<(string Key, string Message)> ContentErrors(
		IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		ArgumentNullException.ThrowIfNull(values);
		var items = new List<(string, string)>();
		// Keys with blank text are skipped, so only present but unreadable values produce a
		// finding, each paired with its field label.
		foreach (var key in BookmarkTemplateDefinition.ContentKeys)
		{
			var token = T(values, key);
			if (string.IsNullOrWhiteSpace(token))
			{
				continue;
			}
			// "i.items" is checked with the item parser; every other content key must parse as a
			// JSON object, and an array or a scalar counts as unreadable.
			var valid = key == "i.items"
				? ParseItems(token) != null
				: CookieCutterJson.Parse(token)?.ValueKind == JsonValueKind.Object;
			if (!valid)
			{
				items.Add((key, Phrase("content.unreadable", BookmarkTemplateDefinition.FieldLabel(key))));
			}
		}
		return items;
	}

	/// <summary>正規化した項目。</summary>
	public static CookieCutterItem? CanonItem(CookieCutterItem? item)
		=> CookieCutterParameterResolver.CanonItem(item);

	/// <summary>資料依存だけを比べた同一性。</summary>
	public static bool SameItem(CookieCutterItem? a, CookieCutterItem? b)
		=> CookieCutterParameterResolver.SameItem(a, b);

	/// <summary>本文値を正規化した形へ戻す。</summary>
	public static string? CanonicalContent(string key, string? text)
		=> CookieCutterParameterResolver.CanonicalContent(key, text);

	/// <summary>項目の切り抜きキー。</summary>
	public static string CropKey(IEnumerable<CookieCutterItem> items)
		=> CookieCutterParameterResolver.CropKey(items, [], []);

	/// <summary>パラメータから読んだ項目の切り抜きキー。</summary>
	public static string CropKeyOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		ArgumentNullException.ThrowIfNull(values);
		// A missing or unreadable item list becomes an empty list, so the crop key is still
		// produced rather than failing.
		return CropKey(Items(values) ?? []);
	}

	/// <summary>資料依存項目の種類を切り替える。</summary>
	public static CookieCutterToggleResult ToggleItemKind(CookieCutterItem item)
		=> CookieCutterParameterResolver.ToggleItemKind(item);

	/// <summary>名前空間の条件に合う項目を順序込みで取り出す。</summary>
	public static IReadOnlyList<CookieCutterItem> ItemsIn(
		IEnumerable<CookieCutterItem> items,
		Func<string, bool> namespaceFilter)
	{
		ArgumentNullException.ThrowIfNull(items);
		ArgumentNullException.ThrowIfNull(namespaceFilter);
		// Input order is kept; the filter receives each item's namespace text, for example
		// "lib:abc@1" from GraphicNamespace("abc").
		var selected = new List<CookieCutterItem>();
		selected.AddRange(items.Where(i => namespaceFilter(i.Namespace)));
		return selected;
	}

	/// <summary>項目の出所区分。</summary>
	public static string NamespaceKind(string ns)
		=> ns == DrawNamespace ? DrawNamespace
		: ns.StartsWith("lib:", StringComparison.Ordinal) ? "lib"
		: ns.StartsWith("svg:", StringComparison.Ordinal) ? "svg"
		: "other";

	/// <summary>点列の外接境界。</summary>
	public static (double MinX, double MinY, double MaxX, double MaxY) Bounds(
		IEnumerable<CookieCutterPoint> points)
		=> CookieCutterParameterResolver.Bounds(points);

	/// <summary>数値パラメータ。無ければ NaN</summary>
	public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
	{
		ArgumentNullException.ThrowIfNull(values);
		// A missing key leaves value null, so both type tests fail and the result is NaN; an
		// integer entry is widened to double.
		return values.TryGetValue(id, out var value) && value is TemplateNumberValue n
			? n.Value
			: value is TemplateIntegerValue i ? i.Value : double.NaN;
	}

	/// <summary>文字パラメータ</summary>
	public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
	{
		ArgumentNullException.ThrowIfNull(values);
		// A missing key or a non-text entry gives an empty string, never null, so callers can Trim
		// or compare it directly.
		return values.TryGetValue(id, out var value) && value is TemplateTextValue t ? t.Value : "";
	}

	/// <summary>真偽パラメータ。無ければ既定値</summary>
	public static bool Flag(
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		string id,
		bool fallback = false)
	{
		ArgumentNullException.ThrowIfNull(values);
		// Only a boolean entry counts; any other type falls back, just as a missing key does.
		return values.TryGetValue(id, out var value) && value is TemplateBooleanValue b ? b.Value : fallback;
	}

	private static string Pick(
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		string id,
		IReadOnlyList<string> allowed,
		string fallback)
	{
		// The fallback is returned when the key is absent, the entry is not an enum, or its value
		// is outside allowed, so callers only ever see listed values or the default.
		return values.TryGetValue(id, out var value) &&
			value is TemplateEnumValue choice &&
			allowed.Contains(choice.Value)
				? choice.Value
				: fallback;
	}

	/// <summary>数値パラメータが有限値か。</summary>
	public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
		=> double.IsFinite(N(values, key));

	/// <summary>栞の定形。</summary>
	public static string Style(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Pick(values, "style", BookmarkTemplateDefinition.Styles, "S01");

	/// <summary>定形の列挙値。</summary>
	public static BookmarkStyle StyleKind(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> BookmarkTemplateDefinition.StyleKind(Style(values));

	/// <summary>定形1か。</summary>
	public static bool IsS01(IReadOnlyDictionary<string, TemplateParameterValue> values) => Style(values) == "S01";

	/// <summary>定形3か。</summary>
	public static bool IsS03(IReadOnlyDictionary<string, TemplateParameterValue> values) => Style(values) == "S03";

	/// <summary>頭があるか（定形1以外）。</summary>
	public static bool HasHead(IReadOnlyDictionary<string, TemplateParameterValue> values) => !IsS01(values);

	/// <summary>定形の部材名。</summary>
	public static IReadOnlyList<string> Members(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> BookmarkTemplateDefinition.MembersOf(Style(values));

	/// <summary>棒の端の形。</summary>
	public static string End(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Pick(values, "b.end", BookmarkTemplateDefinition.Ends, "rrect");

	/// <summary>定形1で端が丸か。</summary>
	public static bool RoundEnd(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> IsS01(values) && End(values) == "round";

	/// <summary>頭の形。</summary>
	public static string Head(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Pick(values, "q.sh", BookmarkTemplateDefinition.Heads, "rrect");

	/// <summary>打ち抜き穴が指定されているか。実体の条件は <see cref="HoleOn" /> が求める。</summary>
	public static bool HoleEnabled(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Flag(values, "hl.on", false);

	/// <summary>打ち抜き穴が入るか（定形1だけ）。</summary>
	public static bool HoleOn(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> IsS01(values) && HoleEnabled(values);

	/// <summary>正負の区分。</summary>
	public static string Polarity(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Pick(values, "k.pol", BookmarkTemplateDefinition.Polarities,
			"neg");

	/// <summary>負か。</summary>
	public static bool Neg(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Polarity(values) == "neg";

	/// <summary>名称の描画指示があるか。</summary>
	public static bool NameEnabled(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Flag(values, "t1.on");

	/// <summary>名称本文。</summary>
	public static string NameText(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> T(values, "t1.s");

	/// <summary>名称の書体。許可外は既定へ返す。</summary>
	public static string NameFont(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Pick(values, "t1.f", BookmarkTemplateDefinition.Fonts, "sans");

	/// <summary>名称の大きさの指定。許可外は既定へ返す。</summary>
	public static string HeightMode(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Pick(values, "t1.am", BookmarkTemplateDefinition.HeightModes, "auto");

	/// <summary>文字の向き。定形1以外は top。</summary>
	public static string Direction(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> !IsS01(values)
			? "top"
			: Pick(values, "t1.dir", BookmarkTemplateDefinition.Directions,
				"l90");

	/// <summary>文字の向きの角度。</summary>
	public static double Rotation(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> BookmarkTemplateDefinition.DirectionRotation(Direction(values));

	/// <summary>文字の配置。</summary>
	public static string Layout(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Pick(values, "lay", BookmarkTemplateDefinition.Layouts, "c");

	/// <summary>名称を描くか（指示があり本文が空でない）。</summary>
	public static bool NameOn(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> NameEnabled(values) && !string.IsNullOrWhiteSpace(NameText(values));

	/// <summary>文字を描くか。</summary>
	public static bool TextOn(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> NameOn(values);

	/// <summary>図形を描くか。</summary>
	public static bool ArtOn(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Flag(values, "i.on", false);

	/// <summary>図形の資料の選び方。</summary>
	public static string ArtSource(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Pick(values, "i.src", BookmarkTemplateDefinition.ArtSources,
			DrawNamespace);

	/// <summary>図形キー。</summary>
	public static string GraphicKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> T(values, "i.lib").Trim();

	/// <summary>枠線を描くか（頭があるときだけ）。</summary>
	public static bool BorderOn(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> HasHead(values) && Flag(values, "bd.on");

	/// <summary>文字・図形・枠線の少なくとも一つを描くか。</summary>
	public static bool ContentOn(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> TextOn(values) || ArtOn(values) || BorderOn(values);

	/// <summary>寸法資料の選び方が有効値か。</summary>
	public static bool SourceKnown(string source) => source is "demo" or "meas";

	/// <summary>寸法の資料の選び方。</summary>
	public static string Source(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference = "pg")
		=> Pick(values, reference + ".src", BookmarkTemplateDefinition.Sources, "unrec");

	/// <summary>寸法の資料を使うか。</summary>
	public static bool RefOn(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference = "pg")
		=> Flag(values, reference + ".use");

	/// <summary>寸法が成立しているか。線画素材（tr）は資料の選び方に依らない。</summary>
	public static bool RefDims(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference = "pg")
		=> RefOn(values, reference) && (reference == "tr" || SourceKnown(Source(values, reference)));

	/// <summary>寸法を表示するか。</summary>
	public static bool RefShown(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference = "pg")
		=> Flag(values, reference + ".show", true);

	/// <summary>出力の姿勢。</summary>
	public static string Pose(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Pick(values, "out.pose", BookmarkTemplateDefinition.Poses, "flat");

	/// <summary>素材の銘柄。</summary>
	public static string PrintMaterial(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> Pick(values, "pr.mat", BookmarkTemplateDefinition.EvidenceMaterials, "PLA");

	/// <summary>数値欄を値へ直す。</summary>
	public static double ParseNumber(string? raw)
		=> CookieCutterParameterResolver.ParseNumber(raw);

	/// <summary>欄が空（空白だけを含む）。</summary>
	public static bool IsBlank(string? raw) => raw == null || raw.Trim().Length == 0;

	/// <summary>欄・画面に出す寸法（小数 n 位）。</summary>
	public static string R(double value, int digits = 2) => CookieCutterParameterResolver.R(value, digits);

	/// <summary>隙間の表記。1/10000 mm で丸め、それより小さい値は小数 7 位まで出す。</summary>
	public static string G(double? gap)
	{
		// A null, NaN or infinite gap is shown as a dash rather than a number.
		if (gap is not double value || !double.IsFinite(value))
		{
			return "—";
		}
		// Values within 1e-12 of zero print as "0", which avoids "-0" and noise digits.
		if (Math.Abs(value) < 1e-12)
		{
			return "0";
		}
		// Below 0.0001 the value is written with seven decimals and trailing zeros are stripped;
		// for example 0.00005 becomes "0.0000500", then "0.00005". A tiny negative such as -1e-8
		// trims to "-0" and is reported as "0".
		if (Math.Abs(value) < 0.0001)
		{
			var text = value.ToString("F7", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
			return text == "-0" ? "0" : text;
		}
		// Formatting the magnitude times 10000 with "E11" keeps 12 significant digits, which drops
		// binary noise before rounding; for 1.23456 the scaled value is 12345.6.
		var scaled = double.Parse(
			(Math.Abs(value) * 10000d).ToString("E11", CultureInfo.InvariantCulture),
			NumberStyles.Float,
			CultureInfo.InvariantCulture);
		// Rounds half away from zero by flooring the magnitude plus 0.5 and then restoring the
		// sign; 12345.6 floors to 12346, and 1.2346 goes to R with four digits.
		return R(Math.Sign(value) * Math.Floor(scaled + 0.5) / 10000d, 4);
	}

	/// <summary>編集値を往復できる十進表現へ戻す。</summary>
	public static string RoundTrip(double value) => value.ToString("R", CultureInfo.InvariantCulture);

	/// <summary>寸法の組を「W×L」表記へ。</summary>
	public static string Size(IReadOnlyList<double> size)
	{
		ArgumentNullException.ThrowIfNull(size);
		return string.Join("×", size.Select(v => R(v)));
	}

	/// <summary>UI 上の項目ラベル。</summary>
	public static string Label(string id) => BookmarkTemplateDefinition.FieldLabel(id);

	/// <summary>編集を書き戻したコピーを返す。</summary>
	public static Dictionary<string, TemplateParameterValue> Apply(
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		IReadOnlyDictionary<string, TemplateParameterValue> changes)
	{
		ArgumentNullException.ThrowIfNull(values);
		ArgumentNullException.ThrowIfNull(changes);
		// Builds a new dictionary with an ordinal comparer, so the caller's dictionary is never
		// modified and key matching is case-sensitive.
		var working = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
		foreach (var (key, value) in changes)
		{
			// A change overwrites an existing key or adds a new one; a later duplicate in changes
			// wins.
			working[key] = value;
		}
		return working;
	}

	/// <summary>部材行の identity（栞の ID＋部材名）。</summary>
	public static string MemberIdentity(Guid instanceId, string role = "body")
		=> instanceId.ToString("N", CultureInfo.InvariantCulture) + "/" + role;

	/// <summary>
	/// Matches keys under the b., s. and hl. prefixes, plus exactly "q.th" and "q.lam".
	/// </summary>
	private static bool IsBodyConditionKey(string key)
		=> key.StartsWith("b.", StringComparison.Ordinal) || key.StartsWith("s.", StringComparison.Ordinal)
			|| key.StartsWith("hl.", StringComparison.Ordinal) || key is "q.th" or "q.lam";

	/// <summary>記録の条件行がその行に適用されるか。</summary>
	public static bool RecordApplies(
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		string key,
		string kind)
	{
		ArgumentNullException.ThrowIfNull(values);
		// A key that is not among the record conditions, or whose condition does not cover this
		// kind, never applies.
		var candidate = BookmarkTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Key == key);
		if (candidate == null || !candidate.In(kind))
		{
			return false;
		}
		// Once a key passes the kind check it can still be gated on the current values. "x.head"
		// needs a head, "x.slot" needs style S03, "pg.src" and "x.mv" need the page reference
		// switched on, and "x.pg" needs a complete reference. "x.fx" is always excluded, and any
		// other key applies.
		return key switch
		{
			"x.head" => HasHead(values),
			"x.slot" => IsS03(values),
			"pg.src" or "x.mv" => RefOn(values),
			"x.pg" => RefDims(values),
			"x.fx" => false,
			_ => true,
		};
	}

	private static string NumberToken(
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		string key,
		IReadOnlyDictionary<string, string>? raw)
	{
		// Raw field text, when given for this key, takes priority over the stored value, so the
		// record reflects what was typed.
		if (raw != null && raw.TryGetValue(key, out var text))
		{
			var number = ParseNumber(text);
			if (!double.IsFinite(number))
			{
				// Blank text records as unknown; any other unparsable text is kept verbatim after
				// the raw prefix, so the entry is not lost.
				return BookmarkParameterResolver.IsBlank(text) ? BookmarkParameterResolver.EvidenceUnknown : BookmarkParameterResolver.EvidenceRawPrefix + text;
			}
			return BookmarkParameterResolver.RoundTrip(number);
		}
		var v = N(values, key);
		// Without raw text, the stored number is used, and a missing or non-finite value records
		// as unknown.
		return !double.IsFinite(v) ? BookmarkParameterResolver.EvidenceUnknown : BookmarkParameterResolver.RoundTrip(v);
	}

	private static string[] Sub(
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		string key,
		IReadOnlyDictionary<string, string>? raw,
		bool fullName = false) =>
		[
			!fullName ? key[(key.LastIndexOf('.') + 1)..] : key,
			NumberToken(values, key, raw),
		];

	private static string[] Row(string name, string value) => [name, value];

	private static string Json(IEnumerable<string[]> rows)
	{
		using var buffer = new MemoryStream();
		// Relaxed escaping leaves non-ASCII text such as Japanese unescaped, which keeps snapshots
		// readable; the inner using disposes and flushes the writer before the buffer is read.
		using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
		{
			writer.WriteStartArray();
			foreach (var pair in rows)
			{
				writer.WriteStartArray();
				foreach (var text in pair)
				{
					writer.WriteStringValue(text);
				}
				writer.WriteEndArray();
			}
			writer.WriteEndArray();
		}
		// The output is a JSON array of string arrays, for example [["k","v"]], which is the shape
		// ParseRows accepts.
		return Encoding.UTF8.GetString(buffer.ToArray());
	}

	/// <summary>欄の原文を、<see cref="Json" /> が書いた配列の形へ読み戻す。読めなければ null。</summary>
	private static List<string[]>? ParseRows(string token)
	{
		try
		{
			using var parsed = JsonDocument.Parse(token);
			if (parsed.RootElement.ValueKind != JsonValueKind.Array)
			{
				return null;
			}
			var rows = new List<string[]>();
			foreach (var row in parsed.RootElement.EnumerateArray())
			{
				// A row that is not an array, or that holds any non-string cell, rejects the whole
				// token rather than skipping that row.
				if (row.ValueKind != JsonValueKind.Array || row.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String))
				{
					return null;
				}
				rows.Add(row.EnumerateArray().Select(c => c.GetString()!).ToArray());
			}
			return rows;
		}
		catch (JsonException)
		{
			// Malformed JSON, including empty text, is reported as null and not thrown.
			return null;
		}
	}

	/// <summary>
	/// Keeps the first 12 lowercase hex characters of the SHA-256 of the UTF-8 text, which is 48
	/// bits of the digest.
	/// </summary>
	private static string Digest12(string text)
		=> Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12];

	/// <summary>図形選択の要約ハッシュ。図形を描かないときは <see cref="EvidenceNotApplied" />。</summary>
	public static string ArtToken(IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		ArgumentNullException.ThrowIfNull(values);
		// With art switched off, the token is the not-applied marker, so art settings do not
		// affect the record.
		if (!ArtOn(values))
		{
			return BookmarkParameterResolver.EvidenceNotApplied;
		}
		var items = Items(values);
		if (items == null)
		{
			// When the item list cannot be parsed, the token digests the raw stored text, which
			// still lets records tell different inputs apart.
			return BookmarkParameterResolver.EvidenceRawPrefix + Digest12(T(values, "i.items"));
		}
		var rows = items.Select(it =>
		{
			// Uses "pts" when present and otherwise "rings"; the shape digest combines canonical
			// points, canonical subs and the closed flag, separated by "|".
			var points = it.Get("pts") ?? it.Get("rings");
			var width = it.Width is double w ? CookieCutterJson.FormatNumber(w) : "null";
			var rule = it.IsFill ? it.Rule : "null";
			var subs = it.Get("subs");
			var shape = (points is JsonElement p ? CookieCutterJson.Canonical(p) : "null")
				+ "|" + (subs is JsonElement s ? CookieCutterJson.Canonical(s) : "null")
				+ "|" + (it.Closed ? "1" : "0");
			// Each item becomes an array of id, kind, width, rule and shape digest. Width is
			// written unquoted, either as a formatted number or as null, while rule always goes
			// through the serializer.
			return "[" + JsonSerializer.Serialize(it.Id) + "," + JsonSerializer.Serialize(it.Kind) + "," + width + ","
				+ JsonSerializer.Serialize(rule) + "," + JsonSerializer.Serialize(Digest12(shape)) + "]";
		});
		// Rows are joined in item order, so reordering the same items changes the token.
		return Digest12("[" + string.Join(",", rows) + "]");
	}

	/// <summary>現在の値から条件行を作る。</summary>
	public static IReadOnlyList<(string Key, string Value)> RecordCurrent(
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		BookmarkRecordFacts facts,
		string kind,
		IReadOnlyDictionary<string, string>? raw = null,
		string? official = null)
	{
		ArgumentNullException.ThrowIfNull(values);
		ArgumentNullException.ThrowIfNull(facts);
		var rows = new List<(string, string)>();
		// Rows follow the order of RecordKeys for the kind, and RecordToken supplies each value;
		// this order is what RecordHash signs.
		rows.AddRange(BookmarkTemplateDefinition.RecordKeys(kind).Select(k => (k, RecordToken(values, k, facts, kind, raw, official))));
		return rows;
	}

	/// <summary>条件行の署名ハッシュ。種類と形式の版を前に置く。</summary>
	public static string RecordHash(IReadOnlyList<(string Key, string Value)> cond, string kind, int format = 1)
	{
		ArgumentNullException.ThrowIfNull(cond);
		// The hashed text is a fixed prefix, the kind, the format number, "|1|", and then
		// key=value pairs joined by the U+001F control character. Any change to order, key or
		// value changes the hash.
		return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("F34" + kind + format.ToString(CultureInfo.InvariantCulture) + "|" + 1.ToString(CultureInfo.InvariantCulture) + "|" + string.Join("\u001F", cond.Select(c => c.Key + "=" + c.Value)))));
	}

	/// <summary>条件行を JSON 配列へ写す。</summary>
	public static string SnapshotJson(IReadOnlyList<(string Key, string Value)> cond)
	{
		ArgumentNullException.ThrowIfNull(cond);
		// Writes each row as a two-string array, so RecordSnapshot can read it back as-is.
		return Json(cond.Select(c => new[] { c.Key, c.Value }));
	}

	/// <summary>保存された条件行。欄が無いか形が読めないときは <c>null</c>。</summary>
	public static IReadOnlyList<(string Key, string Value)>? RecordSnapshot(
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		string kind)
	{
		ArgumentNullException.ThrowIfNull(values);
		// The snapshot lives in the text field named after the kind plus ".cond"; a missing field
		// reads as empty and returns null before any parsing.
		var token = T(values, kind + ".cond");
		if (token.Length == 0)
		{
			return null;
		}
		var rows = ParseRows(token);
		// Every row must have exactly two strings, key and value; a single malformed row makes the
		// whole snapshot null.
		if (rows == null || rows.Any(r => r.Length != 2))
		{
			return null;
		}
		var snapshot = new List<(string Key, string Value)>();
		snapshot.AddRange(rows.Select(r => (r[0], r[1])));
		return snapshot;
	}

	/// <summary>計測の判定の公差等級（<c>ckRule=</c>）。無ければ null。</summary>
	public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		ArgumentNullException.ThrowIfNull(values);
		// "ck.lk" holds ';'-separated terms. The first "ckRule=" term whose remainder parses as an
		// integer wins, and unparsable ones are skipped; for example "sum=ok;ckRule=2" gives 2.
		foreach (var term in T(values, "ck.lk").Split(';'))
		{
			if (term.StartsWith("ckRule=", StringComparison.Ordinal)
				&& int.TryParse(term["ckRule=".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rule))
			{
				return rule;
			}
		}
		return null;
	}

	/// <summary>計測の判定の要約（<c>sum=</c>）。無ければ空。</summary>
	public static string CheckSummaryOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		ArgumentNullException.ThrowIfNull(values);
		foreach (var term in T(values, "ck.lk").Split(';'))
		{
			// Returns the rest of the first "sum=" term, which may be empty. Because terms are
			// split on ';', a summary cannot contain ';'.
			if (term.StartsWith("sum=", StringComparison.Ordinal))
			{
				return term["sum=".Length..];
			}
		}
		return "";
	}
}
