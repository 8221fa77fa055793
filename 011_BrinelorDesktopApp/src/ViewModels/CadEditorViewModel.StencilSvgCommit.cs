/*
 * Finishes an SVG import into the stencil editor and turns stencil keys and values into display
 * text. Bytes are decoded as strict UTF-8, the user may pick a unit and then confirms a list of
 * what the read kept and dropped, and StencilSvgChanges builds the parameter changes for the outer
 * outline or the inner items. CommitStencilSvgImportAsync applies those changes to a snapshot,
 * renders the text, evaluates the result on a worker, and repeats until the live values match the
 * snapshot. The naming helpers resolve a resource key through TemplateUiText with a built-in
 * phrase as fallback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Stencil;
using global::System;
using global::System.Collections.Concurrent;
using global::System.Collections.Generic;
using global::System.Globalization;
using global::System.Linq;
using global::System.Text;
using global::System.Text.RegularExpressions;
using global::System.Threading.Tasks;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Counter for the current import; CommitStencilSvgImportAsync copies it into
    /// _stcImportCommittedSerial when the import is written.
    /// </summary>
    private long _stcImportSerial;

    /// <summary>
    /// Returns null instead of text when the bytes are not valid UTF-8, because the strict decoder
    /// throws rather than substituting replacement characters.
    /// </summary>
    private static string DecodeStencilSvg(byte[] data)
    {
        string text;
        try
        {
            text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data);
            // A leading BOM is dropped.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        }
        catch (DecoderFallbackException)
        {
            // Not valid UTF-8.
            text = null;
        }
        return text;
    }

    /// <summary>
    /// Counts edges. An outer result sums its ring point counts, while other roles count each
    /// line's points plus one closing edge for closed lines, plus fill ring points; for example, a
    /// closed 4-point line and a 3-point fill ring give 5 + 3 = 8.
    /// </summary>
    private static int StencilSvgEdges(CookieCutterSvgRoleResult result) => result.Role == "outer"
        ? result.OuterRings.Sum(r => r.Count)
        : result.Lines.Sum(l => l.Points.Count + (l.Closed ? 1 : 0)) + result.Fills.Sum(f => f.Rings.Sum(r => r.Count));

    /// <summary>
    /// Every role other than "outer", including "art", is reported as "inner".
    /// </summary>
    private static string StencilSvgCoreRole(string role) => role == "outer" ? "outer" : "inner";

    /// <summary>
    /// The shorter side of the stamp's allowed face, or 30 mm when there is none.
    /// </summary>
    private static double StencilFitSide(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        StencilFaceResult face = Stencil2DDomains(values);
        // The face is used only when it evaluated Ok and has bounds; a zero-sized box also falls
        // through to the 30 mm default.
        if (face is { Ok: true } && CookieCutterPlanar.Bounds(face.Allowed) is { } box)
        {
            double side = Math.Min(box.Width, box.Height);
            if (side > 0) return side;
        }
        return 30;
    }

    /// <summary>
    /// Offers one choice per entry in SvgUnitChoices plus a "fit" choice, each id prefixed with
    /// "unit:". Returns the bare unit, or null on cancel or for any id that is not offered.
    /// </summary>
    private async Task<string> AskStencilSvgUnitAsync(string name)
    {
        (string, string, string)[] choices = StencilParameterResolver.SvgUnitChoices
            .Select(u => ("unit:" + u.Item1, CadTexts["Design.Stencil.Import.Unit." + u.Item1], "soft"))
            .Append(("unit:fit", CadTexts["Design.Stencil.Import.Unit.fit"], "soft"))
            .ToArray();
        string picked = await AskStencilAsync(
            CadTexts.Format("Design.Stencil.Import.UnitTitle", name),
            CadTexts["Design.Stencil.Import.UnitBody"],
            "", "",
            choices,
            null,
            true,
            CadTexts["Design.Stencil.Import.Adopt.Cancel"]);
        if (picked == null || !picked.StartsWith("unit:", StringComparison.Ordinal)) return null;
        // Drops the five-character "unit:" prefix, so "unit:fit" becomes "fit".
        string unit = picked[5..];
        return unit == "fit" || StencilParameterResolver.SvgUnitChoices.Any(u => u.Item1 == unit) ? unit : null;
    }

    /// <summary>
    /// Confirms the adoption before the stamp is written. Everything the read kept or
    /// dropped is listed.
    /// </summary>
    private async Task<bool> AskStencilSvgAdoptAsync(string name, string role, CookieCutterSvgRoleResult result)
    {
        // Each kept or dropped item pairs a name (Item1) with an argument (Item2) that is shown
        // through StencilArgumentText.
        var (kept, dropped) = StencilParameterResolver.SvgDescribe(result.Read);
        var lines = new List<DeskPlateLine>
        {
            new DeskPlateLine(CadTexts["Design.Stencil.Import.Adopt.Role"], CadTexts["Design.Stencil.Import.Role." + role], "Design.Stencil.Import.Adopt.Role"),
        };
        // An explicit millimetres-per-unit value wins; only the "art" role falls back to the read
        // scale, and a NaN or infinite value adds no unit line.
        double? scale = result.MillimetersPerUnit ?? (role == "art" ? (double?)result.Scale : null);
        if (scale is { } perUnit && double.IsFinite(perUnit))
        {
            lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Import.Adopt.Unit"],
                CadTexts.Format("Design.Stencil.Import.Adopt.UnitValue", StencilParameterResolver.R(perUnit, 4)),
                "Design.Stencil.Import.Adopt.Unit"));
        }
        if (StencilSvgWidthText(result) is { } width)
        {
            lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Import.Adopt.Width"], width, "Design.Stencil.Import.Adopt.Width"));
        }
        // The index makes each kept and dropped line's key distinct.
        foreach (var (item, index) in kept.Select((k, i) => (k, i)))
        {
            lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Import.Adopt.Keep"],
                CadTexts.Format("Design.Stencil.Import.Adopt.Item", item.Item1, StencilArgumentText(item.Item2)),
                "Design.Stencil.Import.Adopt.Keep." + index.ToString()));
        }
        foreach (var (item, index) in dropped.Select((d, i) => (d, i)))
        {
            lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Import.Adopt.Drop"],
                CadTexts.Format("Design.Stencil.Import.Adopt.Item", item.Item1, StencilArgumentText(item.Item2)),
                "Design.Stencil.Import.Adopt.Drop." + index.ToString()));
        }
        // There are no extra choices, so only the confirm button's "adopt" id counts as consent;
        // cancel or any other answer returns false.
        string answer = await AskStencilAsync(
            CadTexts.Format("Design.Stencil.Import.Adopt.Title", name),
            CadTexts.Format("Design.Stencil.Import.Adopt.Body", CadTexts["Design.Stencil.Import.Role." + role], dropped.Count),
            "adopt",
            CadTexts["Design.Stencil.Import.Adopt.Confirm"],
            Array.Empty<(string, string, string)>(),
            lines,
            true,
            CadTexts["Design.Stencil.Import.Adopt.Cancel"]);
        return answer == "adopt";
    }

    private string StencilSvgWidthText(CookieCutterSvgRoleResult result)
    {
        // Only positive, finite scaled stroke widths are considered, and the thinnest one is
        // reported.
        List<double> thin = result.Lines.Select(l => l.ScaledWidth).Where(w => w > 0 && double.IsFinite(w)).ToList();
        if (result.Role == "outer" || thin.Count == 0) return null;
        double stroked = thin.Min();
        // Strokes below 0.6 mm use the warning format, with 0.6 as its second argument. The
        // 0.5999999 bound keeps a width that rounds to 0.6 out of the warning; for example, 0.4 is
        // warned about and 0.6 is not.
        return stroked < 0.5999999 ? CadTexts.Format("Design.Stencil.Import.WidthsThin", StcMm3(stroked), StencilParameterResolver.R(0.6, 1)) : CadTexts.Format("Design.Stencil.Import.Widths", StcMm3(stroked));
    }

    /// <summary>
    /// Builds only the changed keys, compared ordinally; StencilParameterResolver.Apply merges them
    /// onto the earlier values.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> StencilSvgChanges(
        IReadOnlyDictionary<string, TemplateParameterValue> before, string role, string id,
        string name, CookieCutterSvgRoleResult result, CookieCutterSvgAdoption adopt)
    {
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        if (role == "outer")
        {
            // The outline's Keep flag carries over only when the existing outline points at the
            // same resource id and already had Keep set; a new resource starts with Keep false.
            bool keep = StencilParameterResolver.SvgOutline(before) is { } outline && outline.Resource == id && outline.Keep;
            changes["o.src"] = new TemplateEnumValue("svg");
            changes["o.svg"] = new TemplateTextValue(CookieCutterSvgOutline.Create(id, name, result.OuterRings, keep, adopt, result.MillimetersPerUnit).Json);
            return changes;
        }
        var reference = StencilParameterResolver.SvgReference(before);
        bool referenceKeep = reference is { Resource: var ownId, Keep: var ownKeep } && ownId == id && ownKeep;
        // Items from earlier SVG imports (namespace "svg:") are replaced by this result's items,
        // while items from other sources stay in their order ahead of them.
        IEnumerable<CookieCutterItem> items = (StencilParameterResolver.Items(before) ?? [])
            .Where(i => !i.Namespace.StartsWith("svg:", StringComparison.Ordinal))
            .Concat(StencilParameterResolver.SvgItems(result, id));
        // Turns the inner layer on and switches its source to svg so that the imported items are
        // used.
        changes["i.on"] = new TemplateBooleanValue(true);
        changes["i.src"] = new TemplateEnumValue("svg");
        changes["i.items"] = new TemplateTextValue(StencilParameterResolver.FormatItems(items));
        changes["i.svg"] = new TemplateTextValue(CookieCutterSvgReference.Create(id, name, referenceKeep, adopt, result.MillimetersPerUnit, result.Scale).Json);
        return changes;
    }

    private async Task CommitStencilSvgImportAsync(
        string name, string role, string source, string id, CookieCutterSvgRoleResult result, CookieCutterSvgAdoption adopt,
        Func<bool> owned, Action drop)
    {
        // One value-set across every await, and a recompute if the set moved while the
        // worker ran. Writes only after the last await, so a drop leaves the editor
        // exactly as it was.
        Dictionary<string, TemplateParameterValue> before, changes;
        StencilEvaluation evaluation;
        do
        {
            before = StencilValues();
            changes = StencilSvgChanges(before, role, id, name, result, adopt);
            var next = StencilParameterResolver.Apply(before, changes);
            var text = await StencilTextAsync(next);
            // Each await may lose ownership of the import; drop is then called and nothing has
            // been written.
            if (!owned()) { drop(); return; }
            var inputs = StencilInputsFor(next, text);
            var device = StencilCurrentDevice();
            evaluation = await Task.Run(() => StencilEvaluator.EvaluateCached(inputs, device));
            if (!owned()) { drop(); return; }
        }
        while (StencilParameterResolver.Canonical(StencilValues()) != StencilParameterResolver.Canonical(before));
        // From here on no await follows, so the import state is cleared and the content written in
        // one step.
        AddStencilSvgSource(source);
        _stcImportCommittedSerial = _stcImportSerial;
        _stcImport = null;
        _stcAdopt = null;
        bool valid = evaluation.IsValid;
        string roleName = CadTexts["Design.Stencil.Import.Role." + role];
        int dropped = result.Read.Loss.Count;
        string widths = StencilSvgWidthText(result) is { } w ? CadTexts["Design.Stencil.Arg.ClauseSeparator"] + w : "";
        // The note is a function, so its text is built each time it is read rather than fixed at
        // commit.
        Func<string> note = !valid
            ? () => CadTexts.Format("Design.Stencil.Import.Invalid", roleName, name) + widths
            : adopt != null
                ? () => CadTexts.Format("Design.Stencil.Import.Adopted", roleName, name, dropped) + widths
                : () => CadTexts.Format("Design.Stencil.Import.Valid", roleName, name) + widths;
        // An invalid evaluation is still written, but its notice is marked Danger instead of
        // Success.
        _stcImportNote = (valid ? PpNoticeKind.Success : PpNoticeKind.Danger, note, role);
        _stcNote = note;
        // When the write is not accepted, the stored note is cleared while the import notice stays
        // set.
        if (!WriteStencilContent(changes, "import")) _stcNote = null;
        RefreshStencilImportState();
    }

    internal bool StencilFontsUnavailable { get; set; }

    private static string StencilResolve(string key, string fallback) => TemplateUiText.Resolve(key, fallback);

    /// <summary>
    /// Looks up a localized format under the resource key, falling back to the built-in phrase and
    /// then to the key itself. If the arguments do not fit the format, the unformatted text is
    /// returned instead of throwing.
    /// </summary>
    private static string StencilPhraseText(string key, IReadOnlyList<string> args)
    {
        string format = StencilResolve(StencilParameterResolver.ResourceKey(key),
            StencilParameterResolver.Phrases.TryGetValue(key, out string phrase) ? phrase : key);
        if (args.Count == 0) return format;
        try
        {
            return string.Format(CultureInfo.InvariantCulture, format, args.Select(a => (object)StencilArgumentText(a)).ToArray());
        }
        catch (FormatException)
        {
            return format;
        }
    }

    internal static string StencilChoiceName(string field, string value)
    {
        // Picks a built-in fallback by field family, each with its own phrase prefix; the raw
        // value is used when no phrase exists.
        string fallback = field switch
        {
            "o.src" => StencilParameterResolver.Phrases.GetValueOrDefault("src." + value, value),
            "i.src" => StencilParameterResolver.Phrases.GetValueOrDefault("isrc." + value, value),
            "t1.f" or "t2.f" => StencilParameterResolver.Phrases.GetValueOrDefault("font." + value, value),
            "t1.al" or "t2.al" => StencilParameterResolver.Phrases.GetValueOrDefault("align." + value, value),
            "pp.src" or "ob.src" or "pn.src" => StencilParameterResolver.Phrases.GetValueOrDefault("refsrc." + value, value),
            "out.pose" => StencilTemplateDefinition.PoseName(value),
            _ => value,
        };
        return StencilResolve(TemplateUiText.ChoiceKey(StencilSettingsPresentation.Definition.AutomationPrefix, field, value), fallback);
    }

    private string StencilSwitchName(string field, string value)
    {
        // Only the literal "true" and "false" become On/Off text naming the field; every other
        // value is treated as a choice.
        if (value != "true" && value != "false") return StencilChoiceName(field, value);
        return CadTexts.Format(value == "true" ? "Design.Stencil.Switch.On" : "Design.Stencil.Switch.Off", StencilFieldLabel(field));
    }

    private string StencilFieldLabel(string id)
    {
        id = StencilTemplateDefinition.BaseOf(id);
        // A label from the open settings panel is preferred over the resource lookup.
        if (_stcPanel != null && _stcPanel.Fields.TryGetValue(id, out TemplateSettingsFieldViewModel field))
            return field.Label;
        return StencilResolve(TemplateUiText.FieldKey(StencilSettingsPresentation.Definition.AutomationPrefix, id), StencilParameterResolver.Label(id));
    }

    internal static string StencilRoleName(string role) =>
        StencilResolve(StencilParameterResolver.ResourceKey("role." + role), StencilTemplateDefinition.RoleName(role));

    /// <summary>
    /// Tries three names in turn. The preset id is lowercased with "p0" rewritten to "f31-p0", so
    /// "P01" gives "Template.Preset.f31-p01.Name"; then the resource key is tried, then the
    /// definition's own name.
    /// </summary>
    private static string StencilPresetName(string presetId) =>
        StencilResolve(
            "Template.Preset." + presetId.ToLowerInvariant().Replace("p0", "f31-p0", StringComparison.Ordinal) + ".Name",
            StencilResolve(StencilParameterResolver.ResourceKey("preset." + presetId + ".name"), StencilTemplateDefinition.PresetName(presetId)));

    private static string StencilGraphicName(string key)
    {
        HandStampGraphicEntry graphic = StencilTemplateDefinition.Graphic(key);
        // An unknown graphic key is shown as is.
        if (graphic == null) return key;
        return StencilResolve(StencilParameterResolver.ResourceKey(graphic.NameKey), graphic.Name);
    }

    private static string StencilShapeName(string key) =>
        StencilResolve(StencilParameterResolver.ResourceKey("shape." + key), StencilTemplateDefinition.ParamShape(key)?.Name ?? key);

    private static string StencilLayerName(string key) =>
        StencilResolve(StencilParameterResolver.ResourceKey("lay." + key), StencilParameterResolver.Phrases.GetValueOrDefault("lay." + key, key));

    private static string StcMm(double value) => StencilParameterResolver.R(value, 2);

    private static string StcMm3(double value) => StencilParameterResolver.R(value, 3);

    /// <summary>
    /// Fewer than three sizes yields a dash; each size is shown with two decimals.
    /// </summary>
    private static string StcT3(IReadOnlyList<double> size) =>
        size.Count >= 3 ? $"{StcMm(size[0])} × {StcMm(size[1])} × {StcMm(size[2])} mm" : "—";

    private static string StcT2(IReadOnlyList<double> size) =>
        size.Count >= 2 ? StcMm(size[0]) + " × " + StcMm(size[1]) + " mm" : "—";

    /// <summary>
    /// Yields one text for every indexed pattern that matches the piece, lazily and possibly more
    /// than once. Arguments come from the named groups a0 to a(count-1), and a group that is
    /// missing or did not match becomes an empty string.
    /// </summary>
    private static IEnumerable<string> StencilPatternTexts(string piece)
    {
        foreach (var (pattern, key, count) in StencilPatternIndex.Value)
        {
            Match match = pattern.Match(piece);
            if (match == null || !match.Success) continue;
            object[] args = new object[count];
            for (int j = 0; j < count; j++)
            {
                Group group = match.Groups["a" + j.ToString(CultureInfo.InvariantCulture)];
                args[j] = group != null && group.Success ? StencilArgumentText(group.Value) : "";
            }
            string format = StencilResolve(key, StencilParameterResolver.ResourcePhrases[key]);
            string text;
            try
            {
                text = string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                // A format that does not fit its arguments skips this pattern instead of failing
                // the whole sequence.
                continue;
            }
            yield return text;
        }
    }

    private static string StencilPieceOrPlain(string piece)
    {
        // Full-width separators map to localized separators. Any other piece is tried as an
        // argument; if that fails, a piece with a non-zero StencilHanCount returns null, and
        // anything else is returned unchanged.
        switch (piece)
        {
            case "：":
                return StencilResolve("Design.Stencil.Arg.ColonSeparator", piece);
            case "；":
                return StencilResolve("Design.Stencil.Arg.ClauseSeparator", piece);
            case "，":
                return StencilResolve(StencilParameterResolver.ResourceKey("st.itemSep"), piece);
            default:
                string text = StencilArgument(piece);
                if (text != null) return text;
                if (StencilHanCount(piece) != 0) return null;
                return piece;
        }
    }
}
