/*
 * Builds the text and value sets for switching a pattern coaster to a preset, and holds the phrase
 * table that all of that text comes from. PresetPlan starts from a fresh preset, copies over the
 * current values the user should keep, and builds its title, confirm and message lines through
 * Phrase. PresetOf finds the first preset whose layout matches the current values. Phrases reads
 * LazyPhrases; BuildPhrases merges the phrase lists and adds a "head." entry for each issue phrase
 * that Head can shorten.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

public static partial class PatternCoasterParameterResolver
{
    /// <summary>
    /// Returns the dialog title, the confirm text, the value set to apply and the lines describing
    /// the change; importPending adds one more line.
    /// </summary>
    public static (string Title, string Confirm, Dictionary<string, TemplateParameterValue> Values, List<string> Messages) PresetPlan(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string presetId, bool importPending)
    {
        ArgumentNullException.ThrowIfNull(values);
        var next = PatternCoasterTemplateDefinition.CreatePreset(presetId);
        // A "demo" cup or drag source means the preset's own values replace the current ones; any
        // other source keeps them.
        var keepCup = CupSource(values) != "demo";
        var keepDrag = LoadSource(values) != "demo";
        foreach (var item in values)
        {
            var key = item.Key;
            // "cu." keys follow keepCup, but cu.use and cu.show always carry over; "q." keys
            // follow keepDrag. Other keys carry over only if listed or prefixed by an evidence
            // kind, so body and pattern values come from the preset.
            var keep = key.StartsWith("cu.", StringComparison.Ordinal)
                ? keepCup || key is "cu.use" or "cu.show"
                : key.StartsWith("q.", StringComparison.Ordinal)
                    ? keepDrag
                    : key is "mv.lift" or "out.pose" or "out.rot" or "id.log" ||
                      PatternCoasterTemplateDefinition.EvidenceKinds.Any(kind => key.StartsWith(kind + ".", StringComparison.Ordinal));
            if (keep)
                next[key] = item.Value;
        }
        var current = PresetOf(values);
        // A null match means the values fit no preset, so they are shown as custom.
        var currentName = current ?? Phrase("preset.custom");
        var messages = new List<string>
        {
            Phrase(
                "preset.line",
                currentName,
                presetId,
                PatternCoasterTemplateDefinition.PresetName(presetId)),
            Phrase("preset.body", BodyLabel(values), BodyLabel(next)),
            Phrase("preset.pattern", PatternLabel(values), PatternLabel(next)),
        };
        messages.Add(keepCup
            ? Phrase("preset.cupKeep", PatternCoasterTemplateDefinition.SourceName(CupSource(values)), CupLabel(values))
            : Phrase("preset.cupDemo", CupLabel(values), CupLabel(next)));
        messages.Add(keepDrag
            ? Phrase("preset.qKeep", PatternCoasterTemplateDefinition.LoadSourceName(LoadSource(values)))
            : Phrase("preset.qDemo"));
        messages.Add(Phrase("preset.keep"));
        if (importPending)
            messages.Add(Phrase("preset.import"));
        return (Phrase("preset.title", presetId, PatternCoasterTemplateDefinition.PresetName(presetId)),
            Phrase("preset.confirm", presetId),
            next,
            messages);
    }

    public static string? PresetOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        foreach (var id in PatternCoasterTemplateDefinition.PresetIds)
        {
            var v = PatternCoasterTemplateDefinition.CreatePreset(id);
            // Only shape, section and mode are compared, plus position and pattern source when
            // mode is not "none"; body sizes are ignored. If several presets match, the first in
            // PresetIds order wins.
            if (Shape(v) != Shape(values) ||
                Section(v) != Section(values) ||
                Mode(v) != Mode(values) ||
                Mode(v) != "none" && (Position(v) != Position(values) || PatternSource(v) != PatternSource(values)))
                continue;
            return id;
        }
        return null;
    }

    private static string BodyLabel(IReadOnlyDictionary<string, TemplateParameterValue> v)
    {
        var t = R(N(v, "b.T"), 3);
        var bw = R(N(v, "b.bw"), 3);
        var h = R(N(v, "b.H"), 3);
        // Groove bodies also report b.H; flat bodies leave it out.
        var group = Section(v) == "groove";
        if (Shape(v) == "rrect")
        {
            var w = R(N(v, "b.W"), 3);
            var l = R(N(v, "b.L"), 3);
            var rc = R(N(v, "b.Ro"), 3);
            return group
                ? Phrase("preset.bodyRrectGroove", w, l, rc, t, h, bw)
                : Phrase("preset.bodyRrectFlat", w, l, rc, t, bw);
        }

        // Any shape other than "rrect" is described as a circle from b.D.
        var d = R(N(v, "b.D"), 3);
        return group
            ? Phrase("preset.bodyCircleGroove", d, t, h, bw)
            : Phrase("preset.bodyCircleFlat", d, t, bw);
    }

    public static string PatternLabel(IReadOnlyDictionary<string, TemplateParameterValue> v)
    {
        ArgumentNullException.ThrowIfNull(v);
        var mode = Mode(v);
        if (mode == "none")
            return Phrase("mode.none");
        var placement = PatternCoasterTemplateDefinition.PositionName(Position(v)) +
            PatternCoasterTemplateDefinition.ModeName(mode);
        // Built-in sources are named directly; an SVG source shows its resource name, or its Id
        // when the name is empty, or a no-resource phrase.
        if (PatternSource(v) != "svg")
            return Phrase("pat.label", PatternCoasterTemplateDefinition.PatternName(PatternSource(v)), placement);

        var resource = SvgResource(v);
        return resource is null ? Phrase("pat.labelSvgNone", placement) : Phrase("pat.labelSvg", resource.Name.Length > 0 ? resource.Name : resource.Id, placement);
    }

    /// <summary>
    /// Any cup kind other than disc or rrect is described as a ring.
    /// </summary>
    private static string CupLabel(IReadOnlyDictionary<string, TemplateParameterValue> v) =>
        CupKind(v) switch
        {
            "disc" => Phrase("preset.cupDisc", R(N(v, "cu.Dd"), 3)),
            "rrect" => Phrase("preset.cupRrect", R(N(v, "cu.w"), 3), R(N(v, "cu.l"), 3), R(N(v, "cu.rc"), 3)),
            _ => Phrase("preset.cupRing", R(N(v, "cu.Do"), 3), R(N(v, "cu.Di"), 3), R(N(v, "cu.d"), 3)),
        };

    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    private static Dictionary<string, string> BuildPhrases()
    {
        var output = new Dictionary<string, string>(StringComparer.Ordinal);
        // Add throws on a duplicate, so each key must be unique across all five lists.
        foreach (var item in BasePhrases
                     .Concat(IssuePhrases)
                     .Concat(GeometryPhrases)
                     .Concat(PathPhrases)
                     .Concat(StatusPhrases))
            output.Add(item.Item1, item.Item2);
        foreach (var item in IssuePhrases)
        {
            var head = Head(item.Item2);
            // A head is stored only if it is shorter than the message, not empty, and has text
            // besides {n} placeholders; a message "{0}：…" gives head "{0}" and no entry.
            if (head != item.Item2 && head.Length > 0 && Regex.Replace(head, @"\{\d+\}", "").Trim().Length > 0)
                output["head." + item.Item1] = head;
        }
        return output;
    }

    public static string Head(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        const string Open = "(“「（";
        const string Close = ")”」）";
        // Depth tracks brackets and quotes so separators inside them are skipped; it floors at
        // zero so a stray closer cannot go negative.
        var depth = 0;
        for (var index = 0; index < message.Length; index++)
        {
            var character = message[index];
            if (Open.Contains(character, StringComparison.Ordinal))
                depth++;
            else if (Close.Contains(character, StringComparison.Ordinal))
                depth = Math.Max(0, depth - 1);
            else if (depth == 0 &&
                     (character == '：' || character == '—' && index + 1 < message.Length && message[index + 1] == '—'))
                return message[..index];
        }
        return message;
    }

    public static string Phrase(string key, params object[] args)
    {
        var template = Phrases[key];
        // With no args the template is returned as is, so its braces need no escaping. Doubles
        // pass through R with 4 before invariant-culture formatting, and a missing key throws
        // KeyNotFoundException.
        return args.Length == 0
            ? template
            : string.Format(
                CultureInfo.InvariantCulture,
                template,
                args.Select(a => a is double d ? R(d, 4) : a).ToArray());
    }
}
