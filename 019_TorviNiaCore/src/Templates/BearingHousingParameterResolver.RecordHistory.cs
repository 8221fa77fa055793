/*
 * Tracks whether a saved record of a given kind still matches the current parameter values, and
 * keeps a JSON history of its versions. RecordState compares the snapshot stored under kind +
 * ".cond" with digests freshly computed by RecordCurrent and classifies the record as unverified,
 * stale, incomplete, oldrule or record; RecordWhy and RecordLabel turn that result into display
 * text. RecordLink, RecordRevise and RecordUnlink return dictionaries of parameter updates and do
 * not modify their inputs. When a record is linked, they first archive its current version through
 * VersionJson and AppendHistory. If RecordHistory cannot parse the history field, they return null
 * or skip that kind instead of writing.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

public static partial class BearingHousingParameterResolver {
  /** 未关联时为 unverified；否则内容变化优先于不完整，其次才看检查规则是否过时。 */
  public static BearingHousingEvidence RecordState(
      IReadOnlyDictionary<string, TemplateParameterValue> values, BearingHousingRecordFacts facts,
      string kind, IReadOnlyDictionary<string, string>? raw = null,
      IReadOnlyDictionary<string, string>? official = null) {
    ArgumentNullException.ThrowIfNull(values);
    ArgumentNullException.ThrowIfNull(facts);
    // The version is read before the link check, so even an unverified result carries it.
    var version = RecordVersion(values, kind);
    if (!RecordLinked(values, kind)) {
      // An unlinked record reports no changes, no missing items, no broken text and a null
      // check-rule number.
      return new BearingHousingEvidence(kind, "unverified", [], [], "", version, null);
    }
    // Only the "ck" kind carries a check-rule number; it is compared with
    // BearingHousingCheckRules.Current near the end.
    int? bodyNo = kind == "ck" ? CheckRuleOf(values) : null;
    var current = RecordCurrent(values, facts, kind, raw, official);
    var snapshot = RecordSnapshot(values, kind);
    var format = T(values, kind + ".fmt");
    // The stored format must be exactly the text "1"; any other value, including an empty one, is
    // treated as an unknown format.
    var formatOk = format == 1.ToString(CultureInfo.InvariantCulture);
    var broken = "";
    var changes = new List<BearingHousingEvidenceChange>();
    var missing = new List<(string Key, string Name, string Group)>();
    // Only conditions that apply to this kind are compared, both here and in the missing list.
    var eligible = BearingHousingTemplateDefinition.RecordConditions
        .Where(c => c.In(kind)).ToArray();
    // With an unreadable snapshot, nothing can count as changed, so every condition that currently
    // applies is listed as missing and the result can be at most incomplete.
    if (snapshot is null) {
      broken = Phrase("ev.unreadable");
      foreach (var c in eligible) {
        if (current.First(x => x.Key == c.Key).Digest != EvidenceNotApplied) {
          missing.Add((c.Key, c.Name, c.Group));
        }
      }
    } else if (!formatOk) {
      // With an unknown format, the conditions are not compared at all; an empty format is shown
      // as "—" in the message.
      broken = Phrase("ev.format", format.Length == 0 ? "—" : format);
    } else {
      // The hash is recomputed over the stored snapshot with format 1 and must equal the stored
      // signature; a mismatch marks the record broken, but the comparison still runs, so real
      // changes can still make it stale.
      if (RecordHash(snapshot, kind, 1) != T(values, kind + ".sig")) {
        broken = Phrase("ev.hashMismatch");
      }
      // If the snapshot holds duplicate keys, the first digest wins.
      var prefix = snapshot.GroupBy(p => p.Key, StringComparer.Ordinal)
          .ToDictionary(g => g.Key, g => g.First().Digest, StringComparer.Ordinal);
      foreach (var c in eligible) {
        var now = current.First(x => x.Key == c.Key).Digest;
        // A condition absent from the snapshot counts as missing only if it applies now; one whose
        // current digest is EvidenceNotApplied is ignored.
        if (!prefix.TryGetValue(c.Key, out var was)) {
          if (now != EvidenceNotApplied) {
            missing.Add((c.Key, c.Name, c.Group));
          }
        } else if (was != now) {
          string? sub = null;
          // Per-sub-item detail is computed only for "x." keys, and only when both sides hold real
          // row data rather than the not-applied marker.
          if (c.Key.StartsWith("x.", StringComparison.Ordinal)
              && was != EvidenceNotApplied && now != EvidenceNotApplied) {
            sub = SubDiff(was, now);
          }
          changes.Add(new BearingHousingEvidenceChange(c.Key, c.Name, c.Group, was, now, sub));
        }
      }
    }
    // Changes take priority: a changed digest together with a hash mismatch yields "stale", and
    // the broken text and missing list are still carried along.
    if (changes.Count > 0) {
      return new BearingHousingEvidence(kind, "stale", changes, missing, broken, version, bodyNo);
    }
    if (broken.Length > 0 || missing.Count > 0) {
      return new BearingHousingEvidence(kind, "incomplete", changes, missing, broken, version, bodyNo);
    }
    // A null bodyNo also differs from Current, so a "ck" record without a readable rule number is
    // reported as oldrule.
    if (kind == "ck" && bodyNo != BearingHousingCheckRules.Current) {
      return new BearingHousingEvidence(kind, "oldrule", [], [], "", version, bodyNo);
    }
    return new BearingHousingEvidence(kind, "record", [], [], "", version, bodyNo);
  }

  /** 子项值的可读写法：未知值和外部原因按文案显示。 */
  private static string SubValue(string v) => v == EvidenceUnknown ? Phrase("ev.unk")
      : v.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)
          ? Phrase("ev.raw", v[EvidenceRawPrefix.Length..])
      : v;

  /** 只说哪几个子项不同。 */
  public static string? SubDiff(string from, string to) {
    var fromRows = ParseRows(from);
    var toRows = ParseRows(to);
    // Returns null when either side does not parse into rows or any row is not a key/value pair;
    // RecordState then stores a change with no detail.
    if (fromRows is null || toRows is null
        || fromRows.Any(r => r.Length != 2) || toRows.Any(r => r.Length != 2)) {
      return null;
    }
    // For duplicate sub-keys, the first value is kept on each side.
    var fromMap = fromRows.GroupBy(r => r[0], StringComparer.Ordinal)
        .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
    var toMap = toRows.GroupBy(r => r[0], StringComparer.Ordinal)
        .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
    // Keys are ordered by first appearance in the old rows, followed by keys that are new in the
    // new rows.
    var keys = fromRows.Select(r => r[0]).Concat(toRows.Select(r => r[0]))
        .Distinct(StringComparer.Ordinal);
    // A key present on only one side compares against null and therefore counts as different, and
    // the absent side is shown as not applicable. Example: from a=1,b=2 to a=1,b=3,c=4 lists b and
    // c. With no differences, the result is an empty string rather than null.
    return string.Join("、", keys.Where(s => fromMap.GetValueOrDefault(s)
        != toMap.GetValueOrDefault(s)).Select(s => Phrase(
        "ev.subDiff", BearingHousingTemplateDefinition.RecordSubName(s),
        fromMap.TryGetValue(s, out var a) ? SubValue(a) : Phrase("ev.notApplicable"),
        toMap.TryGetValue(s, out var b) ? SubValue(b) : Phrase("ev.notApplicable"))));
  }

  /** 记录里显示业务含义。记录读不出来时宁可退回可读摘要，也不可露出乱行字符。 */
  public static string RecordShow(string key, string? token) {
    ArgumentNullException.ThrowIfNull(key);
    // Keys under "geo." and "x." hold digests rather than plain values, which changes how unknown
    // values and the fallback are shown.
    var custom = key.StartsWith("geo.", StringComparison.Ordinal)
        || key.StartsWith("x.", StringComparison.Ordinal);
    // The checks run in order: a null token means nothing was saved, then the two marker values
    // are tested before the raw prefix.
    if (token is null) {
      return Phrase("ev.notSaved");
    }

    if (token == EvidenceNotApplied) {
      return Phrase("ev.notApplicable");
    }

    if (token == EvidenceUnknown) {
      // For digest keys, an unknown value gets its own phrase instead of the general unknown one.
      return custom ? Phrase("ev.noGeo") : Phrase("ev.unk");
    }

    if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)) {
      return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
    }

    // For "x." keys, rows that parse as pairs are listed as sub-item name and value; anything else
    // falls through to the digest display.
    if (key.StartsWith("x.", StringComparison.Ordinal)) {
      var rows = ParseRows(token);
      if (rows is not null && rows.All(r => r.Length == 2)) {
        return string.Join("，", rows.Select(r =>
            BearingHousingTemplateDefinition.RecordSubName(r[0]) + " " + SubValue(r[1])));
      }
    }

    // Digest keys show at most their first 8 characters (a 12-character token shows 8), while
    // other keys show the token verbatim.
    return custom ? Phrase("ev.digest", token.Length > 8 ? token[..8] : token) : token;
  }

  /** 哪几条子项不一致/缺了什么，写法统一。 */
  public static string RecordWhy(BearingHousingEvidence evidence) {
    ArgumentNullException.ThrowIfNull(evidence);
    // An oldrule result has empty lists, so it gets a single fixed phrase.
    if (evidence.State == "oldrule") {
      return Phrase("ev.oldRule");
    }
    if (evidence.Changes.Count > 0) {
      // Changes are grouped by Group in order of first appearance, and each name is followed by
      // its sub-item detail when there is one.
      var groups = string.Join("；", evidence.Changes.GroupBy(c => c.Group).Select(g =>
          Phrase("ev.group", g.Key,
              string.Join("、", g.Select(c => c.Name + (c.Detail is null ? "" : "的 " + c.Detail))))));
      // Missing items are mentioned only as an addition after the changes.
      return Phrase("ev.changes", groups) + (evidence.Missing.Count > 0
          ? Phrase("ev.missingAlso", string.Join("、", evidence.Missing.Select(x => x.Name))) : "");
    }
    // Without changes, the broken text and the missing list are joined; record and unverified
    // results produce an empty string.
    var parts = new List<string>();
    if (evidence.Broken.Length > 0) {
      parts.Add(evidence.Broken);
    }
    if (evidence.Missing.Count > 0) {
      parts.Add(Phrase("ev.missing", string.Join("、", evidence.Missing.Select(x => x.Name))));
    }
    return string.Join("；", parts);
  }

  public static string RecordLabel(BearingHousingEvidence evidence, bool full = true) {
    ArgumentNullException.ThrowIfNull(evidence);
    // The phrase key combines kind and state, for example "rec.ck.stale".
    var head = Phrase("rec." + evidence.Kind + "." + evidence.State);
    if (!full) {
      return head;
    }
    var why = RecordWhy(evidence);
    // The reason is added in full-width parentheses only when RecordWhy returns text.
    return why.Length == 0 ? head : head + "（" + why + "）";
  }

  /** 本版输入的内容，只收非空字段。 */
  public static IReadOnlyDictionary<string, string> RecordContent(
      IReadOnlyDictionary<string, TemplateParameterValue> values, string kind) {
    ArgumentNullException.ThrowIfNull(values);
    var content = new Dictionary<string, string>(StringComparer.Ordinal);
    // The fields come from RecordVersionFields(kind), stored under kind + "." + name; null and
    // empty values are skipped, so a cleared field drops out of the content.
    foreach (var name in BearingHousingTemplateDefinition.RecordVersionFields(kind)) {
      var v = T(values, kind + "." + name);
      if (v is not null && v.Length > 0) {
        content[name] = v;
      }
    }
    return content;
  }

  /** 所有保存过的版本；历史读不出来时为 null。 */
  public static IReadOnlyList<BearingHousingRecordVersion>? RecordHistory(
      IReadOnlyDictionary<string, TemplateParameterValue> values, string kind) {
    ArgumentNullException.ThrowIfNull(values);
    var raw = T(values, BearingHousingTemplateDefinition.RecordHistoryKey(kind));
    // A blank history is an empty list, which is distinct from null, the result for an unreadable
    // history.
    if (raw.Trim().Length == 0) {
      return [];
    }
    try {
      using JsonDocument doc = JsonDocument.Parse(raw);
      // A non-array root, or any element that is not an object, makes the whole history unreadable
      // rather than partially read.
      if (doc.RootElement.ValueKind != JsonValueKind.Array) {
        return null;
      }
      var history = new List<BearingHousingRecordVersion>();
      foreach (var e in doc.RootElement.EnumerateArray()) {
        if (e.ValueKind != JsonValueKind.Object) {
          return null;
        }
        // A missing or non-integer "v" becomes version 0.
        var ver = e.TryGetProperty("v", out var vv) && vv.ValueKind == JsonValueKind.Number
            && vv.TryGetInt32(out var vi) ? vi : 0;
        var content = new Dictionary<string, string>(StringComparer.Ordinal);
        if (e.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.Object) {
          foreach (var p in c.EnumerateObject()) {
            // Non-string content values are dropped silently.
            if (p.Value.ValueKind == JsonValueKind.String) {
              content[p.Name] = p.Value.GetString() ?? "";
            }
          }
        }
        history.Add(new BearingHousingRecordVersion(
            ver, Get("st"), Get("fmt"), GetRaw("cond"), GetRaw("sig"),
            GetRaw("lk"), content, Get("endedBy"), Get("endedAt"), GetRaw("stAtEnd"), Get("whyAtEnd")));
        // Get yields "" for absent or non-string properties; GetRaw keeps the raw JSON text, so
        // objects and nulls survive as text such as "null".
        string Get(string k) => e.TryGetProperty(k, out var x) && x.ValueKind == JsonValueKind.String
            ? x.GetString() ?? "" : "";
        string GetRaw(string k) => e.TryGetProperty(k, out var x) ? x.GetRawText() : "";
      }
      return history;
    } catch (JsonException) {
      return null;
    }
  }

  /// <summary>
  /// Editing a version field of a linked record (BushingParameterResolver.RecordRevise form): the
  /// current version is archived into the history ("revise") and the record gets the next version
  /// and a link stamped with the revision time. Nothing committed, an unlinked record, no real
  /// change, or a committed copy linked to another snapshot passes the changes through as given.
  /// </summary>
  public static Dictionary<string, TemplateParameterValue> RecordRevise(
      IReadOnlyDictionary<string, TemplateParameterValue> draft,
      IReadOnlyDictionary<string, TemplateParameterValue>? committed, BearingHousingRecordFacts facts,
      IReadOnlyDictionary<string, TemplateParameterValue> changes, string at,
      IReadOnlyDictionary<string, string>? official = null) {
    ArgumentNullException.ThrowIfNull(draft);
    ArgumentNullException.ThrowIfNull(facts);
    ArgumentNullException.ThrowIfNull(changes);
    // The ordinal copy of the changes is returned as the result whether or not any kind gets
    // archived.
    var set = new Dictionary<string, TemplateParameterValue>(changes, StringComparer.Ordinal);
    if (committed is null) {
      return set;
    }

    foreach (var kind in BearingHousingTemplateDefinition.RecordKinds) {
      // Only changed keys that are version fields of this kind (kind + "." + field) can start a
      // revision.
      var changedKeys = changes.Keys.Where(k => BearingHousingTemplateDefinition.RecordVersionFields(kind).Any(f => k == kind + "." + f)).ToList();
      if (changedKeys.Count == 0 || !RecordLinked(draft, kind)) {
        continue;
      }
      // If every changed value equals the draft's current text, nothing really changed; text
      // values are compared by Value and other values by their invariant string.
      if (changedKeys.All(k => T(draft, k) == (changes[k] is TemplateTextValue tv ? tv.Value : changes[k].ToInvariantString()))) {
        continue;
      }
      // Archiving happens only when the committed copy is linked with the same version, signature
      // and link as the draft, so the archived entry matches what was committed.
      if (!RecordLinked(committed, kind) || RecordVersion(committed, kind) != RecordVersion(draft, kind)
          || T(committed, kind + ".sig") != T(draft, kind + ".sig") || T(committed, kind + ".lk") != T(draft, kind + ".lk")) {
        continue;
      }
      // The state is evaluated on the draft before the changes apply, and it is saved as the
      // entry's stAtEnd and whyAtEnd.
      var state = RecordState(draft, facts, kind, null, official);
      var history = AppendHistory(draft, kind, VersionJson(draft, kind, "revise", at, state));
      if (history is null) {
        // With an unreadable history, this kind gets the plain changes and no new version.
        continue;
      }
      // Example: current version 3 with a highest history version of 4 gives 5, which is written
      // into the link together with revAt.
      var version = RecordNextVersion(draft, kind);
      var link = RecordLinkInfo(draft, kind) ?? new JsonObject();
      link["revAt"] = at;
      link["v"] = version;
      // Only the history, version and link are overwritten; the stored snapshot and signature stay
      // as they were.
      set[BearingHousingTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue(history);
      set[kind + ".v"] = new TemplateTextValue(version.ToString(CultureInfo.InvariantCulture));
      set[kind + ".lk"] = new TemplateTextValue(link.ToJsonString(RecordJson));
    }
    return set;
  }

  /** 下一个可用的版本号。退回了又另起一版时会从已有最大值往后接；历史里没有更大号时才用当前有效版本。 */
  public static int RecordNextVersion(
      IReadOnlyDictionary<string, TemplateParameterValue> values, string kind) {
    // An unreadable history counts as empty. Example: current version 2 with history versions 1
    // and 3 gives 4.
    var history = RecordHistory(values, kind) ?? [];
    return Math.Max(RecordVersion(values, kind), history.Count == 0 ? 0 : history.Max(h => h.Version)) + 1;
  }

  /// <summary>
  /// 把当前版本原样转成一条历史 JSON。退回或换版不能丢掉旧版引用和旧产物位置；追加进
  /// 历史的版本就是这一条。
  /// </summary>
  private static string VersionJson(
      IReadOnlyDictionary<string, TemplateParameterValue> values, string kind,
      string endedBy, string at, BearingHousingEvidence state) {
    // Empty cond and sig are stored as JSON null; the link object is deep-cloned because a
    // JsonNode can have only one parent.
    var node = new JsonObject {
      ["v"] = RecordVersion(values, kind),
      ["st"] = T(values, kind + ".st"),
      ["fmt"] = T(values, kind + ".fmt"),
      ["cond"] = T(values, kind + ".cond") is { Length: > 0 } c ? c : null,
      ["sig"] = T(values, kind + ".sig") is { Length: > 0 } s ? s : null,
      ["lk"] = RecordLinkInfo(values, kind)?.DeepClone(),
      ["content"] = ContentObject(RecordContent(values, kind)),
      ["endedBy"] = endedBy, ["endedAt"] = at,
      ["stAtEnd"] = state.State, ["whyAtEnd"] = RecordWhy(state),
    };
    return node.ToJsonString(RecordJson);
  }

  private static JsonObject ContentObject(IReadOnlyDictionary<string, string> content) {
    var obj = new JsonObject();
    foreach (var (name, value) in content) {
      obj[name] = value;
    }
    return obj;
  }

  /** 返回值为 null：历史读不出来。 */
  private static string? AppendHistory(IReadOnlyDictionary<string, TemplateParameterValue> values,
                                       string kind, string entry) {
    // Parsing first guarantees that text is appended only to a well-formed array.
    var history = RecordHistory(values, kind);
    if (history is null) {
      return null;
    }

    // TrimEnd makes "]" the last character so that [..^1] removes exactly it. Example: "[{a}] "
    // becomes "[{a},{new}]"; a blank or "[]" history starts a new array.
    var current = T(values, BearingHousingTemplateDefinition.RecordHistoryKey(kind)).TrimEnd();
    /* hist 的持久层就这一种 JSON 形状，直接接在旧数组尾；不反序列化重写，以免把没读懂的旧字段抹掉。 */
    return history.Count == 0 ? "[" + entry + "]"
        : current[..^1].TrimEnd() + "," + entry + "]";
  }

  public static Dictionary<string, TemplateParameterValue>? RecordLink(
      IReadOnlyDictionary<string, TemplateParameterValue> values,
      BearingHousingRecordFacts facts, string kind, string at, string item = "",
      IReadOnlyDictionary<string, string>? raw = null,
      IReadOnlyDictionary<string, string>? official = null, string summary = "") {
    ArgumentNullException.ThrowIfNull(values);
    ArgumentNullException.ThrowIfNull(facts);
    // Invalid facts, or any raw external values, block linking.
    if (!facts.Valid || raw is { Count: > 0 }) {
      return null;
    }
    // An unknown kind throws an exception instead of returning null.
    if (!BearingHousingTemplateDefinition.RecordKinds.Contains(kind)) {
      throw new ArgumentException("不是 E01 的记录种类。", nameof(kind));
    }
    var state = RecordState(values, facts, kind, null, official);
    // A record that is already fully valid is not linked again.
    if (state.State == "record") {
      return null;
    }
    // 已关联的记录先把当前版本追加进历史；历史读不出来时拦住。
    var hist = RecordLinked(values, kind)
        ? AppendHistory(values, kind, VersionJson(values, kind, "relink", at, state))
        : T(values, BearingHousingTemplateDefinition.RecordHistoryKey(kind));
    // The readability check also covers the unlinked path, where the existing history text is
    // reused unchanged.
    if (hist is null || RecordHistory(values, kind) is null) {
      return null;
    }
    var ver = RecordNextVersion(values, kind);
    var current = RecordCurrent(values, facts, kind, null, official);
    // The geo.body digest is used; an absent digest becomes empty.
    var geoToken = current.FirstOrDefault(c => c.Key == "geo.body").Digest ?? "";
    // The geo value is cut to 16 characters unless it starts with "#" (a 40-character digest keeps
    // 16), and "n" records how many conditions were captured.
    var node = new JsonObject {
      ["fmt"] = 1,
      ["geo"] = geoToken.Length <= 16 || geoToken.StartsWith("#", StringComparison.Ordinal)
          ? geoToken : geoToken[..16],
      ["n"] = current.Count, ["at"] = at, ["item"] = item, ["v"] = ver,
      ["content"] = ContentObject(RecordContent(values, kind)),
    };
    // Only "ck" links store the check rule in force and the summary.
    if (kind == "ck") {
      node["ckRule"] = BearingHousingCheckRules.Current;
      node["sum"] = summary;
    }
    // Format "1" and a signature from RecordHash(current, kind, 1) are exactly what RecordState
    // checks, so a fresh link evaluates as record once the facts are unchanged.
    return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) {
      [kind + ".st"] = new TemplateEnumValue("rec"),
      [kind + ".fmt"] = new TemplateTextValue(1.ToString(CultureInfo.InvariantCulture)),
      [kind + ".cond"] = new TemplateTextValue(SnapshotJson(current)),
      [kind + ".sig"] = new TemplateTextValue(RecordHash(current, kind, 1)),
      [kind + ".lk"] = new TemplateTextValue(node.ToJsonString(RecordJson)),
      [kind + ".v"] = new TemplateTextValue(ver.ToString(CultureInfo.InvariantCulture)),
      [BearingHousingTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue(hist),
    };
  }

  /** 「返工作废」。当前引用字段切换到未保存记录，并把这版原样追加进历史；历史读不出来时返回 null。 */
  public static Dictionary<string, TemplateParameterValue>? RecordUnlink(
      IReadOnlyDictionary<string, TemplateParameterValue> values,
      BearingHousingRecordFacts facts, string kind, string at,
      IReadOnlyDictionary<string, string>? official = null) {
    ArgumentNullException.ThrowIfNull(values);
    ArgumentNullException.ThrowIfNull(facts);
    // Only a linked record can be unlinked; otherwise there is nothing to archive.
    if (!RecordLinked(values, kind)) {
      return null;
    }
    // The state at the moment of unlinking goes into the archived entry.
    var state = RecordState(values, facts, kind, null, official);
    var hist = AppendHistory(values, kind, VersionJson(values, kind, "unlink", at, state));
    if (hist is null) {
      return null;
    }
    // Only the status and the history are replaced; the other fields of this kind are not part of
    // the returned updates.
    return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) {
      [kind + ".st"] = new TemplateEnumValue("none"),
      [BearingHousingTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue(hist),
    };
  }
}
