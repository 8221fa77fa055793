/*
 * Checks the tube's straight depth against the insert length, builds the part envelope, and guards
 * against non-finite results. It also keeps "record evidence": a list of key/token pairs that is
 * stored in the parameter values under kind-prefixed keys (.st, .fmt, .cond, .sig, .lk).
 * RecordToken turns one key into a comparison token, and RecordCurrent collects the tokens in
 * RecordKeys order. UseRecordLink evaluates the model and writes a snapshot through LinkPatch.
 * RecordState later reads that snapshot back through RecordSnapshot, compares it with the current
 * tokens and classifies the result. RecordShow, RecordWhy and RecordLabel turn that classification
 * into display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace TorviNia.Core.Templates;

public static partial class TubeCapParameterResolver
{
  /// <summary>
  /// Fills m.Depth from the parameter values and reports how the insert length m.L sits against the
  /// tube's straight length t.ls. Messages go through the collector w, and only the "stop" end case
  /// adds a conflict and a final key to the model.
  /// </summary>
  private static void CheckDepth(IReadOnlyDictionary<string, TemplateParameterValue> values, TubeCapModel m, Collector w)
  {
    TubeCapDepth depth = new TubeCapDepth()
    {
      L = m.L,
      End = E(values, "t.lsEnd"),
      SectionConfirmed = B(values, "t.sec"),
      Axial = m.Ax
    };
    // The depth object is attached before the early return, so m.Depth holds at least L, End,
    // SectionConfirmed and Axial even when no tube is used.
    m.Depth = depth;
    // Without a tube, no reach is set and no messages are emitted, not even the
    // unconfirmed-section note.
    if (!m.Tube.Use)
      return;
    if (Known(values, "t.ls"))
      depth.Straight = new double?(N(values, "t.ls"));
    string part = TubeCapParameterResolver.Phrase(m.Cap ? "part.capEdge" : "part.insertEnd");
    // With an unknown straight length, only an info note is raised, and Reach, Gap and ShortBy
    // stay unset.
    if (!depth.Straight.HasValue)
    {
      w.Info("N-TCAP-DEPTH-UNKNOWN", TubeCapParameterResolver.Phrase("N-TCAP-DEPTH-UNKNOWN", (object) TubeCapParameterResolver.R(m.L, 2)), "t.ls", "fit");
    }
    else
    {
      double straight = depth.Straight.GetValueOrDefault();
      // A 0.0005 tolerance keeps rounding from counting as overshoot. For example, with L=10 and
      // straight=9.9996 the test is 10 > 10.0001, which is false, so the reach is "ok" with
      // Gap=-0.0004. With straight=9.9, L exceeds 9.9005 and the reach is not ok.
      if (m.L > straight + 0.0005)
      {
        // A hard stop means the part cannot seat. ShortBy records the shortfall (L=10,
        // straight=9.9 gives 0.1), and the error is anchored on k.L with t.ls as a related field.
        if (depth.End == "stop")
        {
          depth.Reach = "short";
          depth.ShortBy = m.L - straight;
          m.Conflicts.Add(new TubeCapConflict("stop"));
          m.FinalKeys.Add("stop");
          w.Error("C-TCAP-NOT-SEATED", TubeCapParameterResolver.Phrase("C-TCAP-NOT-SEATED", (object) TubeCapParameterResolver.R(m.L, 2), (object) TubeCapParameterResolver.R(straight, 2), (object) part, (object) TubeCapParameterResolver.R(depth.ShortBy, 2), (object) TubeCapParameterResolver.Phrase(TubeCapParameterResolver.SourceKey(m.Tube.Source))), "k.L", new TubeCapIssueContext(new string[1]
          {
            "t.ls"
          }, "notSeated", "stop", Group: "main"));
        }
        else if (depth.End == "unk")
        {
          // With an unknown end, the part may run past the straight section, so this is only
          // reported as information.
          depth.Reach = "beyond";
          w.Info("N-TCAP-DEPTH-BEYOND", TubeCapParameterResolver.Phrase("N-TCAP-DEPTH-BEYOND", (object) TubeCapParameterResolver.R(m.L, 2), (object) TubeCapParameterResolver.R(straight, 2)), "t.ls", "fit");
        }
        else
        {
          // Any other end value is treated as an end feature. Its phrase key is built from "feat."
          // plus the end value, and the result is a warning rather than an error.
          depth.Reach = "unsup";
          w.Warn("C-TCAP-DEPTH-FEAT", TubeCapParameterResolver.Phrase("C-TCAP-DEPTH-FEAT", (object) TubeCapParameterResolver.Phrase("feat." + depth.End), (object) TubeCapParameterResolver.R(straight, 2), (object) TubeCapParameterResolver.R(m.L, 2)), "t.ls", "fit");
        }
      }
      else
      {
        depth.Reach = "ok";
        depth.Gap = straight - m.L;
        // With a hard stop, the remaining gap must cover the axial allowance. For example,
        // straight=12 and L=11.95 give Gap=0.05, which warns when Ax=0.1.
        if (depth.End == "stop" && depth.Gap < m.Ax - Eps)
          w.Warn("C-TCAP-AX-TIGHT", TubeCapParameterResolver.Phrase("C-TCAP-AX-TIGHT", (object) part, (object) TubeCapParameterResolver.R(depth.Gap, 3), (object) TubeCapParameterResolver.R(m.Ax, 2)), "k.ax", "fit");
      }
    }
    if (depth.SectionConfirmed)
      return;
    // The note reports the depth actually engaged: the smaller of L and the straight length, or L
    // when the straight length is unknown.
    w.Info("N-TCAP-SEC-UNCONF", TubeCapParameterResolver.Phrase("N-TCAP-SEC-UNCONF", TubeCapParameterResolver.R(depth.Straight.HasValue ? Math.Min(m.L, depth.Straight.GetValueOrDefault()) : m.L, 2)), "t.sec", "fit");
  }

  /// <summary>
  /// Sets a box that is symmetric in x and y with half-width `half`, and runs in z from -L to Tb.
  /// Default90 is then derived from m.EnvelopeSize.
  /// </summary>
  private static void BuildEnvelope(TubeCapModel m, TubeCapParameterResolver.Collector w)
  {
    // A cap is bounded by its outer profile. Otherwise the larger of the plate and fit half-sizes
    // is used.
    double half = m.Cap ? m.Outer.H : Math.Max(m.Plate.H, m.Fit.H);
    m.Envelope = new TubeCapEnvelope(-half, half, -half, half, -m.L, m.Tb);
    double[] envelopeSize = m.EnvelopeSize;
    // Default90 holds only when every size is at most 90, with a 1e-9 slack so that values like
    // 90.0000000001 still pass.
    m.Default90 = ((IEnumerable<double>) envelopeSize).All<double>((Func<double, bool>) (v => v <= 90.000000001));
    string sizeText = string.Join("×", ((IEnumerable<double>) envelopeSize).Select<double, string>((Func<double, string>) (v => TubeCapParameterResolver.R(v, 2))));
    // The info message is always emitted. Default90 only chooses which phrase variant is used.
    w.Info("N-TCAP-DEF90", TubeCapParameterResolver.Phrase(m.Default90 ? "N-TCAP-DEF90" : "N-TCAP-DEF90.2", (object) sizeText), "k.L", "shape");
  }

  /// <summary>
  /// Returns false and raises one error if L, W, Tb or any envelope size is NaN or infinite;
  /// otherwise it returns true without messages.
  /// </summary>
  private static bool CheckFinite(TubeCapModel m, TubeCapParameterResolver.Collector w)
  {
    List<double> list = new List<double>()
    {
      m.L,
      m.W,
      m.Tb
    };
    list.AddRange((IEnumerable<double>) m.EnvelopeSize);
    if (((IEnumerable<double>) list).All<double>(new Func<double, bool>(double.IsFinite)))
      return true;
    w.Error("C-TCAP-CALC-NAN", TubeCapParameterResolver.Phrase("C-TCAP-CALC-NAN"), "k.L");
    return false;
  }

  public static string SourceKey(string source)
  {
    // Source values not listed in Sources fall back to "src.unrec", so the phrase key stays within
    // the "src." family.
    return "src." + (((IEnumerable<string>) TubeCapTemplateDefinition.Sources).Contains<string>(source) ? source : "unrec");
  }

  /// <summary>
  /// Only "side" and "corner" pass through. Every other value, including null, maps to "at.all".
  /// </summary>
  public static string AtKey(string at) => "at." + (!(at == "side") && !(at == "corner") ? "all" : at);

  private static string Digest(string text)
  {
    // Keeps the first 16 hex characters (64 bits) of the SHA-256 hash of the UTF-8 text.
    return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16);
  }

  /// <summary>
  /// Builds a canonical text from style, fit token and Q3-quantised dimensions, hashes it, and
  /// truncates it to EvaluationCacheCapacity characters. An empty string means no geometry or no
  /// fit, and RecordToken then reports "#unk".
  /// </summary>
  public static string GeometrySignature(TubeCapModel m)
  {
    if (m == null)
      throw new ArgumentNullException(nameof (m));
    if (!m.HasGeometry)
      return "";
    TubeCapProfile fit = m.Fit;
    if (fit == null)
      return "";
    StringBuilder sb = new StringBuilder("F19geo").Append('|').Append(1).Append('|').Append(m.Style).Append("|fit=").Append(fit.Token());
    // The local helper appends into the shared builder. The fixed order of the Add calls is part
    // of the signature, so reordering them changes every stored geometry token.
    void Add(string k, double v) => sb.Append('|').Append(k).Append('=').Append(TubeCapProfile.Q3(v));
    Add("w", m.W);
    Add("L", m.L);
    Add("tb", m.Tb);
    Add("er", m.Er);
    // The lead flag is always written, so lead on and lead off give different signatures even when
    // the lead values match.
    sb.Append("|ld=").Append(m.Lead.On ? "1" : "0");
    if (m.Lead.On)
    {
      Add("la", m.Lead.A);
      Add("lr", m.Lead.R);
    }
    // Plate and chamfer only enter for non-cap styles that have a plate profile.
    if (!m.Cap)
    {
      TubeCapProfile plate = m.Plate;
      if (plate != null)
      {
        sb.Append("|plate=").Append(plate.Token());
        Add("ch", m.Ch);
      }
    }
    return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, TubeCapParameterResolver.EvaluationCacheCapacity);
  }

  /// <summary>
  /// Decides whether a condition key counts for this record kind under the current values. Keys
  /// missing from RecordConditions never apply. For "ft" the condition needs a non-empty feat
  /// column; other kinds need the attr flag.
  /// </summary>
  public static bool RecordApplies(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    string key,
    string kind)
  {
    if (values == null)
      throw new ArgumentNullException(nameof (values));
    (string key, string name, string group, string feat, bool attr) condition = ((IEnumerable<(string, string, string, string, bool)>) TubeCapTemplateDefinition.RecordConditions).FirstOrDefault<(string, string, string, string, bool)>((Func<(string, string, string, string, bool), bool>) (c => c.Item1 == key));
    // Precedence is `&&` before `||`, so each kind test is paired with its own column check.
    if (condition.key == null || kind == "ft" && condition.feat.Length == 0 || kind != "ft" && !condition.attr)
      return false;
    string style = E(values, "style");
    bool useTube = B(values, "t.use");
    if (key == "k.c")
      return E(values, "fit.by") == "der";
    // A clearance only applies when a tube is used and every mating key for the style is known.
    if (key == "x.clr")
      return useTube && ((IEnumerable<string>) TubeCapTemplateDefinition.MatingKeys(style)).All<string>((Func<string, bool>) (k => Known(values, k)));
    if (key == "ld.a" || key == "ld.r")
      return B(values, "ld.on");
    // Tube dimensions are checked against the mating keys for "ft" and against the tube keys for
    // other kinds.
    if (key == "t.D" || key == "t.d" || key == "t.A" || key == "t.RA" || key == "t.a" || key == "t.ra")
      return useTube && ((IEnumerable<string>) (kind == "ft" ? TubeCapTemplateDefinition.MatingKeys(style) : TubeCapTemplateDefinition.TubeKeys(style))).Contains<string>(key);
    if (key == "t.ls" || key == "t.lsEnd" || key == "t.sec" || key == "t.end")
      return useTube;
    // Every key that is neither a plate key nor x.plate applies from here on.
    if (!key.StartsWith("pl.", StringComparison.Ordinal) && !(key == "x.plate"))
      return true;
    if (TubeCapTemplateDefinition.IsCap(style))
      return false;
    // Example: "pl.D" applies with pl.by "fix" on a round style. On a square style it does not,
    // and pl.A and pl.R apply instead.
    string plateBy = E(values, "pl.by");
    if (key == "pl.e")
      return plateBy == "ext";
    if (key == "pl.D")
      return plateBy == "fix" && !TubeCapTemplateDefinition.IsSquare(style);
    if (key != "pl.A" && key != "pl.R")
      return true;
    return plateBy == "fix" && TubeCapTemplateDefinition.IsSquare(style);
  }

  /// <summary>
  /// Returns one comparison token per key. The sentinels "#na", "#unk", "#raw:" and "#txt:" are
  /// decoded again by RecordShow. Non-applicable keys are checked first, then raw overrides, then
  /// the key-specific value.
  /// </summary>
  public static string RecordToken(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    string key,
    TubeCapModel? model,
    string kind,
    IReadOnlyDictionary<string, string>? raw = null)
  {
    if (values == null)
      throw new ArgumentNullException(nameof (values));
    if (!TubeCapParameterResolver.RecordApplies(values, key, kind))
      return "#na";
    string rawToken;
    // A raw override replaces any parsed or model value for this key.
    if (raw != null && raw.TryGetValue(key, out rawToken))
      return "#raw:" + rawToken;
    switch (key)
    {
      case "geo":
        // The geometry, fit, clearance and plate tokens come from the evaluated model, so a null
        // model gives "#unk" for each of them.
        if (model != null)
        {
          string s = TubeCapParameterResolver.GeometrySignature(model);
          if (s != null && s.Length > 0)
            return s;
        }
        return "#unk";
      case "x.fit":
        TubeCapProfile fit = model == null ? (TubeCapProfile) null : model.Fit;
        return fit != null ? fit.Token() : "#unk";
      case "x.clr":
        TubeCapClearance clearance = model == null ? (TubeCapClearance) null : model.Clearance;
        return clearance != null ? TubeCapProfile.Q3(clearance.Value) : "#unk";
      case "x.plate":
        TubeCapProfile plate = model == null ? (TubeCapProfile) null : model.Plate;
        return plate != null ? plate.Token() : "#unk";
      case "ev.tube":
      case "ev.use":
      case "ev.cyc":
        string text = TubeCapParameterResolver.T(values, key);
        // Free text keeps a 16-hex digest plus at most 24 characters. A 30-character text becomes
        // "#txt:" followed by the digest, a colon, its first 24 characters and "…", so edits
        // beyond character 24 still change the token.
        return text.Length == 0 ? "#unk" : "#txt:" + TubeCapParameterResolver.Digest(text) + ":" + (text.Length > 24 ? text.Substring(0, 24) + "…" : text);
      default:
        string token;
        // Known numbers inside FieldRange (with 1e-9 slack) are quantised with Q3. Out-of-range or
        // non-finite numbers keep their exact value in round-trip "R" form behind "#raw:".
        if (((IEnumerable<string>) TubeCapTemplateDefinition.NumberKeys).Contains<string>(key))
        {
          if (!TubeCapParameterResolver.Known(values, key))
            return "#unk";
          double number = TubeCapParameterResolver.N(values, key);
          (double min, double max) = TubeCapTemplateDefinition.FieldRange(key);
          return double.IsFinite(number) && number >= min - 1E-09 && number <= max + 1E-09 ? TubeCapProfile.Q3(number) : "#raw:" + number.ToString("R", (IFormatProvider) CultureInfo.InvariantCulture);
        }
        TemplateParameterValue templateParameterValue = values[key];
        switch (templateParameterValue)
        {
          case TemplateBooleanValue templateBooleanValue:
            token = templateBooleanValue.Value ? "true" : "false";
            break;
          case TemplateEnumValue templateEnumValue:
            token = templateEnumValue.Value;
            break;
          case TemplateTextValue templateTextValue:
            // Empty text counts as unknown. Value types other than boolean, enum and text also
            // give "#unk".
            token = templateTextValue.Value.Length == 0 ? "#unk" : templateTextValue.Value;
            break;
          default:
            token = "#unk";
            break;
        }
        return token;
    }
  }

  public static IReadOnlyList<(string key, string token)> RecordCurrent(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    TubeCapModel model,
    string kind,
    IReadOnlyDictionary<string, string>? raw = null)
  {
    if (values == null)
      throw new ArgumentNullException(nameof (values));
    if (model == null)
      throw new ArgumentNullException(nameof (model));
    List<(string, string)> list = new List<(string, string)>();
    // One pair per key in RecordKeys(kind) order. RecordHash, SnapshotJson and UseRecordLink all
    // depend on this order.
    list.AddRange(((IEnumerable<string>) TubeCapTemplateDefinition.RecordKeys(kind)).Select<string, (string, string)>((Func<string, (string, string)>) (k => (k, TubeCapParameterResolver.RecordToken(values, k, model, kind, raw)))));
    return list.AsReadOnly();
  }

  public static string RecordHash(IReadOnlyList<(string key, string token)> cond, string kind)
  {
    return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("F19" + kind + 1.ToString((IFormatProvider) CultureInfo.InvariantCulture) + "|" + 1.ToString((IFormatProvider) CultureInfo.InvariantCulture) + "|" + string.Join("\u001F", ((IEnumerable<(string, string)>) cond).Select<(string, string), string>((Func<(string, string), string>) (c => c.Item1 + "=" + c.Item2))))));
  }

  /// <summary>
  /// Writes the pairs as a JSON array of two-string arrays, such as [["k","v"]], which is the shape
  /// RecordSnapshot accepts.
  /// </summary>
  public static string SnapshotJson(IReadOnlyList<(string key, string token)> cond)
  {
    using (MemoryStream memoryStream = new MemoryStream())
    {
      Utf8JsonWriter utf8JsonWriter = new Utf8JsonWriter((Stream) memoryStream, new JsonWriterOptions());
      try
      {
        utf8JsonWriter.WriteStartArray();
        foreach ((string key, string token) in cond)
        {
          utf8JsonWriter.WriteStartArray();
          utf8JsonWriter.WriteStringValue(key);
          utf8JsonWriter.WriteStringValue(token);
          utf8JsonWriter.WriteEndArray();
        }
        utf8JsonWriter.WriteEndArray();
      }
      finally
      {
        ((IDisposable) utf8JsonWriter)?.Dispose();
      }
      return Encoding.UTF8.GetString(memoryStream.ToArray());
    }
  }

  /// <summary>
  /// Reads kind + ".cond" back into pairs. It returns null for empty text, malformed JSON, a
  /// non-array root, or any entry that is not exactly two strings, and RecordState treats null as
  /// unreadable. Duplicate keys are kept.
  /// </summary>
  public static IReadOnlyList<(string key, string token)>? RecordSnapshot(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    string kind)
  {
    if (values == null)
      throw new ArgumentNullException(nameof (values));
    string str = TubeCapParameterResolver.T(values, kind + ".cond");
    if (str.Length == 0)
      return (IReadOnlyList<(string, string)>) null;
    try
    {
      JsonDocument jsonDocument = JsonDocument.Parse(str);
      try
      {
        if (jsonDocument.RootElement.ValueKind != JsonValueKind.Array)
          return (IReadOnlyList<(string, string)>) null;
        List<(string, string)> list = new List<(string, string)>();
        foreach (JsonElement element in jsonDocument.RootElement.EnumerateArray())
        {
          if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 2 || element[0].ValueKind != JsonValueKind.String || element[1].ValueKind != JsonValueKind.String)
            return (IReadOnlyList<(string, string)>) null;
          list.Add((element[0].GetString(), element[1].GetString()));
        }
        return (IReadOnlyList<(string, string)>) list;
      }
      finally
      {
        jsonDocument?.Dispose();
      }
    }
    catch (JsonException)
    {
      return (IReadOnlyList<(string, string)>) null;
    }
  }

  /// <summary>
  /// Classifies stored evidence against the current state. A status other than "rec" gives
  /// "unverified". Any token difference gives "stale". A broken snapshot, missing keys or a legacy
  /// format give "incomplete". Otherwise the result is "record".
  /// </summary>
  public static TubeCapEvidence RecordState(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    TubeCapModel model,
    string kind,
    IReadOnlyDictionary<string, string>? raw = null)
  {
    if (values == null)
      throw new ArgumentNullException(nameof (values));
    if (model == null)
      throw new ArgumentNullException(nameof (model));
    string lk = TubeCapParameterResolver.T(values, kind + ".lk");
    if (TubeCapParameterResolver.E(values, kind + ".st") != "rec")
      return new TubeCapEvidence(kind, "unverified", (IReadOnlyList<TubeCapEvidenceChange>) Array.Empty<TubeCapEvidenceChange>(), (IReadOnlyList<(string, string, string)>) Array.Empty<(string, string, string)>(), "", lk);
    IReadOnlyList<(string key, string token)> current = TubeCapParameterResolver.RecordCurrent(values, model, kind, raw);
    IReadOnlyList<(string key, string token)>? recordSnapshot = TubeCapParameterResolver.RecordSnapshot(values, kind);
    // Only format "1" is current. Any other .fmt value, including an absent one, marks the record
    // as legacy.
    bool legacy = TubeCapParameterResolver.T(values, kind + ".fmt") != 1.ToString((IFormatProvider) CultureInfo.InvariantCulture);
    string broken = "";
    List<TubeCapEvidenceChange> changeList = new List<TubeCapEvidenceChange>();
    List<(string, string, string)> missing = new List<(string, string, string)>();
    (string key, string name, string group, string feat, bool attr)[] conditions = ((IEnumerable<(string, string, string, string, bool)>) TubeCapTemplateDefinition.RecordConditions).Where<(string, string, string, string, bool)>((Func<(string, string, string, string, bool), bool>) (c => kind == "ft" ? c.Item4.Length > 0 : c.Item5)).ToArray<(string, string, string, string, bool)>();
    if (recordSnapshot == null)
    {
      broken = TubeCapParameterResolver.Phrase("ev.unreadable");
      foreach ((string key, string name, string group, string feat, bool attr) in conditions)
      {
        // With an unreadable snapshot, every currently applicable condition is reported as
        // missing. First requires each filtered key to be present in RecordKeys(kind).
        if (current.First<(string, string)>((Func<(string, string), bool>) (x => x.Item1 == key)).Item2 != "#na")
          missing.Add((key, name, group));
      }
    }
    else
    {
      // The signature is checked only for non-legacy records. A mismatch sets the reason but does
      // not stop the comparison.
      if (!legacy && TubeCapParameterResolver.RecordHash(recordSnapshot, kind) != TubeCapParameterResolver.T(values, kind + ".sig"))
        broken = TubeCapParameterResolver.Phrase("ev.hashMismatch");
      // When the snapshot repeats a key, the first recorded token wins.
      Dictionary<string, string> recorded = recordSnapshot.GroupBy(p => p.key, (IEqualityComparer<string>) StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().token, (IEqualityComparer<string>) StringComparer.Ordinal);
      foreach ((string key, string name, string group, string feat, bool attr) in conditions)
      {
        string currentToken = current.First<(string, string)>((Func<(string, string), bool>) (x => x.Item1 == key)).Item2;
        if (!recorded.TryGetValue(key, out var recordedToken))
        {
          // A key absent from the snapshot is missing only if it applies now. A recorded "#na"
          // against a real current token counts as a change.
          if (currentToken != "#na")
            missing.Add((key, name, group));
        }
        else if (recordedToken != currentToken)
          changeList.Add(new TubeCapEvidenceChange(key, name, group, recordedToken, currentToken));
      }
    }
    // Stale takes priority, and missing keys and the broken reason are carried along with it.
    if (changeList.Count > 0)
      return new TubeCapEvidence(kind, "stale", (IReadOnlyList<TubeCapEvidenceChange>) changeList, (IReadOnlyList<(string, string, string)>) missing, broken, lk);
    if (broken.Length > 0 || missing.Count > 0 || legacy)
      return new TubeCapEvidence(kind, "incomplete", (IReadOnlyList<TubeCapEvidenceChange>) changeList, (IReadOnlyList<(string, string, string)>) missing, broken.Length > 0 || missing.Count > 0 ? broken : TubeCapParameterResolver.Phrase("ev.legacy"), lk);
    return new TubeCapEvidence(kind, "record", (IReadOnlyList<TubeCapEvidenceChange>) Array.Empty<TubeCapEvidenceChange>(), (IReadOnlyList<(string, string, string)>) Array.Empty<(string, string, string)>(), "", lk);
  }

  /// <summary>
  /// Turns a token into display text. Sentinels are handled first, then geometry, booleans and
  /// profile tokens, then per-key phrase families. Unmatched tokens are returned unchanged.
  /// </summary>
  public static string RecordShow(string key, string? token)
  {
    if (token == null)
      return TubeCapParameterResolver.Phrase("ev.notSaved");
    if (token == "#na")
      return TubeCapParameterResolver.Phrase("ev.na");
    if (token == "#unk")
      return key == "geo" ? TubeCapParameterResolver.Phrase("ev.noGeo") : TubeCapParameterResolver.Phrase("ev.unk");
    if (token.StartsWith("#raw:", StringComparison.Ordinal))
      return TubeCapParameterResolver.Phrase("ev.raw", (object) token.Substring("#raw:".Length));
    if (token.StartsWith("#txt:", StringComparison.Ordinal))
    {
      // The second colon ends the hex digest, which contains no colons. "#txt:<digest>:hello"
      // shows "hello".
      int colon = token.IndexOf(':', "#txt:".Length);
      return TubeCapParameterResolver.Phrase("ev.text", (object) (colon < 0 ? "" : token.Substring(colon + 1)));
    }
    if (key == "geo")
      return token.Length <= 8 ? token : token.Substring(0, 8);
    if (token == "true")
      return TubeCapParameterResolver.Phrase("ev.yes");
    if (token == "false")
      return TubeCapParameterResolver.Phrase("ev.no");
    if ((key == "x.fit" || key == "x.plate") && token.StartsWith("c:", StringComparison.Ordinal))
      return "Ø" + token.Substring(2);
    if ((key == "x.fit" || key == "x.plate") && token.StartsWith("s:", StringComparison.Ordinal))
    {
      // "s:20/3" shows as "20／R3". slash > 2 requires at least one character between the prefix
      // and the slash; otherwise the switch below applies.
      int slash = token.IndexOf('/');
      if (slash > 2)
        return token.Substring(2, slash - 2) + "／R" + token.Substring(slash + 1);
    }
    switch (key)
    {
      case "t.src":
        return TubeCapParameterResolver.Phrase(TubeCapParameterResolver.SourceKey(token));
      case "style":
        return token + " " + TubeCapTemplateDefinition.StyleName(token);
      case "fit.by":
        return TubeCapParameterResolver.Phrase("fitby." + token);
      case "pl.by":
        return TubeCapParameterResolver.Phrase("plby." + token);
      case "t.lsEnd":
        return TubeCapParameterResolver.Phrase("lsend." + token);
      case "t.end":
        return TubeCapParameterResolver.Phrase("end." + token);
      case "ft.dir":
      case "ev.dir":
        return TubeCapParameterResolver.Phrase("evdir." + token);
      case "ft.mat":
      case "ev.mat":
        // Only "other" and "TPU" are translated. Other materials are shown as stored.
        return token == "other" || token == "TPU" ? TubeCapParameterResolver.Phrase("evmat." + token) : token;
      default:
        return token;
    }
  }

  /// <summary>
  /// Lists changes grouped by Group in first-appearance order, each shown from old to new through
  /// RecordShow. Missing names and the broken reason follow, and the parts are joined with "；". A
  /// record with none of these gives an empty string.
  /// </summary>
  public static string RecordWhy(TubeCapEvidence evidence)
  {
    if (evidence == null)
      throw new ArgumentNullException(nameof (evidence));
    List<string> stringList = new List<string>();
    foreach (IGrouping<string, TubeCapEvidenceChange> grouping in evidence.Changes.GroupBy<TubeCapEvidenceChange, string>((Func<TubeCapEvidenceChange, string>) (c => c.Group)))
      stringList.Add(TubeCapParameterResolver.Phrase("ev.group", (object) grouping.Key, (object) string.Join("、", grouping.Select<TubeCapEvidenceChange, string>((Func<TubeCapEvidenceChange, string>) (c => TubeCapParameterResolver.Phrase("ev.change", (object) c.Name, (object) TubeCapParameterResolver.RecordShow(c.Key, c.From), (object) TubeCapParameterResolver.RecordShow(c.Key, c.To)))))));
    if (evidence.Missing.Count > 0)
      stringList.Add(TubeCapParameterResolver.Phrase("ev.missing", (object) string.Join("、", ((IEnumerable<(string, string, string)>) evidence.Missing).Select<(string, string, string), string>((Func<(string, string, string), string>) (x => x.Item2)))));
    if (evidence.Broken.Length > 0)
      stringList.Add(evidence.Broken);
    return string.Join("；", (IEnumerable<string>) stringList);
  }

  public static string RecordLabel(TubeCapEvidence evidence, bool full = true)
  {
    if (evidence == null)
      throw new ArgumentNullException(nameof (evidence));
    // The state phrase family depends on the kind: "ft.state." or "ev.state.".
    string state = TubeCapParameterResolver.Phrase((evidence.Kind == "ft" ? "ft.state." : "ev.state.") + evidence.State);
    string why = TubeCapParameterResolver.RecordWhy(evidence);
    // The reason is appended only when full is set and the reason text is non-empty.
    return !full || why.Length <= 0 ? state : TubeCapParameterResolver.Phrase("ev.labelWhy", (object) state, (object) why);
  }

  /// <summary>
  /// Builds the five stored entries for a kind. Format "1" and a hash computed from the same pairs
  /// make a later RecordState read this as non-legacy with a matching signature. The link text is
  /// cut to 400 characters.
  /// </summary>
  private static Dictionary<string, TemplateParameterValue> LinkPatch(
    string kind,
    IReadOnlyList<(string key, string token)> cond,
    string lk)
  {
    Dictionary<string, TemplateParameterValue> dictionary = new Dictionary<string, TemplateParameterValue>((IEqualityComparer<string>) StringComparer.Ordinal)
    {
      [kind + ".st"] = (TemplateParameterValue) new TemplateEnumValue("rec")
    };
    string key1 = kind + ".fmt";
    dictionary[key1] = (TemplateParameterValue) new TemplateTextValue(1.ToString((IFormatProvider) CultureInfo.InvariantCulture));
    string key2 = kind + ".cond";
    dictionary[key2] = (TemplateParameterValue) new TemplateTextValue(TubeCapParameterResolver.SnapshotJson(cond));
    string key3 = kind + ".sig";
    dictionary[key3] = (TemplateParameterValue) new TemplateTextValue(TubeCapParameterResolver.RecordHash(cond, kind));
    string key4 = kind + ".lk";
    dictionary[key4] = (TemplateParameterValue) new TemplateTextValue(lk.Length > 400 ? lk.Substring(0, 400) : lk);
    return dictionary;
  }

  /// <summary>
  /// Records "ev" evidence for the current values. It returns null when the model is invalid, has
  /// no geometry, or raw overrides are supplied, so the snapshot holds no override tokens.
  /// </summary>
  public static Dictionary<string, TemplateParameterValue>? UseRecordLink(
    IReadOnlyDictionary<string, TemplateParameterValue> values,
    string info = "",
    IReadOnlyDictionary<string, string>? raw = null)
  {
    if (values == null)
      throw new ArgumentNullException(nameof (values));
    // A default CancellationToken cannot be cancelled, so the evaluation always runs to
    // completion.
    TubeCapModel model = TubeCapParameterResolver.EvaluateCached(values, new CancellationToken());
    if (!model.IsValid || !model.HasGeometry || raw != null && raw.Count > 0)
      return (Dictionary<string, TemplateParameterValue>) null;
    IReadOnlyList<(string key, string token)> cond = TubeCapParameterResolver.RecordCurrent(values, model, "ev");
    string geometry = cond[0].token;
    // The first token, taken as geometry, is cut to 16 characters in the link text. An example is
    // "fmt=1;geo=<16 chars>;n=12" followed by ";info" when info is given.
    string lk = "fmt=" + 1.ToString((IFormatProvider) CultureInfo.InvariantCulture) + ";geo=" + (geometry.Length > 16 ? geometry.Substring(0, 16) : geometry) + ";n=" + cond.Count.ToString((IFormatProvider) CultureInfo.InvariantCulture) + (info.Length > 0 ? ";" + info : "");
    return TubeCapParameterResolver.LinkPatch("ev", cond, lk);
  }
}
