/*
 * Resolves a light-hook template's parameter dictionary into a LightHookModel and manages the
 * evidence record tied to that model. The typed accessors E, N, B and T read values and throw on
 * missing or wrong-typed entries. Known and ActiveKeys decide which keys count for the current
 * style, optional-slot switches and item kind. Evaluate rejects unknown or incomplete input early
 * and range-checks the remaining keys. It then runs the hook, mount, item, path, finiteness and
 * connectivity stages in order, returning as soon as a stage leaves the model unusable. The
 * evidence methods hash a snapshot of selected values and the geometry signature, then later
 * compare it against the stored hash and snapshot.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class LightHookParameterResolver
{
  /// <summary>
  /// 各段狀態以 status.line 組成一行。
  /// </summary>
  public static string StatusText(LightHookStatus status)
  {
    // Each of the five status components becomes its own phrase under the "status." prefix. Those
    // phrases fill status.line in this order: structure, fit, mount, path, real.
    return Phrase(
      "status.line",
      Phrase("status." + status.Structure),
      Phrase("status." + status.Fit),
      Phrase("status." + status.Mount),
      Phrase("status." + status.Path),
      Phrase("status." + status.Real));
  }

  /// <summary>
  /// Takes the magnitude of the signed area, so the result does not depend on winding direction.
  /// </summary>
  internal static double AbsArea(IReadOnlyList<CadVector2> p) => Math.Abs(LightHookPolygons.Area(p));

  /// <summary>
  /// 這些存取 API 是 UI、preview 與 export 的單一來源；缺值或類型錯誤直接例外，
  /// 絕不替換成「看起來可產生」的幾何。
  /// </summary>
  public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
    ((TemplateEnumValue)values[id]).Value;

  /// <summary>
  /// Accepts either a number or an integer value and widens the integer to double. Any other value
  /// type throws InvalidCastException carrying the key, and a missing key throws from the indexer.
  /// </summary>
  public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
    values[id] switch
    {
      TemplateNumberValue number => number.Value,
      TemplateIntegerValue integer => integer.Value,
      _ => throw new InvalidCastException(id),
    };

  public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
    ((TemplateBooleanValue)values[id]).Value;

  public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
    ((TemplateTextValue)values[id]).Value;

  /// <summary>
  /// 條件槽只在開關為真時視為已知；其它鍵一律已知。
  /// </summary>
  public static bool Known(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    string key) =>
    !LightHookTemplateDefinition.IsOptional(key) ||
    values.GetValueOrDefault(LightHookTemplateDefinition.SetId(key)) is TemplateBooleanValue b && b.Value;

  /// <summary>
  /// Yields null for an optional slot whose switch is off, so callers can tell "not set" apart from
  /// zero. Otherwise it reads the value through N.
  /// </summary>
  private static double? Opt(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
    Known(values, key) ? N(values, key) : null;

  /// <summary>
  /// Rounds away from zero in invariant culture and trims trailing zeros: R(3.14159) gives "3.14",
  /// R(3.10) gives "3.1", and R(2.5, 0) gives "3". Non-finite values show as a dash, and a result
  /// formatted as "-0" (a small negative value rounding to zero) is shown as "0".
  /// </summary>
  public static string R(double value, int digits = 2) =>
    !double.IsFinite(value)
      ? "—"
      : ((digits == 0
          ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
          : Math.Round(value, digits, MidpointRounding.AwayFromZero)
            .ToString("0." + new string('#', digits), CultureInfo.InvariantCulture))
        is "-0"
          ? "0"
          : digits == 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero)
              .ToString("0." + new string('#', digits), CultureInfo.InvariantCulture));

  public static string Label(string id) => LightHookTemplateDefinition.FieldLabel(id);

  /// <summary>
  /// Bounds come from the template definition's field range for the key; Min below does the same.
  /// </summary>
  public static double Max(string key) => LightHookTemplateDefinition.FieldRange(key).Maximum;

  public static double Min(string key) => LightHookTemplateDefinition.FieldRange(key).Minimum;

  /// <summary>
  /// 條件槽之外的參數與目前已展開條件槽。只有這些鍵影響輸出。
  /// </summary>
  public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
  {
    ArgumentNullException.ThrowIfNull(values);
    // Keys are added in section order (item, hook, style-specific), and FieldErrors reports errors
    // in that order.
    var keys = new List<string>();
    string style = E(values, "style");
    // Item keys count only while the item switch is on. The item kind picks its dimension keys,
    // and any kind other than ring or strap uses it.dc alone.
    if (B(values, "it.use"))
    {
      keys.AddRange(E(values, "it.k") switch
      {
        "ring" => ["it.Di", "it.dr"],
        "strap" => ["it.ws", "it.ts"],
        _ => ["it.dc"],
      });
      keys.AddRange(["it.bw", "it.bt", "it.bh", "it.bH", "it.m", "e.it"]);
    }

    // Hook keys apply to every style.
    keys.AddRange(
    [
      "h.b", "h.t", "h.o", "h.u", "h.rb",
      "h.rr", "h.rk", "h.re", "h.rt",
    ]);
    if (style is "S01" or "S02")
    {
      // S01 and S02 share this plate group; S03 does not.
      keys.AddRange(["h.z", "p.w", "p.h", "p.t", "p.rc"]);
    }

    // The tape group needs both style S01 and tp.use on; with any other style the switch has no
    // effect.
    if (style == "S01" && B(values, "tp.use"))
    {
      keys.AddRange(["tp.w", "tp.h", "tp.t", "tp.rc", "tp.x", "tp.z"]);
    }

    if (style == "S02")
    {
      // s.by selects exactly one of two keys: "edge" activates s.e, and any other value activates
      // s.p.
      keys.AddRange(["s.d", E(values, "s.by") == "edge" ? "s.e" : "s.p", "s.z", "s.hd", "s.hh", "s.td"]);
    }

    if (style == "S03")
    {
      // c.by works the same way: "net" activates c.G, and any other value activates c.d.
      keys.AddRange(
      [
        "c.T", E(values, "c.by") == "net" ? "c.G" : "c.d", "c.rt", "c.Tm", "c.hm",
        "c.w", "c.tb", "c.tf", "c.ta", "c.ra", "c.ri", "c.hz",
        "e.up", "e.bd", "e.bp", "e.fd", "e.fp",
      ]);
    }

    // A style outside S01–S03 yields only item and hook keys.
    return keys;
  }

  private static List<(string Id, string Message)> FieldErrors(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    IEnumerable<string> keys)
  {
    // Each key yields at most one (key, message) entry. Every known key passed in must hold a
    // number or integer, because N throws otherwise.
    var list = new List<(string, string)>();
    foreach (string id in keys)
    {
      if (!Known(values, id))
      {
        // 未展開的條件槽不需檢查。
        continue;
      }

      double v = N(values, id);
      (double minimum, double maximum) = LightHookTemplateDefinition.FieldRange(id);
      // NaN would fail both range comparisons below and pass unreported, so non-finite values are
      // caught first.
      if (!double.IsFinite(v))
      {
        list.Add((id, Phrase("field.nan")));
        continue;
      }

      // The range is widened by Eps on both sides, so a value beyond a limit by less than Eps
      // still passes.
      if (v < minimum - Eps || v > maximum + Eps)
      {
        list.Add((id, Phrase("field.range", R(minimum, 3), R(maximum, 3), LightHookTemplateDefinition.FieldUnit(id))));
      }
    }

    return list;
  }

  public static LightHookModel Evaluate(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    CancellationToken token = default)
  {
    ArgumentNullException.ThrowIfNull(values);
    // Baseline validation against the template definition decides whether evaluation can start at
    // all.
    IReadOnlyList<TemplateValidationIssue> baseline = TemplateParameterValidator
      .Validate(LightHookTemplateDefinition.Definition, values).Issues;
    TemplateValidationIssue[] unknown =
      [.. baseline.Where(i => i.Code == "unknown")];
    var missing = LightHookTemplateDefinition.Definition.Parameters
      .FirstOrDefault(p => !values.ContainsKey(p.Id));
    TemplateValidationIssue? baselineInvalid = baseline.FirstOrDefault(i => i.Code is "type" or "allowlist" or "required" or "finite");
    // Unknown keys take precedence in the message. Otherwise the id is the first missing
    // parameter, or failing that the first type, allowlist, required or finite issue.
    if (unknown.Length != 0 || missing is not null || baselineInvalid is not null)
    {
      // Style falls back to S01 when the supplied style is absent, not an enum, or not a listed
      // style, so even the rejected model carries a valid style.
      var rejected = new LightHookModel
      {
        Style = values.GetValueOrDefault("style") is TemplateEnumValue style
          && LightHookTemplateDefinition.Styles.Contains(style.Value)
            ? style.Value
            : "S01",
      };
      // Example: two unknown keys produce one issue reporting the count 2 and the first key's id.
      rejected.Issues.Add(unknown.Length != 0
        ? new TemplateValidationIssue(unknown[0].ParameterId, "C-LHK-TPL-UNKNOWN",
          Phrase("C-LHK-TPL-UNKNOWN", unknown.Length, unknown[0].ParameterId))
        : new TemplateValidationIssue(missing?.Id ?? baselineInvalid!.ParameterId,
          "C-LHK-INCOMPLETE", Phrase("C-LHK-INCOMPLETE")));
      rejected.Contexts.Add(new LightHookIssueContext(null, null, null, double.NaN));
      return rejected;
    }

    // From here every defined parameter is present and passed the baseline type checks, so the
    // typed accessors below are expected to succeed.
    string style2 = E(values, "style");
    var model = new LightHookModel { Style = style2 };
    var c = new Collector(model);

    IReadOnlyList<string> activeKeys = ActiveKeys(values);
    foreach ((string key, string message) in FieldErrors(values, activeKeys))
    {
      c.Error("C-FIELD", $"「{Label(key)}」{message}", key);
    }

    // 被樣式隱藏的欄位若超出範圍，只列為休眠通知，不阻擋。
    var activeSet = activeKeys.ToHashSet(StringComparer.Ordinal);
    // Only numeric keys that are neither active nor derived are checked here. Each problem is
    // recorded in Dormant and raised as an info notice.
    foreach ((string key, string message) in FieldErrors(
               values,
               LightHookTemplateDefinition.NumberKeys.Where(
                 k => !activeSet.Contains(k) && !LightHookTemplateDefinition.DerivedKeys.Contains(k))))
    {
      model.Dormant.Add(new TemplateValidationIssue(key, "C-FIELD", $"「{Label(key)}」{message}"));
      c.Info("N-LHK-DORMANT-FIELD", Phrase("N-LHK-DORMANT-FIELD", Label(key), message), key);
    }

    foreach (TemplateValidationIssue issue in baseline.Where(i => i.Code == "length"))
    {
      // Text length issues from the baseline become field errors; 500 is reported when the
      // parameter defines no MaxLength.
      int maximum = LightHookTemplateDefinition.Definition.Parameters
        .First(p => p.Id == issue.ParameterId).MaxLength ?? 500;
      c.Error("C-FIELD", $"「{Label(issue.ParameterId)}」{Phrase("field.length", maximum)}", issue.ParameterId);
    }

    // When the collector reports anything at this point, evaluation stops before any geometry
    // stage.
    if (c.Any)
    {
      return model;
    }

    // Cancellation is checked only between stages, here and before the path check; CheckPath also
    // receives the token.
    token.ThrowIfCancellationRequested();
    if (!CheckHook(values, model, c))
    {
      return model;
    }

    BuildMount(values, model, c);
    // Mount issues stop evaluation only when no part was produced.
    if (c.Any && model.Parts.Count == 0)
    {
      return model;
    }

    BuildHookParts(model);
    CheckItem(values, model, c);
    // After the item check, issues stop evaluation only if some issue code lies outside
    // DrawableCodes; the model is then marked not drawable.
    if (c.Any && !DrawableSoFar(model))
    {
      model.Drawable = false;
      return model;
    }

    token.ThrowIfCancellationRequested();
    CheckPath(model, c, token);
    // When the finiteness check fails, all parts are cleared, so the returned model has none.
    if (!CheckFinite(model, c))
    {
      model.Parts.Clear();
      return model;
    }

    CheckConnected(model, c);
    Finish(values, model, c);
    return model;
  }

  /// <summary>
  /// True when there are no issues or when every issue code is in DrawableCodes.
  /// </summary>
  private static bool DrawableSoFar(LightHookModel m) => m.Issues.All(i => DrawableCodes.Contains(i.Code));

  /// <summary>
  /// 建檔時值的簽章宣告（rec）；簽存與複驗共用同一實作，避免格式分歧。
  /// </summary>
  private static string Quantize(double v)
  {
    // Rounds to thousandths away from zero and drops trailing zeros: 12.3456 gives "12.346" and
    // 4.5 gives "4.5". Differences smaller than half a thousandth therefore leave the snapshot
    // unchanged.
    return !double.IsFinite(v)
      ? "nan"
      : (Math.Round(v * 1000, MidpointRounding.AwayFromZero) / 1000)
        .ToString("0.###", CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Keeps the first 16 lowercase hex characters of the SHA-256 of the UTF-8 text, so free-text
  /// fields enter the snapshot only as a short hash. Empty text maps to an empty value.
  /// </summary>
  private static string Digest(string text) => text.Length == 0
    ? ""
    : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16);

  private static IEnumerable<(string Key, string Value)> EvidenceValues(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    LightHookModel m)
  {
    // The order of the yielded pairs is fixed, and both the snapshot and the signature depend on
    // it; inserting or reordering pairs changes every signature.
    yield return ("geo", GeometrySignature(m));
    string style = E(values, "style");
    yield return ("style", style);
    // Only values relevant to the current style are recorded, so editing another style's fields
    // does not make the record stale.
    if (style == "S01")
    {
      bool use = B(values, "tp.use");
      yield return ("tp.use", use ? "1" : "0");
      if (use)
      {
        foreach (string id in new[] { "tp.w", "tp.h", "tp.t" })
        {
          yield return (id, Quantize(N(values, id)));
        }
      }
    }

    if (style == "S02")
    {
      foreach (string id in new[] { "s.hd", "s.hh" })
      {
        // Optional slots appear only while Known holds, so toggling a slot changes the key set
        // itself.
        if (Known(values, id))
        {
          yield return (id, Quantize(N(values, id)));
        }
      }
    }

    if (style == "S03")
    {
      yield return ("c.T", Quantize(N(values, "c.T")));
      yield return ("c.rt", Quantize(N(values, "c.rt")));
      if (Known(values, "c.Tm"))
      {
        yield return ("c.Tm", Quantize(N(values, "c.Tm")));
      }
    }

    bool item = B(values, "it.use");
    yield return ("it.use", item ? "1" : "0");
    if (item)
    {
      string kind = E(values, "it.k");
      yield return ("it.k", kind);
      // Uses the same kind mapping as ActiveKeys.
      foreach (string id in kind switch
      {
        "ring" => new[] { "it.Di", "it.dr" },
        "strap" => new[] { "it.ws", "it.ts" },
        _ => new[] { "it.dc" },
      })
      {
        yield return (id, Quantize(N(values, id)));
      }
    }

    // it.m is checked outside the item block, so whether it is included depends only on Known, not
    // on it.use.
    if (Known(values, "it.m"))
    {
      yield return ("it.m", Quantize(N(values, "it.m")));
    }

    yield return ("ev.mat", E(values, "ev.mat"));
    yield return ("ev.dir", E(values, "ev.dir"));
    foreach (string id in new[] { "ev.mnt", "ev.sub", "ev.load" })
    {
      yield return (id, Digest(T(values, id)));
    }
  }

  /// <summary>
  /// Pairs are joined as key=value with ';', for example "geo=…;style=S02;s.hd=3.5". EvidenceState
  /// parses this format back.
  /// </summary>
  public static string EvidenceSnapshot(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    LightHookModel model) =>
    string.Join(';', EvidenceValues(values, model).Select(p => p.Key + "=" + p.Value));

  /// <summary>
  /// Lowercase hex SHA-256 over a fixed prefix plus the snapshot. EvidenceLink stores it and
  /// EvidenceState recomputes it, so both must see the same values and model.
  /// </summary>
  public static string EvidenceSignature(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    LightHookModel model) =>
    Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
      "F17ev|geo" + 1.ToString(CultureInfo.InvariantCulture) +
      "|" + EvidenceSnapshot(values, model))));

  /// <summary>
  /// 狀態為 unverified｜record｜stale；stale 時列出最多三個已變更的鍵。
  /// 簽章相符的紀錄只說明此參數隨同一列被回報；它不是經過外部權威來源確認的結論。
  /// </summary>
  public static LightHookEvidence EvidenceState(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    LightHookModel model)
  {
    // Any ev.st other than "rec" counts as unverified, without looking at the signature or the
    // snapshot.
    if (E(values, "ev.st") != "rec")
    {
      return new LightHookEvidence("unverified", []);
    }
    if (T(values, "ev.sig") == EvidenceSignature(values, model))
    {
      return new LightHookEvidence("record", []);
    }

    // Parses the stored snapshot, dropping pieces without '='; for a duplicate key the first value
    // wins.
    Dictionary<string, string> old = T(values, "ev.geo").Split(';', StringSplitOptions.RemoveEmptyEntries)
      .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
      .GroupBy(p => p[0], StringComparer.Ordinal)
      .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
    var now = EvidenceValues(values, model).ToList();
    // A key counts as changed if it is new or has a different value, and old keys no longer
    // produced also count. Current keys come first, duplicates are removed, and at most three are
    // kept. If the signature differs but every pair matches, the list is empty and the state is
    // still stale.
    string[] changed = [.. now.Where(p => !old.TryGetValue(p.Key, out string? value) || value != p.Value)
      .Select(p => p.Key).Concat(old.Keys.Where(k => now.All(p => p.Key != k))).Distinct(StringComparer.Ordinal).Take(3)];
    return new LightHookEvidence("stale", changed);
  }

  /// <summary>
  /// 變更鍵轉為 UI 標籤；沒有變更鍵時回未知說明。
  /// </summary>
  public static string EvidenceChangeText(LightHookEvidence evidence) =>
    evidence.Changed.Count == 0 ? Phrase("ev.unknown") : string.Join("、", evidence.Changed.Select(EvidenceKeyLabel));

  /// <summary>
  /// Evidence-only keys get their own phrases, and parameter keys fall back to the field label.
  /// </summary>
  public static string EvidenceKeyLabel(string key) => key switch
  {
    "geo" => Phrase("ev.geo"),
    "style" => Phrase("ev.style"),
    "tp.use" => Phrase("ev.tapeUse"),
    "it.use" => Phrase("ev.itemUse"),
    "it.k" => Phrase("ev.itemKind"),
    "ev.mat" => Phrase("ev.mat"),
    "ev.dir" => Phrase("ev.dir"),
    "ev.mnt" => Phrase("ev.mnt"),
    "ev.sub" => Phrase("ev.sub"),
    "ev.load" => Phrase("ev.load"),
    _ => Label(key),
  };

  /// <summary>
  /// 以目前值建立紀錄；沒有幾何時回 null。
  /// </summary>
  public static Dictionary<string, TemplateParameterValue>? EvidenceLink(
    IReadOnlyDictionary<string, TemplateParameterValue> values)
  {
    // Links only when the evaluated model has geometry.
    LightHookModel model = EvaluateCached(values);
    if (!model.HasGeometry)
    {
      return null;
    }

    // Only the three evidence entries are returned, as a change set in the form Apply accepts.
    return new(StringComparer.Ordinal)
    {
      ["ev.st"] = new TemplateEnumValue("rec"),
      ["ev.sig"] = new TemplateTextValue(EvidenceSignature(values, model)),
      ["ev.geo"] = new TemplateTextValue(EvidenceSnapshot(values, model)),
    };
  }

  /// <summary>
  /// Applied through Apply, this makes EvidenceState report unverified and leaves ev.sig and ev.geo
  /// unchanged.
  /// </summary>
  public static Dictionary<string, TemplateParameterValue> EvidenceUnlink() =>
    new(StringComparer.Ordinal) { ["ev.st"] = new TemplateEnumValue("none") };

  public static Dictionary<string, TemplateParameterValue> Apply(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    IReadOnlyDictionary<string, TemplateParameterValue> changes)
  {
    // Copies into a new ordinal dictionary, so the input is not modified. A key in changes
    // replaces the existing value or is added.
    var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
    foreach ((string id, TemplateParameterValue value) in changes)
    {
      result[id] = value;
    }

    return result;
  }

  // ceil(v·10 − ε)/10, floor(v·10 + ε)/10
  /// 送板下界與開孔最大可貫穿外緣採最差安全估算：上取整、下取整。
  private static double Up(double v, double s = 10) => Math.Ceiling((v * s) - Eps) / s;

  /// <summary>
  /// Eps keeps values that sit a hair off a step from moving to the next step. With s = 10, Up(2.3)
  /// and Dn(2.3) both give 2.3, while Up(2.31) gives 2.4 and Dn(2.39) gives 2.3.
  /// </summary>
  private static double Dn(double v, double s = 10) => Math.Floor((v * s) + Eps) / s;

  /// <summary>
  /// Builds a number-value change set with ordinal keys; a duplicate id throws from ToDictionary.
  /// </summary>
  private static Dictionary<string, TemplateParameterValue> Set(
    params (string Id, double Value)[] items) =>
    items.ToDictionary(
      static i => i.Id,
      static i => (TemplateParameterValue)new TemplateNumberValue(i.Value),
      StringComparer.Ordinal);
}
