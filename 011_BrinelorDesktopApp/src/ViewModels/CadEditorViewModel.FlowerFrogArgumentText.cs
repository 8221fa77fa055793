/*
 * Turns flower-frog template data into a two-band figure and into localized text for a CAD editor
 * panel. The figure method samples a path plan across a "plate" band and a "stem" band, keeps the
 * worst reference state in each column, and hands rectangles to the block's figure layers by
 * severity. The text methods localize raw phrase strings through one resolver, cached by language
 * code and piece. That resolver tries fixed fragment keys, then top-level splits on several
 * separators, then regex-matched phrase formats, and sends each captured slot back through itself.
 * Issue, status and path-label methods pass their strings through that resolver or through phrase
 * formats keyed by issue code; the compiled pattern cache and the result cache are static and
 * shared.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CoreTmpl = TorviNia.Core.Templates;
using FrogGeo = TorviNia.Geometry.Templates.FlowerFrog;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Used with the kana pattern in FlowerFrogPart: a string with Han ideographs but no kana
    /// counts as foreign when it stays untranslated.
    /// </summary>
    private static readonly Regex FlowerFrogHan = new(@"\p{IsCJKUnifiedIdeographs}",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex FlowerFrogKana = new(@"[\p{IsHiragana}\p{IsKatakana}]",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Builds two rows of 200 columns on a 0.5 pitch, each drawn 0.43 wide, so the x axis covers 0
    /// to 100; every column goes to exactly one layer, or to none in the stem row.
    /// </summary>
    private void FlowerFrogPathFigure(FrogGeo.FlowerFrogModel model, FrogGeo.FlowerFrogPath plan, DeskPlateBlockViewModel block)
    {
        // Higher rank means more severe, and any state it does not list ranks 0; so a listed state
        // from any sample replaces the starting "ok" and the worst sample decides the column.
        int Rank(string state) => state switch
        {
            "hit" => 4,
            "unk" => 3,
            "touch" => 2,
            "off" => 1,
            _ => 0,
        };
        var cells = new List<Vector2[]>();
        var hits = new List<Vector2[]>();
        var unknowns = new List<Vector2[]>();
        var touches = new List<Vector2[]>();
        var offers = new List<Vector2[]>();
        var marks = new List<Vector2[]>();
        for (int row = 0; row < 2; row++)
        {
            string prefix = row == 0 ? "plate" : "stem";
            // The plate band spans 4.6 to 7.6 and the stem band spans 0 to 3.
            double bandBottom = row == 0 ? 4.6 : 0.0;
            double boardTop = bandBottom + 3.0;
            for (int col = 0; col < 200; col++)
            {
                // For example, col 3 gives x0 = 1.5 and x1 = 1.93.
                double x0 = col * 0.5, x1 = x0 + 0.43;
                string worst = "ok";
                // Samples three points in each column, at x0 + 0.05, x0 + 0.25 and x0 + 0.45; for
                // col 3 these are 1.55, 1.75 and 1.95.
                foreach (double s in new[] { 0.1, 0.5, 0.9 })
                {
                    var p = FrogGeo.FlowerFrogPaths.EvaluateAt(plan, x0 + 0.5 * s);
                    // In the stem row, one sample with no stem marks the whole column "none". This
                    // overrides any worse state found at an earlier sample, and the column is left
                    // blank.
                    if (row == 1 && p.Stem == null) { worst = "none"; break; } // 段外
                    // Only refs whose Proc starts with the row prefix count toward the row; refs
                    // with a null Proc are skipped.
                    foreach (var r in p.Refs.Where(r => r.Proc?.StartsWith(prefix, StringComparison.Ordinal) ?? false))
                        if (Rank(r.State) > Rank(worst)) worst = r.State;
                }
                switch (worst)
                {
                    case "none": break;
                    case "hit": hits.Add(FgRect(x0, bandBottom, x1, boardTop)); break;
                    case "unk": unknowns.Add(FgRect(x0, bandBottom, x1, boardTop)); break;
                    case "touch": touches.Add(FgRect(x0, bandBottom, x1, boardTop)); break;
                    case "off":
                        // An "off" column is drawn as a slanted strip from bottom-left to
                        // top-right, 0.15 wide at each edge, instead of a full rectangle.
                        offers.Add(new[] { FgV(x0, bandBottom), FgV(x0 + 0.15, bandBottom), FgV(x1, boardTop), FgV(x1 - 0.15, boardTop) });
                        break;
                    default:
                        // Columns still at "ok", and any unranked state, become a thin bar inset
                        // 1.2 from both edges, which is 0.6 tall inside the 3.0 band.
                        cells.Add(FgRect(x0, bandBottom + 1.2000000000000002, x1, boardTop - 1.2000000000000002));
                        break;
                }
            }
            // Touch intervals shorter than 1e-6 can fall between the three samples. Each one gets
            // its own 0.36-wide marker at the progress position found by ProgressOf, reaching 0.3
            // past both band edges.
            foreach (string k in FrogGeo.FlowerFrogPaths.Kinds.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)))
                foreach (var r in plan.Procs[k].Refs.Where(r => r.State == "touch" && r.Iv is { } iv && iv[1] - iv[0] < 1e-6))
                {
                    double lx = FrogGeo.FlowerFrogPaths.ProgressOf(k, plan, r.Iv[0]);
                    touches.Add(FgRect(lx - 0.18, bandBottom - 0.3, lx + 0.18, boardTop + 0.3));
                }
        }
        // Draws a tick between -1.4 and -0.5, below both bands, at each Sequence entry's Item1,
        // skipping the first entry.
        foreach (var b in FrogGeo.FlowerFrogPaths.Sequence.Skip(1))
            cells.Add(FgRect(b.Item1 - 0.1, -1.4, b.Item1 + 0.1, -0.5));
        marks.Add(FgRect(_ffgProgress - 0.15, -1.6, _ffgProgress + 0.15, 8.2));
        // A fixed frame from -1 to 101 and -1.6 to 8.2 keeps every layer on the same scale,
        // whichever rectangles exist.
        var (frameWidth, frameHeight) = FgFrame([FgRect(-1, -1.6, 101, 8.2)]);
        block.Figure = FigureGeometry([.. cells], frameWidth, frameHeight);
        block.FigureAccent = FigureGeometry(marks, frameWidth, frameHeight);
        // Optional layers are set to null when they have nothing to show.
        block.FigureDanger = hits.Count > 0 ? FigureGeometry(hits, frameWidth, frameHeight) : null;
        block.FigureWarning = unknowns.Count > 0 ? FigureGeometry(unknowns, frameWidth, frameHeight) : null;
        block.FigureNotice = touches.Count > 0 ? FigureGeometry(touches, frameWidth, frameHeight) : null;
        block.FigureMuted = offers.Count > 0 ? FigureGeometry(offers, frameWidth, frameHeight) : null;
    }


    /// <summary>
    /// Looks up the localized label for one choice, keyed by automation prefix, field and value;
    /// the raw value is the fallback.
    /// </summary>
    internal static string FlowerFrogChoiceName(string field, string value)
        => TemplateUiText.Resolve(TemplateUiText.ChoiceKey(
            FlowerFrogSettingsPresentation.Definition.AutomationPrefix, field, value), value);

    /// <summary>
    /// Reduces the id to its base first. The open panel's field label wins; otherwise the localized
    /// field key is used, with the resolver's label as fallback.
    /// </summary>
    private string FlowerFrogFieldLabel(string id)
    {
        id = CoreTmpl.FlowerFrogTemplateDefinition.BaseOf(id);
        return _ffgPanel?.Fields.TryGetValue(id, out var f) == true ? f.Label
            : TemplateUiText.Resolve(TemplateUiText.FieldKey(
                FlowerFrogSettingsPresentation.Definition.AutomationPrefix, id),
                CoreTmpl.FlowerFrogParameterResolver.Label(id));
    }


    /// <summary>
    /// Returns the same body text for any role and style.
    /// </summary>
    internal static string FlowerFrogRoleName(string role, string style)
        => UiTexts["FlowerFrog.Role.body"];



    private static string FlowerFrogStyleOf(CoreTmpl.CadPartSetTemplateInstance instance)
    {
        // Accepts a parameter only when it is an enum value listed in allowed; a missing "sh"
        // gives "round" and a missing "lay" gives "uni".
        string Choice(string id, string fallback, IReadOnlyList<string> allowed)
            => instance.Parameters.TryGetValue(id, out var v) && v is CoreTmpl.TemplateEnumValue e && allowed.Contains(e.Value)
                ? e.Value : fallback;
        return CoreTmpl.FlowerFrogTemplateDefinition.StyleOf(
            Choice("sh", "round", CoreTmpl.FlowerFrogTemplateDefinition.Shapes),
            Choice("lay", "uni", CoreTmpl.FlowerFrogTemplateDefinition.Layouts));
    }

    /// <summary>
    /// Splits the style back into shape and layout and formats both as localized choice names.
    /// </summary>
    internal static string FlowerFrogStyleName(string style)
        => UiTexts.Format("FlowerFrog.Style.Name",
            FlowerFrogChoiceName("sh", CoreTmpl.FlowerFrogTemplateDefinition.ShapeOf(style)),
            FlowerFrogChoiceName("lay", CoreTmpl.FlowerFrogTemplateDefinition.LayoutOf(style)));


    /// <summary>
    /// These formatters hand values to the resolver's R at two or three digits, or to G.
    /// </summary>
    private static string FgMm(double v) => TorviNia.Core.Templates.FlowerFrogParameterResolver.R(v, 2);

    private static string FgMm3(double v) => TorviNia.Core.Templates.FlowerFrogParameterResolver.R(v, 3);

    private static string FgMm4(double v) => TorviNia.Core.Templates.FlowerFrogParameterResolver.G(v);

    private static string FgArea(double v) => TorviNia.Core.Templates.FlowerFrogParameterResolver.R(v, 3);

    /// <summary>
    /// Needs at least three entries, ignores any extra, and shows a dash for shorter lists.
    /// </summary>
    private static string FgT3(IReadOnlyList<double> size) =>
        size.Count >= 3 ? $"{FgMm(size[0])} × {FgMm(size[1])} × {FgMm(size[2])} mm" : "—";

    /// <summary>
    /// Returns null when nothing resolves, including for null or empty input.
    /// </summary>
    internal static string FlowerFrogArgument(string piece)
        => FlowerFrogArgumentResult(piece).Text;

    /// <summary>
    /// The key includes the language code so that a language switch cannot return stale text. Null
    /// or empty input is never cached. Once the cache holds more than 8192 entries it is emptied
    /// entirely before the new value is stored.
    /// </summary>
    private static (string Text, bool Exact) FlowerFrogArgumentResult(string piece)
    {
        if (string.IsNullOrEmpty(piece)) return (null, true);
        var key = (UiTexts.LanguageCode, piece);
        if (FlowerFrogArgumentCache.TryGetValue(key, out var cached)) return cached;
        var value = FlowerFrogArgumentCore(piece);
        if (FlowerFrogArgumentCache.Count > 8192) FlowerFrogArgumentCache.Clear();
        return FlowerFrogArgumentCache[key] = value;
    }

    /// <summary>
    /// A slot falls back to its raw text. For example, an unresolved "12.5" has no Han and gives
    /// (raw, true, true), while an unresolved Han-only string gives (raw, false, false); Known
    /// copies the resolver's Exact only when a translation exists.
    /// </summary>
    private static (string Text, bool Exact, bool Known) FlowerFrogPart(string raw)
    {
        var resolved = FlowerFrogArgumentResult(raw);
        var foreign = FlowerFrogHan.IsMatch(raw) && !FlowerFrogKana.IsMatch(raw);
        return (resolved.Text ?? raw, resolved.Text != null || !foreign, resolved.Text != null ? resolved.Exact : !foreign);
    }

    /// <summary>
    /// Tries coarser structure first: semicolon clauses, then " · " readings, then enumeration
    /// commas, then a pair, so a clause holding a list is split at the clause level. Inexact
    /// results are held back until every exact route has failed.
    /// </summary>
    private static (string Text, bool Exact) FlowerFrogArgumentCore(string piece)
    {
        var mapped = FlowerFrogFragmentKey(piece);
        if (mapped != null) return (UiTexts[mapped], true);
        string fallback = null;
        var sentence = ComposeFlowerFrogParts(FlowerFrogTopLevelSplit(piece, "；"), p => string.Join(UiTexts["FlowerFrog.Arg.ClauseSeparator"], p), true, ref fallback);
        if (sentence != null) return (sentence, true);
        var reading = ComposeFlowerFrogParts(FlowerFrogTopLevelSplit(piece, " · "), p => string.Join(UiTexts["FlowerFrog.Arg.ReadingSeparator"], p), true, ref fallback);
        if (reading != null) return (reading, true);
        var list = ComposeFlowerFrogParts(FlowerFrogTopLevelSplit(piece, "、"), p => string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], p), true, ref fallback);
        if (list != null) return (list, true);
        // The pair route applies only when the top-level split gives exactly two parts; otherwise
        // null is passed.
        var pairParts = FlowerFrogTopLevelSplit(piece, FlowerFrogPairSeparator.Value);
        var pair = ComposeFlowerFrogParts(pairParts is { Length: 2 } ? pairParts : null,
            p => UiTexts.Format("FlowerFrog.Arg.pair", p[0], p[1]), false, ref fallback);
        if (pair != null) return (pair, true);
        // A sub-phrase match returns at once only when all its slots are known; otherwise it is
        // kept as the last resort.
        var sub = FlowerFrogSubPhrase(piece);
        if (sub is { Known: true }) return sub.Value;
        var embedded = FlowerFrogEmbeddedSentence(piece);
        if (embedded != null) return (embedded, true);
        var itemSeps = ComposeFlowerFrogParts(FlowerFrogTopLevelSplit(piece, CoreTmpl.FlowerFrogParameterResolver.Phrase("st.itemSep")),
            p => string.Join(UiTexts["FlowerFrog.Arg.st.itemSep"], p), false, ref fallback);
        if (itemSeps != null) return (itemSeps, true);
        if (fallback != null) return (fallback, false);
        // The last resort is the sub-phrase text with its Known flag, or (null, false) when
        // nothing matched.
        return sub is { } part ? (part.Text, part.Known) : (null, false);
    }

    /// <summary>
    /// Splits only at nesting depth 0, counting ASCII and full-width parentheses and corner
    /// brackets as nesting. For example, "a、(b、c)" split on "、" gives ["a", "(b、c)"]. A piece
    /// without the separator gives a one-element array, and an unbalanced piece gives null.
    /// </summary>
    private static string[] FlowerFrogTopLevelSplit(string piece, string separator)
    {
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < piece.Length; i++)
        {
            var c = piece[i];
            if (c is '(' or '（' or '「') { depth++; continue; }
            // A closing bracket seen before its opener makes the depth negative, and the piece is
            // rejected at once.
            if (c is ')' or '）' or '」') { if (--depth < 0) return null; continue; }
            if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
            {
                parts.Add(piece[start..i]);
                start = i + separator.Length;
                // Moves past the whole separator, together with the loop's own increment, so its
                // characters are not scanned again.
                i += separator.Length - 1;
            }
        }
        if (depth != 0) return null; // 括号不成对，不是骨架
        parts.Add(piece[start..]);
        return parts.ToArray();
    }

    /// <summary>
    /// Shows the raw piece when it cannot be localized.
    /// </summary>
    private static string FlowerFrogArgumentText(string piece)
        => FlowerFrogArgument(piece) ?? piece;

    internal static string FlowerFrogArgKey(string fragment)
        => $"FlowerFrog.Arg.{fragment}";

    private static bool IsFlowerFrogFragment(string key)
        => key.Length > 0 && char.IsLower(key[0]);

    internal static string FlowerFrogConditionKey(string key)
        => $"FlowerFrog.Evidence.Cond.{key}";

    /// <summary>
    /// Group names with no binding fall back to the "use" key.
    /// </summary>
    internal static string FlowerFrogConditionGroupKey(string group)
        => $"FlowerFrog.Evidence.Group.{(FlowerFrogConditionGroups.TryGetValue(group, out var binding) ? binding : "use")}";

    /// <summary>
    /// Lookup order is fixed fragments, then record conditions, then condition groups; the first
    /// hit decides the key.
    /// </summary>
    private static string FlowerFrogFragmentKey(string piece)
    {
        if (FlowerFrogFixedFragments.Value.TryGetValue(piece, out var key)) return FlowerFrogArgKey(key);
        // FirstOrDefault on a sequence of tuples yields a default tuple when none matches, so
        // Item1 is null and the lookup moves on.
        var record = CoreTmpl.FlowerFrogTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Item2 == piece).Item1;
        if (record != null) return FlowerFrogConditionKey(record);
        if (FlowerFrogConditionGroups.ContainsKey(piece)) return FlowerFrogConditionGroupKey(piece);
        return null;
    }

    /// <summary>
    /// Each format becomes an anchored regex with escaped literal text and a lazy (.+?) group for
    /// each {n}, so "{0} to {1}" captures both sides of "a to b". A match that times out after 200
    /// ms skips that format. A fully known match wins at once; otherwise the first match whose
    /// slots are all exact, then the first match of any kind.
    /// </summary>
    private static (string Text, bool Known)? FlowerFrogSubPhrase(string piece)
    {
        string firstEnglish = null, firstAny = null;
        foreach (var (key, format) in FlowerFrogSubPhrases.Value)
        {
            var match = FlowerFrogPhrasePatterns.GetOrAdd(format,
                f => new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d\}").Select(Regex.Escape)) + "$",
                    RegexOptions.CultureInvariant | RegexOptions.Singleline, TimeSpan.FromMilliseconds(200)));
            Match m;
            try { m = match.Match(piece); }
            catch (RegexMatchTimeoutException) { continue; }
            if (m.Success)
            {
                // Group 0 is the whole match, so only the slot captures are resolved, each through
                // the cached resolver.
                var parts = m.Groups.Cast<Group>().Skip(1).Select(g => FlowerFrogPart(g.Value)).ToArray();
                var text = UiTexts.Format(FlowerFrogArgKey(key), FlowerFrogSlotArguments(format, parts));
                if (parts.All(p => p.Known)) return (text, true);
                if (parts.All(p => p.Exact) && firstEnglish == null) firstEnglish = text;
                firstAny ??= text;
            }
        }
        if (firstEnglish != null) return (firstEnglish, false);
        return firstAny != null ? (firstAny, false) : default((string, bool)?);
    }

    /// <summary>
    /// Captures are assigned to placeholders in the order the placeholders appear. With "{1} of
    /// {0}" and captures ["x", "y"], the arguments are ["y", "x"]; a repeated number keeps its
    /// first capture, and any gap becomes "".
    /// </summary>
    private static object[] FlowerFrogSlotArguments(string format, (string Text, bool Exact, bool Known)[] parts)
    {
        var numbers = Regex.Matches(format, @"\{(\d)\}")
            .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        // The array is sized to the highest placeholder plus one, so a format that skips a number
        // still indexes correctly.
        var arguments = new object[numbers.Length == 0 ? 0 : numbers.Max() + 1];
        for (var i = 0; i < numbers.Length && i < parts.Length; i++)
            arguments[numbers[i]] ??= parts[i].Text;
        for (var i = 0; i < arguments.Length; i++) arguments[i] ??= "";
        return arguments;
    }

    /// <summary>
    /// A format without placeholders must equal the piece exactly. A format with placeholders is
    /// used only when every slot is known; unlike sub-phrases, no partial result is kept.
    /// </summary>
    private static string FlowerFrogEmbeddedSentence(string piece)
    {
        foreach (var (key, format) in FlowerFrogEmbeddedSentences.Value)
        {
            if (!format.Contains('{', StringComparison.Ordinal)) { if (format == piece) return UiTexts[$"FlowerFrog.Issue.{key}"]; continue; }
            var match = FlowerFrogPhrasePatterns.GetOrAdd(format,
                f => new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d\}").Select(Regex.Escape)) + "$",
                    RegexOptions.CultureInvariant | RegexOptions.Singleline, TimeSpan.FromMilliseconds(200)));
            Match m;
            try { m = match.Match(piece); }
            catch (RegexMatchTimeoutException) { continue; }
            if (m.Success)
            {
                var parts = m.Groups.Cast<Group>().Skip(1).Select(g => FlowerFrogPart(g.Value)).ToArray();
                if (parts.All(p => p.Known))
                    return UiTexts.Format($"FlowerFrog.Issue.{key}", FlowerFrogSlotArguments(format, parts));
            }
        }
        return null;
    }

    private string FlowerFrogIssueText(string code, string message)
    {
        // Prefers the open panel's argument localizer; otherwise it uses the static resolver.
        Func<string, string> argument = _ffgPanel is { } panel ? panel.LocalizeArgument : FlowerFrogArgumentText;
        if (code != null && FlowerFrogIssueSentence(code, message, argument) is { } typed) return typed;
        var shared = TemplateSharedText.Resolve(code, message, argument);
        // Shared text that comes back unchanged means no shared rule applied, so the whole message
        // is tried through the argument resolver.
        return shared == message ? (FlowerFrogArgument(message) ?? message) : shared;
    }

    /// <summary>
    /// Tries the formats for code, code.2, code.3 and so on until a key is missing, then returns
    /// null; a format that times out moves on to the next suffix. A null argument function throws.
    /// </summary>
    internal static string FlowerFrogIssueSentence(string code, string message, Func<string, string> argument)
    {
        ArgumentNullException.ThrowIfNull(argument);
        for (var i = 1; ; i++)
        {
            var key = i == 1 ? code : $"{code}.{i.ToString(CultureInfo.InvariantCulture)}";
            if (!CoreTmpl.FlowerFrogParameterResolver.Phrases.TryGetValue(key, out var format)) return null;
            var match = FlowerFrogPhrasePatterns.GetOrAdd(format,
                f => new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d\}").Select(Regex.Escape)) + "$",
                    RegexOptions.CultureInvariant | RegexOptions.Singleline, TimeSpan.FromMilliseconds(200)));
            Match m;
            try { m = match.Match(message); } catch (RegexMatchTimeoutException) { continue; }
            if (m.Success)
            {
                var slots = Regex.Matches(format, @"\{(\d)\}")
                    .Select(x => int.Parse(x.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
                var arguments = new object[slots.Length == 0 ? 0 : slots.Max() + 1];
                for (var j = 0; j < slots.Length && j + 1 < m.Groups.Count; j++)
                {
                    var raw = m.Groups[j + 1].Value;
                    var localized = argument(raw);
                    // When the localizer returns the raw capture unchanged, the static resolver
                    // gets a second try on it.
                    arguments[slots[j]] ??= localized == raw ? FlowerFrogArgumentText(raw) : localized;
                }
                for (var j = 0; j < arguments.Length; j++) arguments[j] ??= "";
                return UiTexts.Format($"FlowerFrog.Issue.{key}", arguments);
            }
        }
    }

    private string FlowerFrogFieldIssueText(string code, string message)
    {
        // The typed prefix must be tested before the plain geometry prefix, because it starts with
        // it too; the prefix is removed before issue lookup.
        if (code?.StartsWith("geometry:typed:", StringComparison.Ordinal) == true) return FlowerFrogIssueText(code["geometry:typed:".Length..], message);
        if (code?.StartsWith("geometry:", StringComparison.Ordinal) == true) return _ffgPanel?.LocalizeIssue(code, message) ?? message;
        return FlowerFrogIssueText(code, message);
    }

    private string FlowerFrogIssueHead(string code, string message)
    {
        var text = FlowerFrogIssueText(code, message);
        // Keeps the text up to the first colon or full stop, full-width or ASCII, so "Clearance:
        // 0.2" becomes "Clearance"; a cut at position 0 keeps the whole text.
        var cut = text.IndexOfAny(new[] { '：', ':', '。' });
        return cut > 0 ? text[..cut] : text;
    }

    internal static string FlowerFrogPathLabel(FrogGeo.FlowerFrogModel model, double progress)
        => FlowerFrogArgumentText(FrogGeo.FlowerFrogPaths.Label(model, progress));

    internal static string FlowerFrogPhaseText(FrogGeo.FlowerFrogModel model, double progress)
        => FlowerFrogArgumentText(FrogGeo.FlowerFrogPaths.PhaseText(model, progress));

    internal static string FlowerFrogStatusWord(FrogGeo.FlowerFrogStatus status, string key)
    {
        var layer = status[key];
        // The layer's own word takes priority. After it, the "path" layer in the partial state
        // uses a dedicated key, and every other case uses the generic state key.
        if (layer.Word.Length > 0) return FlowerFrogArgumentText(layer.Word);
        if (key == "path" && layer.State == "partial")
            return UiTexts["FlowerFrog.Arg.state.path.partial"];
        return UiTexts[FlowerFrogArgKey($"state.{layer.State}")];
    }

    internal static string FlowerFrogStatusText(FrogGeo.FlowerFrogStatus status, string key)
    {
        var layer = status[key];
        var word = FlowerFrogStatusWord(status, key);
        // Adds the limit through the status.lim format only when the layer has one.
        return layer.Lim.Length > 0 ? UiTexts.Format("FlowerFrog.Arg.status.lim", word, FlowerFrogArgumentText(layer.Lim)) : word;
    }

    /// <summary>
    /// Uses LineKeys when no keys are given and skips keys the status does not have; each item
    /// pairs the layer label with its status text.
    /// </summary>
    internal static string FlowerFrogStatusLine(FrogGeo.FlowerFrogStatus status, IReadOnlyList<string> keys = null)
        => string.Join(UiTexts["FlowerFrog.Arg.ReadingSeparator"], (keys ?? FrogGeo.FlowerFrogStatus.LineKeys).Where(status.Has)
            .Select(k => UiTexts.Format("FlowerFrog.Arg.status.item", UiTexts[FlowerFrogArgKey($"layer.{k}")], FlowerFrogStatusText(status, k))));
}
