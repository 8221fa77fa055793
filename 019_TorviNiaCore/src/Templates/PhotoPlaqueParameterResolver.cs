/*
 * Reads typed values out of a form's parameter dictionary and turns them into per-record condition
 * tokens. Lenient readers fall back to defaults for absent or out-of-set entries, while the strict
 * readers E, N and B throw. RecordCurrent walks the keys of a record kind, and RecordToken first
 * checks RecordApplies, then emits either a plain token or a compact JSON array of sub-key/token
 * rows built by Sub and NumberToken. SnapshotJson serializes the resulting ordered vector and
 * RecordHash digests it, while RecordSnapshot reads a stored vector back from the kind's ".cond"
 * text field in the same pair shape. Number helpers parse user input that may use some Unicode
 * punctuation and format values with away-from-zero rounding, showing an em dash for non-finite
 * input.
 */
namespace TorviNia.Core.Templates;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

//  ------------------------------------------------------------------
//
//  Parameter resolution for one generated photo plaque: reading the
//  form's values, formatting numbers for display, and composing the
//  per-record condition tokens together with their snapshot JSON and
//  their hash.
//
//  ------------------------------------------------------------------
public static partial class PhotoPlaqueParameterResolver
  {
  const double Eps = 1e-9;

  //  The per-field conditioning values.
  public const string EvidenceNotApplied = "#na"; // the record does not apply
  public const string EvidenceUnknown = "#unk";     // the value is missing
  public const string EvidenceRawPrefix = "#raw:";  // a value carried verbatim
  public const string ListSeparator = "、";
  public const string ClauseSeparator = "；";
  public const string ReadingSeparator = " · ";

  //  ----------------------------------------------------------------
  //  Reading the accepted vector
  //  ----------------------------------------------------------------
  public static string E (IReadOnlyDictionary<string,TemplateParameterValue> values,
                          string id) {
    // Strict read: a missing id throws from the dictionary indexer, and a value of another type
    // throws InvalidCastException.
    return ((TemplateEnumValue) values[id]).Value; }

  /// <summary>
  /// Accepts both number and integer values and widens integers to double, so callers need not know
  /// which control kind produced the number.
  /// </summary>
  public static double N (IReadOnlyDictionary<string,TemplateParameterValue> values,
                          string id) {
    var v = values[id];
    switch (v) {
      case TemplateNumberValue n : return n.Value;
      case TemplateIntegerValue i: return i.Value;
      // Any other value type throws with the id as message; a missing id has already thrown from
      // the indexer above.
      default: throw new InvalidCastException (id); }
  }

  public static bool B (IReadOnlyDictionary<string,TemplateParameterValue> values,
                        string id) {
    // Strict like E: there is no fallback for an absent or non-boolean value.
    return ((TemplateBooleanValue) values[id]).Value; }

  public static string T (IReadOnlyDictionary<string,TemplateParameterValue> values,
                          string id) {
    // Lenient: a missing id or a non-text value both give the empty string, which RecordSnapshot
    // and RecordToken treat as absent.
    return values.TryGetValue (id, out var v)
            && v is TemplateTextValue t ? t.Value : ""; }

  //  Checkbox reader with an explicit fallback for an absent value.
  public static bool Flag (IReadOnlyDictionary<string,TemplateParameterValue> values,
                           string id, bool fallback = false) {
    // A present value of another type also yields the fallback, not only an absent one.
    return values.TryGetValue (id, out var v)
           && v is TemplateBooleanValue b ? b.Value : fallback; }

  //  An optional numeric control only counts as filled when its
  //  enabling checkbox is ticked.
  public static bool Filled (IReadOnlyDictionary<string,TemplateParameterValue> values,
                             string key) {
    // A non-optional key counts as filled even when it is absent from values. An optional key
    // needs its SetId checkbox to be present, boolean and true; a missing checkbox means not
    // filled.
    return !PhotoPlaqueTemplateDefinition.IsOptional (key)
      || (values.GetValueOrDefault (PhotoPlaqueTemplateDefinition.SetId (key))
            is TemplateBooleanValue set && set.Value); }

  public static bool Known (IReadOnlyDictionary<string,TemplateParameterValue> values,
                            string key) {
    // The order guards N: Filled and ContainsKey run first, so N is never reached for a missing
    // key. A filled key holding NaN is present but not known.
    return Filled (values, key) && values.ContainsKey (key)
      && double.IsFinite (N (values, key)); }

  public static double? Optional (IReadOnlyDictionary<string,TemplateParameterValue> values,
                                  string key) {
    // Null whenever Known is false, so unticked, absent and non-finite values all look alike to
    // callers.
    return Known (values, key) ? N (values, key) : (double?) null; }

  //  An enum value outside its allowed set, or an absent one, falls
  //  back to the given default.
  static string Pick (IReadOnlyDictionary<string,TemplateParameterValue> values, string id,
                      IReadOnlyList<string> allowed, string fallback) {
    // Membership uses default string equality, so the match is case-sensitive. For example, "r"
    // does not match "R" and falls back.
    return values.TryGetValue (id, out var v) && v is TemplateEnumValue e
           && allowed.Contains (e.Value) ? e.Value : fallback; }

  public static string Mode (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    return Pick (values, "mode", PhotoPlaqueTemplateDefinition.Modes, "R"); }

  public static bool IsRelief (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    // Every mode other than "L" counts as relief, including the fallback "R" used for an absent or
    // unknown mode.
    return Mode (values) != "L"; }

  public static string Mount (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    return Pick (values, "mt", PhotoPlaqueTemplateDefinition.Mounts, "N"); }

  public static bool HasMount (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    string mt = Mount (values);
    // Only "B" and "U" count as a mount. The fallback "N" and any other allowed value do not.
    return mt == "B" || mt == "U"; }

  public static bool ManualBand (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    // The checkbox consulted follows the mode: "r.tmOn" for relief, "l.tmOn" otherwise. If the
    // checkbox is absent, the band is not manual.
    return Flag (values, IsRelief (values) ? "r.tmOn" : "l.tmOn"); }

  //  ----------------------------------------------------------------
  //  Reference-panel profile
  //  ----------------------------------------------------------------
  public static string Fit (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    return Pick (values, "im.fit", PhotoPlaqueTemplateDefinition.Fits, "contain"); }

  public static string Background (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    return Pick (values, "im.bg", PhotoPlaqueTemplateDefinition.Backgrounds, "white"); }

  public static int Rotation (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    // int.Parse succeeds only if every Rotations entry and the fallback "0" are integer text; any
    // other entry would throw FormatException here.
    return int.Parse (Pick (values, "im.rot", PhotoPlaqueTemplateDefinition.Rotations,
                            "0"), System.Globalization.CultureInfo.InvariantCulture); }

  public static bool Invert (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    return Flag (values, "im.inv"); }

  public static bool KeepSource (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    // Defaults to true when absent, unlike Invert, which defaults to false.
    return Flag (values, "im.keep", true); }

  public static bool AutoLift (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    return Flag (values, "mv.auto", true); }

  //  ----------------------------------------------------------------
  //  A related panel's source
  //  ----------------------------------------------------------------
  public static bool SourceKnown (string source) {
    // Only these two sources let a panel's geometry count; the Source fallback "unrec" is rejected
    // here.
    return source == "demo" || source == "meas"; }

  public static string Source (IReadOnlyDictionary<string,TemplateParameterValue> values,
                               string reference) {
    // The key is the panel prefix plus ".src", for example "sp.src". An unset source yields
    // "unrec", which keeps RefDims false.
    return Pick (values, reference + ".src", PhotoPlaqueTemplateDefinition.Sources, "unrec"); }

  //  A panel is on when its checkbox is ticked; the desk panel also
  //  needs a mount.  Its geometry only counts once its source is known.
  public static bool RefOn (IReadOnlyDictionary<string,TemplateParameterValue> values,
                            string reference) {
    // For example, "dk" with "dk.use" ticked but the mount at "N" is still off. Other prefixes
    // only need their checkbox.
    return Flag (values, reference + ".use")
           && (reference != "dk" || HasMount (values)); }

  public static bool RefDims (IReadOnlyDictionary<string,TemplateParameterValue> values,
                              string reference) {
    return RefOn (values, reference) && SourceKnown (Source (values, reference)); }

  public static string LoadSource (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    // "unrec" is appended to the allowed set, so a stored "unrec" is accepted as well as used as
    // the fallback. The array is rebuilt on every call.
    return Pick (values, "q.src",
      PhotoPlaqueTemplateDefinition.LoadSources.Concat (new[] { "unrec" }).ToArray (),
      "unrec"); }

  public static string Pose (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    return Pick (values, "out.pose", PhotoPlaqueTemplateDefinition.Poses, "back"); }

  //  ----------------------------------------------------------------
  //  Number parsing and formatting
  //  ----------------------------------------------------------------
  static readonly System.Globalization.CultureInfo Invariant =
    System.Globalization.CultureInfo.InvariantCulture;

  /// <summary>
  /// Accepts an optional leading minus, digits with an optional fraction or a bare fraction, and an
  /// optional exponent. "5." and "+5" fail, while ".5" and "-1e3" pass.
  /// </summary>
  private static readonly Regex NumberRe = new Regex (@"^-?(\d+(\.\d+)?|\.\d+)([eE][-+]?\d+)?$");

  public static double ParseNumber (string raw) {
    if (raw == null)
      return double.NaN;
    // The fullwidth comma becomes a decimal point and both dash forms become a hyphen-minus, so
    // "−1，5" reads as -1.5.
    string t = raw.Trim ().Replace ('，', '.')
                  .Replace ('−', '-').Replace ('–', '-');
    // The regex excludes forms TryParse alone would accept, such as "NaN" or "Infinity". IsFinite
    // then rejects overflow: "1e400" parses to infinity and yields NaN.
    if (t.Length == 0 || !NumberRe.IsMatch (t)
        || !double.TryParse (t, System.Globalization.NumberStyles.Float,
                             Invariant, out var out0)
        || !double.IsFinite (out0))
      return double.NaN;
    return out0; }

  public static string R (double value, int digits = 2) {
    if (!double.IsFinite (value))
      return "—";
    // Rounding is away from zero, and the "#" placeholders drop trailing zeros. For example,
    // R(1.25, 1) gives "1.3", and R(3.10) gives "3.1".
    string text = (digits == 0)
                  ? Math.Round (value, 0, MidpointRounding.AwayFromZero).ToString ("0", Invariant)
                  : Math.Round (value, digits, MidpointRounding.AwayFromZero).ToString ("0." + new string ('#', digits), Invariant);
    // A small negative such as -0.004 rounds to negative zero, which formats as "-0"; it is shown
    // as "0".
    return text == "-0" ? "0" : text; }

  public static string G (double? gap) {
    if (!(gap is double v && double.IsFinite (v)))
      return "—";
    // Values within 1e-12 of zero print as "0" rather than as a tiny rounded number.
    if (Math.Abs (v) < 1e-12)
      return "0";
    // Very small gaps keep 7 decimals, others 4. For example, 0.00003456789 gives "0.0000346", and
    // 0.123456 gives "0.1235".
    return Math.Abs (v) < 1e-4 ? R (v, 7) : R (v, 4); }

  public static string GI (double? lo, double? hi) {
    // A missing lower bound shows a dash even when hi is set.
    if (lo == null)
      return "—";
    if (hi == null)
      return G (lo);
    // Bounds equal within 1e-12 collapse to one value; otherwise the interval prints as, for
    // example, "[0.1, 0.2]".
    return Math.Abs ((double) hi - (double) lo) <= 1e-12
           ? G (lo) : "[" + G (lo) + ", " + G (hi) + "]"; }

  public static string Size (IReadOnlyList<double> size) {
    // For example, {10, 20.5} gives "10×20.5", with each side rounded to two decimals.
    return string.Join ("×", size.Select (v => R (v))); }

  public static double Dec (double v) {
    // Rounding to 9 decimals drops float noise, so 0.1 + 0.2 becomes 0.3. Non-finite values pass
    // through unchanged.
    return !double.IsFinite (v) ? v : Math.Round (v, 9, MidpointRounding.AwayFromZero); }

  //  The on-screen name of a control.
  public static string Label (string id) {
    return PhotoPlaqueTemplateDefinition.FieldLabel (id); }

  //  ----------------------------------------------------------------
  //  Per-record conditioning
  //  ----------------------------------------------------------------
  //
  //  Whether a record key applies to the given kind under the current
  //  values: supports, procedure and desk only with a mount, panel
  //  geometry only once the panel is on with a known source, and the
  //  load records only with a mounted desk and the matching source.
  public static bool RecordApplies (IReadOnlyDictionary<string,TemplateParameterValue> values,
                                    string key, string kind) {
    ArgumentNullException.ThrowIfNull (values);
    var row = PhotoPlaqueTemplateDefinition.RecordConditions
      .FirstOrDefault (c => c.Item1 == key);
    // FirstOrDefault on a tuple sequence yields a default tuple with a null Item1 when the key is
    // unlisted. So an unknown key, or one whose condition excludes this kind, never applies.
    if (row.Item1 == null
        || !PhotoPlaqueTemplateDefinition.ConditionIn (row, kind))
      return false;
    bool hasMount = HasMount (values);
    switch (key) {
      case "geo.sup" : case "x.proc" : case "dk.use" : return hasMount;
      case "dk.src" : return RefOn (values, "dk");
      case "x.dk" : return RefDims (values, "dk");
      case "sp.src" : case "ob.src" : case "lt.src" :
        // The first two characters give the panel prefix, for example "sp.src" becomes "sp".
        return RefOn (values, key.Substring (0, 2));
      case "x.sp" : case "x.ob" : case "x.lt" :
        // Dropping the leading "x." gives the prefix, for example "x.ob" becomes "ob".
        return RefDims (values, key.Substring (2, key.Length - 2));
      case "q.src" : return hasMount && RefOn (values, "dk");
      // The declared-load record and the model-load record are chosen by LoadSource; with "unrec"
      // neither applies.
      case "x.q" : return hasMount && RefOn (values, "dk")
                   && LoadSource (values) == "decl";
      case "x.qv" : return hasMount && RefOn (values, "dk")
                   && LoadSource (values) == "model";
      // A listed key not named in the switch applies whenever its condition admits the kind.
      default : return true; } }

  //  One number rendered as a token: a raw value kept for the key is
  //  carried verbatim, an unfilled optional control is unknown, and
  //  otherwise the shortest round-trip spelling is used.
  static string NumberToken (IReadOnlyDictionary<string,TemplateParameterValue> values,
                             string key, IReadOnlyDictionary<string,string> raw) {
    // A kept raw value takes precedence over everything, even an unfilled optional control.
    if (raw != null && raw.TryGetValue (key, out var kept))
      return EvidenceRawPrefix + kept;
    if (!Filled (values, key))
      return EvidenceUnknown;
    // For a filled key N still throws if the value is missing or non-numeric, for example a
    // non-optional key absent from values.
    double value = N (values, key);
    // A finite value uses the invariant shortest form, for example 0.1 gives "0.1". A non-finite
    // one is marked raw, for example NaN gives "#raw:NaN".
    return double.IsFinite (value)
            ? Convert.ToString (value, System.Globalization.CultureInfo.InvariantCulture)
            : EvidenceRawPrefix + Convert.ToString (value, System.Globalization.CultureInfo.InvariantCulture); }

  //  Compact JSON via System.Text.Json's writer: one line, no
  //  indentation, non-ASCII code points escaped.
  private static string Json(IEnumerable<string[]> rows) {
    using var stream = new MemoryStream();
    // The writer must be disposed, which flushes it, before the stream is read. Reading inside
    // this block could miss buffered bytes.
    using (var writer = new System.Text.Json.Utf8JsonWriter(stream)) {
      writer.WriteStartArray();
      foreach (var row in rows) {
        writer.WriteStartArray();
        foreach (var cell in row)
          writer.WriteStringValue(cell);
        writer.WriteEndArray(); }
      writer.WriteEndArray(); }
    return Encoding.UTF8.GetString(stream.ToArray());
  }

  /// <summary>
  /// Returns null unless the root is an array of arrays of strings. Inner arrays may have any
  /// length, including zero.
  /// </summary>
  private static List<string[]> ParseRows(string token) {
    try {
      using var doc = JsonDocument.Parse(token);
      if (doc.RootElement.ValueKind != JsonValueKind.Array)
        return null;
      var rows = new List<string[]>();
      foreach (var row in doc.RootElement.EnumerateArray()) {
        if (row.ValueKind != JsonValueKind.Array
            || row.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String))
          return null;
        rows.Add(row.EnumerateArray().Select(c => c.GetString()).ToArray()); }
      return rows;
    } catch (JsonException) {
      // A malformed token yields no rows.
      return null;
    }
  }

  /// <summary>
  /// The sub-key is the text after the first dot, for example "r.tb" becomes "tb". A key with no
  /// dot is kept whole, because IndexOf returns -1.
  /// </summary>
  private static string[] Sub(IReadOnlyDictionary<string,TemplateParameterValue> values, string key, IReadOnlyDictionary<string,string> raw) => new[] { key.Substring(key.IndexOf('.') + 1), NumberToken(values, key, raw) };

  //  The band thickness: the manual value when the band is set by
  //  hand, otherwise the lithophane maximum or the relief base plus
  //  amplitude.
  public static double BandThickness (IReadOnlyDictionary<string,TemplateParameterValue> values) {
    // Relief with r.tb = 2 and r.a = 1.5 gives 3.5 when the band is not manual. Every branch reads
    // its value strictly through N.
    ArgumentNullException.ThrowIfNull (values);
    bool relief = IsRelief (values);
    if (ManualBand (values))
      return N (values, relief ? "r.tm" : "l.tm");
    return (!relief) ? N (values, "l.tmax")
                    : N (values, "r.tb") + N (values, "r.a"); }

  //  The token of one record key under the request's values.
  //  `official`, when present, supplies the panel and support tokens
  //  in place of the facts' own signatures.
  public static string RecordToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, PhotoPlaqueRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, (string panel, string support)? official = null) {
    ArgumentNullException.ThrowIfNull(values);
    ArgumentNullException.ThrowIfNull(facts);
    // The applicability check runs first, so values of records that do not apply are never read
    // and cannot throw.
    if (!RecordApplies(values, key, kind))
      return EvidenceNotApplied;
    switch (key) {
      case "geo.panel": {
          // A non-empty official panel wins, then the facts' signature, and otherwise the token is
          // unknown.
          var panel = official?.panel; if (panel is { Length: > 0 }) return panel;
          var sig = facts.PanelSignature; return sig is { Length: > 0 } ? sig : EvidenceUnknown; }
      case "geo.sup": {
          string supportCanon;
          // Without an official pair there is no canonical support, so the facts' signature or
          // unknown decides.
          if (official is not null) supportCanon = official.GetValueOrDefault().support;
          else supportCanon = null;
          var support = supportCanon; if (support is { Length: > 0 }) return support;
          var sig = facts.SupportSignature; return sig is { Length: > 0 } ? sig : EvidenceUnknown; }
      case "x.iface": {
          // One row per interface key, then a "tm" row holding the band thickness after Dec, or
          // unknown if it is not finite.
          var rows = InterfaceKeys.Select(k => Sub(values, k, raw)).ToList();
          double thickness = BandThickness(values);
          rows.Add(new[] { "tm", double.IsFinite(thickness) ? Dec(thickness).ToString("R", System.Globalization.CultureInfo.InvariantCulture) : EvidenceUnknown });
          return Json(rows); }
      case "x.mount": {
          // The mount letter comes first, then the sub-rows for whichever keys MountKeys selects
          // for these values.
          var rows = new List<string[]> { new[] { "mt", Mount(values) } };
          rows.AddRange(MountKeys(values).Select(k => Sub(values, k, raw)));
          return Json(rows); }
      case "x.mode": {
          var rows = new List<string[]> { new[] { "mode", Mode(values) } };
          rows.AddRange(ModeKeys(values).Select(k => Sub(values, k, raw)));
          // The manual-band flag is appended last. Row order is part of the token, so it feeds the
          // hash.
          rows.Add(new[] { "tmOn", ManualBand(values) ? "true" : "false" });
          return Json(rows); }
      case "x.proc": return Json(new[] { new[] { "proc", "vertical-Y" } });
      case "x.dk": return Json(DeskKeys.Select(k => Sub(values, k, raw))); 
      case "x.sp": return Json(SpaceKeys.Select(k => Sub(values, k, raw)));
      case "x.ob": return Json(ObstacleKeys.Select(k => Sub(values, k, raw)));
      case "x.lt": return Json(LightKeys.Select(k => Sub(values, k, raw)));
      case "x.img": {
          // Resource and adopt tokens come from the facts, then the fit, background, rotation and
          // flip/invert flags in fixed order.
          var rows = new List<string[]> {
            new[] { "res", facts.ResourceToken },
            new[] { "adopt", facts.AdoptToken },
            new[] { "fit", Fit(values) }, new[] { "bg", Background(values) }
          };
          rows.Add(new[] { "rot", Rotation(values).ToString(System.Globalization.CultureInfo.InvariantCulture) });
          rows.Add(new[] { "mh", Flag(values, "im.mh") ? "true" : "false" });
          rows.Add(new[] { "mv", Flag(values, "im.mv") ? "true" : "false" });
          rows.Add(new[] { "inv", Invert(values) ? "true" : "false" });
          // An editable source contributes the ImgKeys number rows. Otherwise only the "im.fld"
          // text is recorded, or unknown when it is empty.
          if (facts.SourceEditable)
            rows.AddRange(ImgKeys(true).Select(k => Sub(values, k, raw)));
          else {
            var name = T(values, "im.fld");
            rows.Add(new[] { "fld", name is { Length: > 0 } ? name : EvidenceUnknown }); }
          return Json(rows); }
      case "x.q": return Json(LoadKeys.Select(k => Sub(values, k, raw)));
      case "x.qv":
        // Without a model load the token is plain unknown, not JSON.
        if (facts.ModelLoad is not { } load) return EvidenceUnknown;
        // Components are rounded to 6 decimals away from zero, for example 1.23456789 becomes
        // "1.234568".
        return Json(new[] {
          new[] { "qx", Math.Round(load.Item1, 6, MidpointRounding.AwayFromZero).ToString("R", System.Globalization.CultureInfo.InvariantCulture) },
          new[] { "qz", Math.Round(load.Item2, 6, MidpointRounding.AwayFromZero).ToString("R", System.Globalization.CultureInfo.InvariantCulture) }}); }
    // Keys not handled by the switch fall through to a number token or a type-based token.
    if (PhotoPlaqueTemplateDefinition.IsNumber (key))
      return NumberToken (values, key, raw);
    // Booleans are written as "true"/"false", enums as their value,
    // empty text and anything else as unknown.
    return values.GetValueOrDefault (key) switch {
      TemplateBooleanValue b => b.Value ? "true" : "false",
      TemplateEnumValue e => e.Value,
      TemplateTextValue t => t.Value.Length == 0 ? EvidenceUnknown : t.Value,
      _ => EvidenceUnknown }; }

  //  Every record token, in the fixed order of RecordKeys.
  public static IReadOnlyList<(string Key, string State)> RecordCurrent(IReadOnlyDictionary<string, TemplateParameterValue> values, PhotoPlaqueRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, (string panel, string support)? official = null) {
    ArgumentNullException.ThrowIfNull(values);
    ArgumentNullException.ThrowIfNull(facts);
    // The order of RecordKeys(kind) fixes the vector order that both RecordHash and SnapshotJson
    // depend on.
    return PhotoPlaqueTemplateDefinition.RecordKeys(kind)
      .Select(k => (k, RecordToken(values, k, facts, kind, raw, official)))
      .ToList(); }

  //  SHA-256 digest of a condition vector for one record kind.
  public static string RecordHash(IReadOnlyList<(string, string)> cond, string kind) {
    // The hashed text is the literal prefix, the kind, "1|1|", then "key=token" pairs joined by
    // U+001F. For kind "a" and [("k","v")] that is "F28a1|1|k=v". Any change in order, spelling or
    // prefix changes every digest, which is returned as 64 lowercase hex characters.
    return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("F28" + kind + 1.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + 1.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + string.Join ("\u001f", cond.Select(c => c.Item1 + "=" + c.Item2)))));
  }

  //  The condition vector as a JSON array of key/token pairs.
  public static string SnapshotJson(IReadOnlyList<(string, string)> cond) {
    // Emits the pair shape that RecordSnapshot parses back.
    return Json(cond.Select(c => new[] { c.Item1, c.Item2 })); }

  //  Reads the stored condition vector of a record kind.
  //
  //  Returns null for an absent or malformed body.
  public static IReadOnlyList<(string Key, string Token)>? RecordSnapshot(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind) {
    ArgumentNullException.ThrowIfNull(values);
    // The vector is stored as text under the kind plus ".cond"; a missing or empty field means no
    // snapshot.
    var text = T(values, kind + ".cond");
    if (text.Length == 0)
      return null;
    var rows = ParseRows(text);
    // A single row that is not exactly a pair rejects the whole body. For example, [["k","v"]]
    // gives [("k","v")], but [["k"]] gives null.
    if (rows == null || rows.Any(r => r.Length != 2))
      return null;
    return rows.Select(r => (r[0], r[1])).ToList();
  }

  //  The check rule recorded in the "ck.lk" clause list, if any.
  public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values) {
    ArgumentNullException.ThrowIfNull(values);
    // Clauses are split on the ASCII semicolon and are not trimmed. "a=1;ckRule=3" gives 3, and
    // "ckRule=x;ckRule=2" gives 2 because a clause that does not parse is skipped.
    foreach (var clause in T(values, "ck.lk").Split(';'))
      if (clause.StartsWith("ckRule=", StringComparison.Ordinal)
          && int.TryParse(clause.Substring("ckRule=".Length), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v))
        return v;
    // Null when no clause carries a parsable rule, including when "ck.lk" is absent.
    return null;
  }

}
