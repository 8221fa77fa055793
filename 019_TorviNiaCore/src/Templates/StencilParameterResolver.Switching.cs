/*
 * Builds the text and plans the stencil editor shows for its openings. ArtLabel joins the enabled
 * art and text-line parts into one short label. DimensionSwitch applies a single dimension change
 * through Apply to get a draft. For "i.lib" it may swap that draft for a graphic returned by the
 * adopter callback, carrying the current drawn items over. It then picks a title and confirmation
 * lines per key, adds record warnings and, when an evaluator is given, the envelope change and the
 * draft's first errors. Neither method writes to the values dictionary it is given.
 */
namespace TorviNia.Core.Templates;

public static partial class StencilParameterResolver
{
    /// <summary>Resource table keyed with <see cref="ResourcePrefix"/>.</summary>
    public static IReadOnlyDictionary<string, string> ResourcePhrases => LazyResources.Value;

    /// <summary>
    /// Builds a resource-table key by putting ResourcePrefix in front of key, the same prefix the
    /// ResourcePhrases table is keyed with.
    /// </summary>
    public static string ResourceKey(string key) => ResourcePrefix + key;

    /// <summary>Short text of the openings: the library graphic or the item count, and the
    /// enabled text lines; "no openings" when there is neither.</summary>
    public static string ArtLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The item count only counts while art is on, and null items count as 0, so with art off
        // the label never shows an item count.
        var count = ArtOn(values) ? Items(values)?.Count ?? 0 : 0;
        // A library source with a known graphic key wins over the item count. A "lib" source whose
        // key has no graphic falls back to the count phrase, or to an empty part when the count is
        // 0.
        var art = ArtOn(values) && ArtSource(values) == "lib"
                  && StencilTemplateDefinition.Graphic(GraphicKey(values)) is { } graphic
            ? Phrase("label.graphic", graphic.Name)
            : count > 0 ? Phrase("label.items", count) : "";
        // The art part may be empty. It stays in the list and is dropped by the join filter, so no
        // leading separator appears.
        var parts = new List<string> { art };
        // Adds one text phrase for each enabled line, in TextLines order.
        parts.AddRange(StencilTemplateDefinition.TextLines.Where(n => LineOn(values, n))
            .Select(n => Phrase("label.text", LineText(values, n))));
        // For example, a graphic part "A" and one enabled line "B" give "A＋B". With nothing
        // enabled the joined string is empty, and the none phrase is returned instead.
        var label = string.Join("＋", parts.Where(x => x.Length > 0));
        return label.Length > 0 ? label : Phrase("label.artNone");
    }

    /// <summary>Plans a switch of one of <see cref="DimensionKeys"/>: the draft, a title and the
    /// lines the confirmation shows; Ok is false when the evaluated draft has errors or a chosen
    /// graphic could not be adopted.</summary>
    public static StencilSwitchPlan DimensionSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string to,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, StencilSwitchEvaluation>? evaluate = null, StencilGraphicAdopter? adopt = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(to);
        // The key must match one of DimensionKeys exactly, case included, or an ArgumentException
        // is thrown before any work.
        if (!DimensionKeys.Contains(key, StringComparer.Ordinal))
            throw new ArgumentException("不是 F31 的维度切换参数。", nameof(key));
        // Only the boolean keys use now. Any text other than exactly "true" reads as off.
        var now = to == "true";
        // Library keys take the raw text, the four on-keys take a boolean and every other
        // dimension key takes an enum value. The value type therefore depends only on the key,
        // whatever the text of to.
        TemplateParameterValue value = key is "o.lib" or "i.lib" ? new TemplateTextValue(to)
            : key is "i.on" or "t1.on" or "t2.on" or "hole.on" ? new TemplateBooleanValue(now)
            : new TemplateEnumValue(to);
        var draft = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = value });

        // selected stays true for every key except "i.lib" without an adopted graphic. kept counts
        // the drawn items carried over to the graphic.
        var selected = true;
        var kept = 0;
        if (key == "i.lib")
        {
            // With no adopter, or when it returns null, the draft keeps only the "i.lib" change,
            // and the plan's Ok ends false.
            var graphic = adopt?.Invoke(draft, to);
            if (graphic is not null)
            {
                // Drawn items come from the current values, not the draft. They go first, followed
                // by the graphic's own items outside DrawNamespace, so the graphic's drawn items
                // are replaced. Example: two current drawn items and a graphic with one drawn and
                // three other items give five items, with kept 2.
                var draw = (Items(values) ?? []).Where(i => i.Namespace == DrawNamespace).ToList();
                kept = draw.Count;
                if (kept > 0)
                    graphic["i.items"] = new TemplateTextValue(FormatItems(draw.Concat((Items(graphic) ?? []).Where(i => i.Namespace != DrawNamespace))));
                // The adopted graphic becomes the draft even when no drawn items were merged into
                // it.
                draft = graphic;
            }
            else
            {
                selected = false;
            }
        }

        List<string> lines;
        string title;
        // Titles for derived labels (source, art source, path kind) compare the current values
        // with the draft. Library titles compare the current key with the raw target text.
        switch (key)
        {
            case "o.src":
                title = Phrase("switch.src.title", SourceLabel(values), SourceLabel(draft));
                lines = [Phrase("switch.src.line", ParamShapeName(OuterLibraryKey(values)))];
                break;
            case "o.lib":
                title = Phrase("switch.lib.title", ParamShapeName(OuterLibraryKey(values)), ParamShapeName(to));
                lines = [Phrase("switch.lib.size"), Phrase("switch.lib.art")];
                break;
            case "i.src":
                title = Phrase("switch.isrc.title", Phrase("isrc." + ArtSource(values)), Phrase("isrc." + ArtSource(draft)));
                lines = [Phrase("switch.isrc.line")];
                break;
            case "i.lib":
                title = Phrase("switch.graphic.title", LibraryGraphicName(GraphicKey(values)), LibraryGraphicName(to));
                lines = [Phrase("switch.graphic.line", GraphicNamespace(to))];
                // The keep-draw line appears only when drawn items were carried over. The missing
                // line appears only when no graphic was adopted.
                if (kept > 0) lines.Add(Phrase("switch.graphic.keepDraw", kept));
                lines.Add(Phrase("switch.graphic.keep"));
                if (!selected) lines.Add(Phrase("switch.graphic.missing", LibraryGraphicName(to)));
                break;
            case "i.on":
            {
                // The count is taken from the current values, before the switch, for both the on
                // and off wording.
                var count = Items(values)?.Count ?? 0;
                title = Phrase(now ? "switch.ion.on.title" : "switch.ion.off.title");
                lines = [Phrase(now ? "switch.ion.on" : "switch.ion.off", count)];
                break;
            }
            case "hole.on":
                title = Phrase(now ? "switch.hole.on.title" : "switch.hole.off.title");
                // Turning holes on lists every current hole with its name, diameter and position,
                // joined by "、". With no holes the list part is empty.
                lines = [now
                    ? Phrase("switch.hole.on", string.Join("、", (Holes(values) ?? []).Select(h =>
                        Phrase("switch.hole.item", HoleName(h), R(h.Diameter), R(h.X), R(h.Y)))))
                    : Phrase("switch.hole.off")];
                break;
            case "pa.kind":
                title = Phrase("switch.path.title", Phrase("path.kind." + PathKind(values)), Phrase("path.kind." + PathKind(draft)));
                lines = [Phrase("switch.path.line")];
                break;
            default:
            {
                var id = key == "t2.on" ? 2 : 1;
                title = Phrase(now ? "switch.line.on.title" : "switch.line.off.title", StencilTemplateDefinition.LineName(id));
                // Turning a line off quotes that line's current text.
                lines = [now ? Phrase("switch.line.on") : Phrase("switch.line.off", LineText(values, id))];
                break;
            }
        }

        // Only evidence kinds whose ".st" value is the enum "rec" are named. A missing key or
        // another value type is skipped.
        var withRecords = StencilTemplateDefinition.EvidenceKinds
            .Where(k => values.TryGetValue(k + ".st", out var v) && v is TemplateEnumValue e && e.Value == "rec").ToList();
        if (withRecords.Count > 0)
            lines.Add(Phrase("switch.records", string.Join("、", withRecords.Select(StencilTemplateDefinition.RecordName))));
        // Without an evaluator, ok stays true and no envelope or result lines are added.
        var ok = true;
        if (evaluate is not null)
        {
            var before = evaluate(values);
            var after = evaluate(draft);
            // The envelope line needs an envelope both before and after the switch.
            if (before.Envelope is { } a && after.Envelope is { } b) lines.Add(Phrase("switch.envelope", Size(a), Size(b)));
            // Ok depends only on the draft's errors, whatever errors the current values had. At
            // most two error heads are quoted, joined by "；".
            ok = after.ErrorHeads.Count == 0;
            lines.Add(ok ? Phrase("switch.after.ok") : Phrase("switch.after.errors", string.Join("；", after.ErrorHeads.Take(2))));
        }
        // The plan is Ok only when the draft has no errors and, for "i.lib", a graphic was
        // adopted.
        return new StencilSwitchPlan(key, title, lines, draft, ok && selected);
    }

    /// <summary>
    /// An unknown graphic key is shown as the key itself.
    /// </summary>
    private static string LibraryGraphicName(string key) => StencilTemplateDefinition.Graphic(key)?.Name ?? key;

    /// <summary>Name of the outer source for a switch title; an SVG carries its name.</summary>
    private static string SourceLabel(IReadOnlyDictionary<string, TemplateParameterValue> values) => OuterSource(values) switch
    {
        "svg" => Phrase("switch.src.svg", SvgOutline(values)?.Name is { Length: > 0 } name ? name : "—"),
        DrawNamespace => Phrase("switch.src.draw"),
        var source => Phrase("src." + source),
    };
}
