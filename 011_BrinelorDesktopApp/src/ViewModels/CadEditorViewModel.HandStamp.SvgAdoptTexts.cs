/*
 * Builds the confirmation rows for adopting an imported SVG as a hand stamp's outer outline or
 * inner artwork, turns the result into template parameter changes, and commits them after
 * evaluating the model off the UI thread. The commit path snapshots the current values, derives
 * changes, evaluates, and retries while the values keep changing during the await; only then does
 * it record the source, serials, notes and content. The remaining methods map phrase keys, choice
 * values, names, statuses and evidence into localized text through TemplateUiText.Resolve, with
 * built-in phrases as the fallback. The text cache key combines line fonts, font availability and
 * a digest of saved outlines, which SetHandStampSavedOutlines recomputes while clearing that
 * cache.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Read by HandStampFieldIssueText to fetch the "pathHit" issue's short text; while it is null,
    /// path-hit messages use the plain message path.
    /// </summary>
    private HandStampEvaluation? _hstLastModel;
    private long _hstImportSerial;
    /// <summary>
    /// Set equal to _hstImportSerial when an import commits.
    /// </summary>
    private long _hstImportCommittedSerial;

    /// <summary>列出将保留与丢弃的要素，询问用户是否采纳。</summary>
    private async Task<bool> AskHandStampSvgAdoptAsync(string name, string role, CookieCutterSvgRoleResult result)
    {
        // Splits what the SVG reader kept from what it lost; each group becomes its own rows
        // below.
        var parts = HandStampParameterResolver.SvgDescribe(result.Read);
        var rows = new List<DeskPlateLine>
        {
            new(CadTexts["Design.HandStamp.Import.Adopt.Role"], CadTexts["Design.HandStamp.Import.Role." + role], "Design.HandStamp.Import.Adopt.Role")
        };
        // Art falls back to Scale when MillimetersPerUnit is null, while outer uses only
        // MillimetersPerUnit; a null or non-finite unit omits the row, e.g. art with no
        // mm-per-unit and Scale 0.25 shows 0.25 at up to four decimals.
        if ((role == "art" ? result.MillimetersPerUnit ?? result.Scale : result.MillimetersPerUnit) is { } unit
            && double.IsFinite(unit))
        {
            rows.Add(new(
                CadTexts["Design.HandStamp.Import.Adopt.Unit"],
                CadTexts.Format("Design.HandStamp.Import.Adopt.UnitValue", HandStampParameterResolver.R(unit, 4)),
                "Design.HandStamp.Import.Adopt.Unit"));
        }
        // Null for outer imports or when no line has a positive finite width, so the width row
        // appears only for art with measurable strokes.
        var widths = HandStampSvgWidthText(result);
        if (widths is not null)
        {
            rows.Add(new(CadTexts["Design.HandStamp.Import.Adopt.Width"], widths, "Design.HandStamp.Import.Adopt.Width"));
        }
        // The index suffix keeps each row's key unique, e.g. ".Keep.0", ".Keep.1".
        foreach (var (token, index) in parts.Keep.Select((token, index) => (token, index)))
        {
            rows.Add(new(
                CadTexts["Design.HandStamp.Import.Adopt.Keep"],
                CadTexts.Format("Design.HandStamp.Import.Adopt.Item", token.Key, HandStampArgumentText(token.Why)),
                "Design.HandStamp.Import.Adopt.Keep." + index));
        }
        // Dropped rows show the element instead of a key, with the same localized reason text as
        // kept rows.
        foreach (var (token, index) in parts.Lost.Select((token, index) => (token, index)))
        {
            rows.Add(new(
                CadTexts["Design.HandStamp.Import.Adopt.Drop"],
                CadTexts.Format("Design.HandStamp.Import.Adopt.Item", token.Element, HandStampArgumentText(token.Why)),
                "Design.HandStamp.Import.Adopt.Drop." + index));
        }
        // True only when the dialog returns "adopt"; cancelling or any other answer yields false.
        // The body reports how many elements were lost.
        return await AskHandStampAsync(
            CadTexts.Format("Design.HandStamp.Import.Adopt.Title", name),
            CadTexts.Format("Design.HandStamp.Import.Adopt.Body", CadTexts["Design.HandStamp.Import.Role." + role], result.Read.Loss.Count),
            "adopt",
            CadTexts["Design.HandStamp.Import.Adopt.Confirm"],
            [],
            rows,
            true,
            CadTexts["Design.HandStamp.Import.Adopt.Cancel"]) == "adopt";
    }

    /// <summary>宽度是 SVG 几何事实，不得随印刷常见下限被静默改写。</summary>
    private string? HandStampSvgWidthText(CookieCutterSvgRoleResult result)
    {
        // Zero, negative, NaN and infinite widths are excluded before the minimum is taken.
        var widths = result.Lines
            .Select(line => line.ScaledWidth)
            .Where(width => width > 0 && double.IsFinite(width))
            .ToList();
        if (result.Role == "outer" || widths.Count == 0) return null;
        var thinnest = widths.Min();
        // The threshold sits just under 0.6 so a width of exactly 0.6 with floating noise is not
        // flagged; e.g. a thinnest width of 0.45 gives the thin message with 0.6 as the reference,
        // while 0.6 gives the plain message.
        return thinnest < 0.5999999
            ? CadTexts.Format("Design.HandStamp.Import.WidthsThin", HandStampParameterResolver.R(thinnest, 3), HandStampParameterResolver.R(0.6, 1))
            : CadTexts.Format("Design.HandStamp.Import.Widths", HandStampParameterResolver.R(thinnest, 3));
    }

    /// <summary>
    /// Produces only the parameters an import touches, keyed ordinally; the caller layers them over
    /// the current values.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> HandStampSvgChanges(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        string role,
        string id,
        string name,
        CookieCutterSvgRoleResult result,
        CookieCutterSvgAdoption? adopt)
    {
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        if (role == "outer")
        {
            var current = HandStampParameterResolver.SvgOutline(before);
            // The keep flag carries over only when the existing outline points at the same
            // resource id and already had Keep set; a new resource always starts with keep false.
            var keep = current is not null && current.Resource == id && current.Keep;
            changes["o.src"] = new TemplateEnumValue("svg");
            changes["o.svg"] = new TemplateTextValue(CookieCutterSvgOutline.Create(id, name, result.OuterRings, keep, adopt, result.MillimetersPerUnit).Json);
            return changes;
        }

        // The same carry-over rule applies to the art reference.
        var reference = HandStampParameterResolver.SvgReference(before);
        var keepArt = reference is not null && reference.Resource == id && reference.Keep;
        // Earlier SVG items (namespace "svg:") are removed before the new ones are appended, so
        // re-importing replaces rather than duplicates; missing items count as an empty list.
        var items = (HandStampParameterResolver.Items(before) ?? [])
            .Where(item => !item.Namespace.StartsWith("svg:", StringComparison.Ordinal))
            .Concat(HandStampParameterResolver.SvgItems(result, id));
        // Importing art always switches the inner layer on.
        changes["i.on"] = new TemplateBooleanValue(true);
        changes["i.src"] = new TemplateEnumValue("svg");
        changes["i.items"] = new TemplateTextValue(HandStampParameterResolver.FormatItems(items));
        changes["i.svg"] = new TemplateTextValue(CookieCutterSvgReference.Create(
            id, name, keepArt, adopt, result.MillimetersPerUnit, result.Scale).Json);
        return changes;
    }

    private async Task CommitHandStampSvgImportAsync(
        string name,
        string role,
        string source,
        string id,
        CookieCutterSvgRoleResult result,
        CookieCutterSvgAdoption? adopt,
        Func<bool> owned,
        Action drop)
    {
        // SVG 导入可能包含较重的路径解析和几何计算，不能落在输入框按键刷新线程上。
        // 仅对当前模型的非触及快照重试，避免旧任务覆盖用户刚写下的新意图。
        HandStampEvaluation model;
        IReadOnlyDictionary<string, TemplateParameterValue> before;
        Dictionary<string, TemplateParameterValue> changes;
        // Each pass rereads the values, so changes are rebuilt on top of whatever the user typed
        // while the previous evaluation ran; the loop repeats until the canonical values match the
        // snapshot it started from.
        do
        {
            before = HandStampValues();
            changes = HandStampSvgChanges(before, role, id, name, result, adopt);
            // Inputs and device are captured on the calling thread before Task.Run, so the
            // background work reads no view-model state.
            var inputs = HandStampInputsSync(HandStampParameterResolver.Apply(before, changes));
            var device = HandStampCurrentDevice();
            model = await Task.Run(() => HandStampEvaluator.EvaluateCached(inputs, device));
            // When ownership has passed elsewhere, drop() releases this import and nothing is
            // written.
            if (!owned())
            {
                // 导入不再是当前状态时，不能保留另一段设置的几何与参数资源依赖。
                drop();
                return;
            }
        } while (HandStampParameterResolver.Canonical(HandStampValues()) != HandStampParameterResolver.Canonical(before));

        // 此处再次持有 UI 线程：证据、校验结果、文字轮廓与规范参数同一帧推进。
        AddHandStampSvgSource(source);
        // Marks this import serial as committed.
        _hstImportCommittedSerial = _hstImportSerial;
        // Pending import and adoption state is cleared only after a successful evaluation loop.
        _hstImport = null;
        _hstAdopt = null;
        // A pending model counts as valid, so an unfinished evaluation does not show the danger
        // notice.
        var valid = model.IsValid || model.Pending;
        var roleName = CadTexts["Design.HandStamp.Import.Role." + role];
        var dropped = result.Read.Loss.Count;
        var widthValues = HandStampSvgWidthText(result);
        // Width text is appended after the localized clause separator, or nothing when there is no
        // width text.
        var widths = widthValues is null ? "" : CadTexts["Design.HandStamp.Arg.ClauseSeparator"] + widthValues;
        // Kept as a delegate, so the message is formatted each time it is read rather than once
        // here.
        Func<string> text = !valid
            ? () => CadTexts.Format("Design.HandStamp.Import.Invalid", roleName, name) + widths
            : adopt is not null
                ? () => CadTexts.Format("Design.HandStamp.Import.Adopted", roleName, name, dropped) + widths
                : () => CadTexts.Format("Design.HandStamp.Import.Valid", roleName, name) + widths;
        _hstImportNote = (valid ? PpNoticeKind.Info : PpNoticeKind.Danger, text, role);
        _hstNote = text;
        // If writing the content fails, the transient note is cleared but the import note stays.
        if (!WriteHandStampContent(changes, "import"))
        {
            _hstNote = null;
        }
        RefreshHandStampImportState();
    }

    /// <summary>
    /// Part of the text cache key as "u" or "a", so toggling it invalidates cached text outlines.
    /// </summary>
    internal bool HandStampFontsUnavailable { get; set; }

    /// <summary>
    /// Every localized lookup here goes through this, with the resource text preferred over the
    /// fallback.
    /// </summary>
    private static string HandStampResolve(string key, string fallback)
    {
        return TemplateUiText.Resolve(key, fallback);
    }

    private static string HandStampPhraseText(string key, IReadOnlyList<string> args)
    {
        // Fallback is the built-in phrase for the key, or the key itself when no phrase exists.
        var template = HandStampResolve(
            HandStampParameterResolver.ResourceKey(key),
            HandStampParameterResolver.Phrases.TryGetValue(key, out var fallback) ? fallback : key);
        // With no arguments the template is returned as is, so any braces in it are never parsed.
        if (args.Count == 0) return template;
        try
        {
            // Each argument is localized first; a template whose placeholders don't fit the
            // arguments returns unformatted instead of throwing.
            return string.Format(CultureInfo.InvariantCulture, template, args.Select(HandStampArgumentText).ToArray());
        }
        catch (FormatException)
        {
            return template;
        }
    }

    internal static string HandStampRender(HandStampPhrase phrase)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        // The phrase supplies keys and the callback resolves each one using the same
        // resource-then-phrase order as HandStampPhraseText.
        return phrase.Render(key => HandStampResolve(
            HandStampParameterResolver.ResourceKey(key),
            HandStampParameterResolver.Phrases.TryGetValue(key, out var fallback) ? fallback : key));
    }

    internal static string HandStampChoiceName(string field, string value)
    {
        // Each field maps to its own phrase prefix, e.g. field "pol" with value "x" looks up
        // "pol.x" and falls back to "x"; unknown fields use the raw value.
        var fallback = field switch
        {
            "pol" => HandStampParameterResolver.Phrases.GetValueOrDefault("pol." + value, value),
            "o.src" => HandStampParameterResolver.Phrases.GetValueOrDefault("src." + value, value),
            "i.src" => HandStampParameterResolver.Phrases.GetValueOrDefault("isrc." + value, value),
            "t1.f" or "t2.f" => HandStampParameterResolver.Phrases.GetValueOrDefault("font." + value, value),
            "t1.al" or "t2.al" => HandStampParameterResolver.Phrases.GetValueOrDefault("align." + value, value),
            "pp.src" or "ob.src"
                => HandStampParameterResolver.Phrases.GetValueOrDefault("refsrc." + value, value),
            "out.pose" => HandStampTemplateDefinition.PoseName(value),
            "hst.mode" => HandStampTemplateDefinition.StructureName(value),
            _ => value
        };
        // A per-choice resource under the settings automation prefix overrides the fallback.
        return HandStampResolve(TemplateUiText.ChoiceKey(HandStampSettingsPresentation.Definition.AutomationPrefix, field, value), fallback);
    }

    private string HandStampSwitchName(string field, string value)
    {
        // Values "true" and "false" read as On/Off for the field's label; anything else is treated
        // as a choice value.
        return value is not ("true" or "false")
            ? HandStampChoiceName(field, value)
            : CadTexts.Format(value == "true" ? "Design.HandStamp.Switch.On" : "Design.HandStamp.Switch.Off", HandStampFieldLabel(field));
    }

    private string HandStampFieldLabel(string id)
    {
        // The id is reduced to its base before lookup; a label from the open panel wins over the
        // resource text.
        id = HandStampTemplateDefinition.BaseOf(id);
        return _hstPanel?.Fields.TryGetValue(id, out var item) == true
            ? item.Label
            : HandStampResolve(TemplateUiText.FieldKey(HandStampSettingsPresentation.Definition.AutomationPrefix, id), HandStampParameterResolver.Label(id));
    }

    internal static string HandStampRoleName(string role)
    {
        return HandStampResolve(HandStampParameterResolver.ResourceKey("role." + role), HandStampTemplateDefinition.RoleName(role));
    }

    internal static string HandStampRoleName(string role, bool split)
    {
        // Split naming applies to every role except "handle", which always uses its plain name.
        return (role != "handle") & split
            ? HandStampResolve(
                HandStampParameterResolver.ResourceKey("role." + role + ".split"),
                HandStampTemplateDefinition.RoleName(role, true))
            : HandStampRoleName(role);
    }

    internal static string HandStampRoleName(CadPartSetTemplateInstance instance, string role)
    {
        return HandStampRoleName(role, HandStampParameterResolver.Split(instance.Parameters));
    }

    private static string HandStampPresetName(string presetId)
    {
        // The first lookup lowercases the id and replaces every "p0" with "f30-p0", e.g. "P01"
        // becomes "Template.Preset.f30-p01.Name"; when that is missing, the preset resource key
        // and then the built-in name are used.
        return HandStampResolve(
            "Template.Preset." + presetId.ToLowerInvariant().Replace("p0", "f30-p0", StringComparison.Ordinal) + ".Name",
            HandStampResolve(HandStampParameterResolver.ResourceKey("preset." + presetId + ".name"), HandStampTemplateDefinition.PresetName(presetId)));
    }

    private static string HandStampGraphicName(string key)
    {
        var entry = HandStampTemplateDefinition.Graphic(key);
        // Unknown graphic keys are shown raw.
        return entry is null ? key : HandStampResolve(HandStampParameterResolver.ResourceKey(entry.NameKey), entry.Name);
    }

    private static string HandStampShapeName(string key)
    {
        return HandStampResolve(HandStampParameterResolver.ResourceKey("shape." + key), HandStampParameterResolver.ParamShapeName(key));
    }

    private static string HandStampLayerName(string key)
    {
        return HandStampResolve(HandStampParameterResolver.ResourceKey("lay." + key), HandStampParameterResolver.Phrases.GetValueOrDefault("lay." + key, key));
    }

    private static string HstMm(double value) => HandStampParameterResolver.R(value, 2);

    private static string HstMm3(double value) => HandStampParameterResolver.R(value, 3);

    /// <summary>
    /// Fewer than three values render as a dash; each value uses two decimals.
    /// </summary>
    private static string HstT3(IReadOnlyList<double> size) => size.Count >= 3 ? $"{HstMm(size[0])} × {HstMm(size[1])} × {HstMm(size[2])} mm" : "—";

    private static string HstT2(IReadOnlyList<double> size) => size.Count >= 2 ? $"{HstMm(size[0])} × {HstMm(size[1])} mm" : "—";

    // -------------------------- 操作牌 --------------------------

    /// <summary>将程序拼接的诊断参数映射为本地化文本；含未知片段时返回 null。</summary>
    internal static string? HandStampArgument(string piece)
    {
        // Null means the piece could not be fully localized; callers such as HandStampArgumentText
        // then show the raw text.
        if (string.IsNullOrEmpty(piece)) return null;
        // A whole-piece phrase match takes precedence over splitting.
        if (HandStampPhraseIndex.Value.TryGetValue(piece, out var phraseKey))
        {
            return HandStampResolve(phraseKey, piece);
        }
        // Separators are tried in order: clause, reading, list. Parts are looked up directly and
        // never split again, so a piece mixing separators succeeds only if one separator alone
        // yields all-known parts.
        foreach (var (separator, resourceKey) in new (string Separator, string ResourceKey)[]
        {
            ("；", "Design.HandStamp.Arg.ClauseSeparator"),
            (" · ", "Design.HandStamp.Arg.ReadingSeparator"),
            ("、", "Design.HandStamp.Arg.ListSeparator")
        })
        {
            if (!piece.Contains(separator, StringComparison.Ordinal)) continue;
            var parts = piece.Split(separator).Select(part => HandStampPhraseIndex.Value.TryGetValue(part, out var key)
                ? HandStampResolve(key, part)
                : null)
                .ToArray();
            // E.g. "A、B" with both parts known joins them with the localized list separator; one
            // unknown part moves on to the next separator.
            if (parts.All(part => part is not null)) return string.Join(HandStampResolve(resourceKey, separator), parts);
        }
        return null;
    }

    internal static string HandStampArgumentText(string piece) => HandStampArgument(piece) ?? piece;

    internal static string HandStampIssueText(HandStampIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // Issues whose phrase key is not in the table use their message text instead of the phrase
        // and arguments.
        return !HandStampParameterResolver.Phrases.ContainsKey(issue.PhraseKey)
            ? HandStampArgumentText(issue.Message)
            : HandStampPhraseText(issue.PhraseKey, issue.Args);
    }

    private static string HandStampIssueTextOf(string? code, string message)
    {
        // The code is not used; only the message is localized.
        return HandStampArgumentText(message);
    }

    private string HandStampFieldIssueText(string? code, string message)
    {
        // Geometry codes are localized by the panel when one exists, otherwise the message is
        // returned unchanged.
        if (code?.StartsWith("geometry:", StringComparison.Ordinal) == true)
        {
            return _hstPanel?.LocalizeIssue(code, message) ?? message;
        }
        // A path-hit issue prefers the non-empty short text recorded on the last model.
        return code == "E-HST-PATH-HIT"
            && _hstLastModel?.Issue("pathHit") is { ShortText: { Length: > 0 } locked }
            ? HandStampArgumentText(locked)
            : HandStampIssueTextOf(code, message);
    }

    internal static string HandStampStatusWord(HandStampStatus status, string key)
    {
        // An explicit non-empty word wins; otherwise the word comes from "st." plus the layer's
        // value, with "unknown" when the value is absent.
        return status.Word.TryGetValue(key, out var word) && word.Length > 0
            ? HandStampArgumentText(word)
            : HandStampResolve(
                HandStampParameterResolver.ResourceKey("st." + status.Value.GetValueOrDefault(key, "unknown")),
                status.WordOf(key));
    }

    internal static string HandStampStatusText(HandStampStatus status, string key)
    {
        var word = HandStampStatusWord(status, key);
        // The limit is shown only when its text is non-empty and the layer is neither off nor
        // unknown.
        var limit = status.Lim.TryGetValue(key, out var raw) && raw.Length > 0
            && status.Value.GetValueOrDefault(key) is not ("off" or "unknown");
        return limit ? UiTexts.Format("Design.HandStamp.Status.Lim", word, HandStampArgumentText(raw!)) : word;
    }

    internal static string HandStampStatusLine(
        HandStampStatus status,
        IReadOnlyList<string>? keys = null)
    {
        // Only layers the status has are listed, in the order of the given keys or the default
        // layer list.
        return string.Join(UiTexts["Design.HandStamp.Arg.ReadingSeparator"], (keys ?? HandStampParameterResolver.StatusLineLayers)
            .Where(status.Has)
            .Select(key => UiTexts.Format("Design.HandStamp.Status.Item", HandStampLayerName(key), HandStampStatusWord(status, key))));
    }

    internal static string HandStampStatusDetail(HandStampStatus status, string key)
    {
        // Without a non-empty reason the detail is just the status text.
        var why = status.Why.TryGetValue(key, out var text) && text.Length > 0
            ? HandStampArgumentText(text)
            : "";
        return why.Length <= 0 ? HandStampStatusText(status, key) : UiTexts.Format("Design.HandStamp.Status.Why", HandStampStatusText(status, key), why);
    }

    internal static string HandStampEvidenceText(HandStampEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // Resource key combines kind and state, e.g. "rec.<kind>.<state>".
        var label = HandStampResolve(
            HandStampParameterResolver.ResourceKey("rec." + evidence.Kind + "." + evidence.State),
            HandStampParameterResolver.RecordLabel(evidence, false));
        // Short form (full false) omits the reason entirely.
        var why = full ? HandStampParameterResolver.RecordWhy(evidence) : "";
        return why.Length <= 0 ? label : UiTexts.Format("Design.HandStamp.Evidence.LabelWhy", label, HandStampArgumentText(why));
    }

    private void SetHandStampSavedOutlines(IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        // Copied into a fresh ordinal dictionary, so later changes to the caller's dictionary
        // don't affect it.
        _hstSavedOutlines = outlines is null
            ? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal)
            : new Dictionary<string, TemplateTextOutline>(outlines, StringComparer.Ordinal);
        // "-" stands for no outlines; otherwise key:hash pairs sorted ordinally, so the same set
        // always gives the same digest.
        _hstSavedDigest = _hstSavedOutlines.Count == 0 ? "-" : string.Join(",", _hstSavedOutlines.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + ":" + CadTemplateInstance.Hash(p.Value)));
        // Cached text built against the old outlines is discarded under the same lock that guards
        // the cache.
        lock (_hstTextGate) { _hstTextCache.Clear(); }
    }

    private string HandStampTextKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Enabled lines contribute font:text and disabled ones "-"; e.g. with two lines, first on
        // with font F and text "AB", second off, fonts available and no saved outlines, the key is
        // "F:AB|-|a|-".
        return string.Join("|", HandStampTemplateDefinition.TextLines.Select(n => HandStampParameterResolver.LineOn(values, n)
            ? HandStampParameterResolver.LineFont(values, n) + ":" + HandStampParameterResolver.LineText(values, n)
            : "-"))
            + "|" + (HandStampFontsUnavailable ? "u" : "a")
            + "|" + _hstSavedDigest;
    }
}
