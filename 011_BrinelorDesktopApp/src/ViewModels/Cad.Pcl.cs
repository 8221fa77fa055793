/*
 * Turns Chinese plant-clip fragments, status layers and evidence records into UI text, and drives
 * the plant-clip viewing controls of the CAD editor. Translation runs from PlantClipArgumentCore
 * through fixed-fragment and condition keys, then bracket-aware splitting on "；" and "、", then
 * placeholder patterns, recursing through PlantClipArgument for each sub-piece. The viewing
 * setters act only while _pclEdit is set. Each one updates its backing field, raises property
 * changes, then refreshes the observation, panel, preview or viewport dimensions as needed.
 * PlantClipObservedInstance and PlantClipDisplayedModel supply the model that decides which view
 * modes a style allows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Ai;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantClip;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Fallback instance for PlantClipObservedInstance when no part set in the document carries the
    /// edited instance id.
    /// </summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? _pclResult;
    /// <summary>
    /// Region last picked in the viewport by SelectPlantClipRegion; PlantClipRegion exposes it only
    /// while editing.
    /// </summary>
    private string? _pclRegion;

    /// <summary>
    /// Returns null when nothing matches. A piece "A；B" becomes A'+separator+B' only if both halves
    /// translate; if one fails, the code falls through to the "、" split and then to pattern
    /// matching on the whole piece.
    /// </summary>
    private static string? PlantClipArgumentCore(string piece)
    {
        if (PlantClipFragmentKey(piece) is { } key)
        {
            return UiTexts[key];
        }

        // Clauses are split before names, so a clause holding a "、" list is split again inside its
        // own recursive call.
        if (PlantClipTopLevelSplit(piece, "；") is { Length: > 1 } clauses)
        {
            var parts = clauses.Select(PlantClipArgument).ToArray();
            if (parts.All(p => p is not null))
            {
                return string.Join(UiTexts["PlantClip.Arg.ClauseSeparator"], parts);
            }
        }

        if (PlantClipTopLevelSplit(piece, "、") is { Length: > 1 } names)
        {
            var parts = names.Select(PlantClipArgument).ToArray();
            if (parts.All(p => p is not null))
            {
                return string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], parts);
            }
        }

        // Last resort: the whole piece against the sub-phrase patterns, which may itself return
        // null.
        return PlantClipSubPhrase(piece);
    }

    // 只在括号外按分隔符切分；括号不配对时返回 null。
    private static string[]? PlantClipTopLevelSplit(string piece, string separator)
    {
        // Both half-width and full-width parentheses count toward depth and may be mixed. For
        // example, "a、(b、c)、d" with "、" gives ["a", "(b、c)", "d"], while "a)" returns null at once
        // because depth drops below zero.
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < piece.Length; i++)
        {
            var ch = piece[i];
            if (ch is '(' or '（')
            {
                depth++;
            }
            else if (ch is ')' or '）')
            {
                if (--depth < 0)
                {
                    return null;
                }
            }
            else if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
            {
                parts.Add(piece[start..i]);
                start = i + separator.Length;
                // Skips the rest of a multi-character separator so that its characters are not
                // scanned again.
                i += separator.Length - 1;
            }
        }

        if (depth != 0)
        {
            return null;
        }

        // The final segment is always added, so a trailing separator leaves an empty last part. A
        // piece with no separator yields a one-element array, which callers reject through their
        // Length > 1 checks.
        parts.Add(piece[start..]);
        return parts.ToArray();
    }

    /// <summary>
    /// Falls back to the raw piece, so callers always get displayable text even when no translation
    /// exists.
    /// </summary>
    private static string PlantClipArgumentText(string piece) => PlantClipArgument(piece) ?? piece;

    private static bool IsPlantClipFragment(string key) => key.Length > 0 && char.IsLower(key[0]);

    internal static string PlantClipConditionKey(string key) => "PlantClip.Evidence.Cond." + key;

    /// <summary>
    /// Group names missing from PlantClipConditionGroups map to the "use" group key instead of
    /// producing an unknown key.
    /// </summary>
    internal static string PlantClipConditionGroupKey(string group) =>
        "PlantClip.Evidence.Group." + (PlantClipConditionGroups.TryGetValue(group, out var name) ? name : "use");

    /// <summary>
    /// Lookup order: the fixed-fragment table (mapped through PlantClipArgKey), then a record
    /// condition whose second item equals the piece (keyed by its first item), then the piece
    /// itself as a condition group name.
    /// </summary>
    private static string? PlantClipFragmentKey(string piece)
    {
        if (PlantClipFixedFragments.Value.TryGetValue(piece, out var fragment))
        {
            return PlantClipArgKey(fragment);
        }

        var condition = PlantClipTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Item2 == piece).Item1;
        if (condition is not null)
        {
            return PlantClipConditionKey(condition);
        }

        if (PlantClipConditionGroups.ContainsKey(piece))
        {
            return PlantClipConditionGroupKey(piece);
        }

        return null;
    }

    // 按词条模式串匹配子句：全部占位都能译出（或不含汉字）时直接采用，否则记下第一个匹配作为后备。
    private static string? PlantClipSubPhrase(string piece)
    {
        string? fallback = null;
        foreach (var (key, pattern) in PlantClipSubPhrases.Value)
        {
            // Each pattern becomes an anchored regex, built once per pattern and cached.
            // Single-digit placeholders are replaced by lazy captures and the literal text is
            // escaped, so "{0}的{1}" becomes ^(.+?)的(.+?)$. A 200 ms timeout guards each match, and
            // a timed-out entry is simply skipped.
            var regex = PlantClipPhrasePatterns.GetOrAdd(pattern, p => new Regex(
                "^" + string.Join("(.+?)", Regex.Split(p, @"\{\d\}").Select(Regex.Escape)) + "$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200)));

            Match match;
            try
            {
                match = regex.Match(piece);
            }
            catch (RegexMatchTimeoutException)
            {
                continue;
            }

            if (!match.Success)
            {
                continue;
            }

            // Captures come in order of appearance, and each is translated recursively through
            // PlantClipArgument.
            var captures = match.Groups.Cast<Group>().Skip(1)
                .Select(g => (Text: g.Value, Localized: PlantClipArgument(g.Value)))
                .ToArray();
            // Placeholder numbers are listed in order of appearance, so capture i fills slot
            // slots[i]. With "{1}到{0}", slots is [1, 0], and the first capture lands in args[1].
            var slots = Regex.Matches(pattern, @"\{(\d)\}")
                .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
                .ToArray();
            // The array is sized to the highest placeholder number plus one, so a pattern using
            // only {2} still gets three slots.
            var args = new object?[slots.Length == 0 ? 0 : slots.Max() + 1];
            for (var i = 0; i < slots.Length && i < captures.Length; i++)
            {
                // If a placeholder repeats, the first capture wins; an untranslated capture keeps
                // its raw text.
                args[slots[i]] ??= captures[i].Localized ?? captures[i].Text;
            }

            for (var i = 0; i < args.Length; i++)
            {
                // Placeholder numbers the pattern never uses are filled with empty strings, so
                // Format never sees null.
                args[i] ??= "";
            }

            var text = UiTexts.Format(PlantClipArgKey(key), args);
            // A result is taken at once only if every capture was translated or fails
            // PlantClipHan. Otherwise the first such text is kept as a fallback while later
            // entries still get a chance at a full translation.
            if (captures.All(c => c.Localized is not null || !PlantClipHan.IsMatch(c.Text)))
            {
                return text;
            }

            fallback ??= text;
        }

        return fallback;
    }

    private string PlantClipIssueText(string code, string message)
    {
        // Uses the panel's own LocalizeArgument when a panel exists; otherwise it uses the static
        // translation with raw-text fallback.
        Func<string, string> localize = _pclPanel is { } panel ? panel.LocalizeArgument : PlantClipArgumentText;
        return TemplateSharedText.Resolve(code, message, localize);
    }

    private string PlantClipIssueHead(string code, string message)
    {
        var text = PlantClipIssueText(code, message);
        // Cuts at the first full-width colon, ASCII colon or full stop. "X：Y" gives "X". A mark at
        // index 0, or no mark at all, keeps the whole text.
        var cut = text.IndexOfAny(new[] { '：', ':', '。' });
        return cut <= 0 ? text : text[..cut];
    }

    /// <summary>
    /// Builds one reading-separated line: phase, body offset, closure offset only when the model
    /// has a closure, strap on/off, then state. Returns "" when the pose has no phase.
    /// </summary>
    private static string PlantClipPathLabel(PlantClipModel model, int progress)
    {
        var pose = model.PathPose(progress);
        if (pose.Phase.Length == 0)
        {
            return "";
        }

        var separator = UiTexts["PlantClip.Arg.ReadingSeparator"];
        // The is-pattern binds only to Phase, so this reads Style == "S03" and Phase in the listed
        // set. Under S03, "bodyIn" becomes "bodyIn1" and selects the key
        // PlantClip.Arg.phase.bodyIn1.
        var phase = model.Style == "S03" && pose.Phase is "open" or "bodyIn" or "hold1" or "strap" or "unstrap" or "bodyOut"
            ? pose.Phase + "1"
            : pose.Phase;
        var parts = new List<string> { UiTexts[PlantClipArgKey("phase." + phase)] };
        parts.Add(UiTexts.Format("PlantClip.Path.Offset", PlantClipRoleName("body", model.Style), PcMm(pose.Body)));
        if (model.HasClosure)
        {
            parts.Add(UiTexts.Format("PlantClip.Path.Offset", PlantClipRoleName("closure", model.Style), PcMm(pose.Closure)));
        }

        parts.Add(UiTexts["PlantClip.Path.Strap." + (pose.Strap ? "on" : "off")]);
        parts.Add(UiTexts["PlantClip.Path.At." + pose.State]);
        return string.Join(separator, parts);
    }

    /// <summary>
    /// An explicit layer word wins and is translated. Next comes the special partial-path key, and
    /// only then the generic per-state key.
    /// </summary>
    internal static string PlantClipStatusWord(PlantClipStatus status, string key)
    {
        var layer = status[key];
        if (layer.Word.Length > 0)
        {
            return PlantClipArgumentText(layer.Word);
        }

        if (key == "path" && layer.State == "partial")
        {
            return UiTexts["PlantClip.Status.Value.pathPartial"];
        }

        return UiTexts["PlantClip.Status.Value." + layer.State];
    }

    internal static string PlantClipStatusText(PlantClipStatus status, string key)
    {
        var layer = status[key];
        var word = PlantClipStatusWord(status, key);
        // A non-empty limit is wrapped with the word through the PlantClip.Status.Lim format.
        return layer.Lim.Length <= 0 ? word : UiTexts.Format("PlantClip.Status.Lim", word, PlantClipArgumentText(layer.Lim));
    }

    /// <summary>
    /// Defaults to PlantClipStatus.LineKeys. It skips keys the status lacks, and also "close" when
    /// its state is "na".
    /// </summary>
    internal static string PlantClipStatusLine(PlantClipStatus status, IReadOnlyList<string>? keys = null) =>
        string.Join(UiTexts["PlantClip.Arg.ReadingSeparator"], (keys ?? PlantClipStatus.LineKeys)
            .Where(k => status.Has(k) && !(k == "close" && status[k].State == "na"))
            .Select(k => UiTexts.Format("PlantClip.Status.Item", UiTexts["PlantClip.Arg.layer." + k], PlantClipStatusText(status, k))));

    internal static string PlantClipStatusDetail(PlantClipStatus status, string key)
    {
        var layer = status[key];
        var why = layer.Why.Length > 0 ? PlantClipArgumentText(layer.Why) : "";
        var word = PlantClipStatusWord(status, key);
        // Drops a leading "word：" or "word:" from the reason so the word is not shown twice. With
        // word "Partial", the reason "Partial: no strap" becomes "no strap".
        foreach (var colon in new[] { "：", ":" })
        {
            if (why.StartsWith(word + colon, StringComparison.Ordinal))
            {
                why = why[(word.Length + colon.Length)..].TrimStart();
                break;
            }
        }

        // With no reason left after stripping, this gives the same result as PlantClipStatusText.
        return why.Length <= 0
            ? PlantClipStatusText(status, key)
            : UiTexts.Format("PlantClip.Status.Why", PlantClipStatusText(status, key), why);
    }

    internal static string PlantClipEvidenceText(PlantClipEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var label = UiTexts["PlantClip.Record." + evidence.Kind + "." + evidence.State];
        var why = PlantClipEvidenceWhy(evidence);
        // When full is false, or the reason is empty, only the kind/state label is returned.
        return !full || why.Length <= 0 ? label : UiTexts.Format("PlantClip.Evidence.LabelWhy", label, why);
    }

    internal static string PlantClipEvidenceWhy(PlantClipEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var nameSeparator = UiTexts["StorageLabel.Rules.NameSeparator"];
        var changes = new List<string>();
        // Changes are grouped by condition group, and each group lists key from→to pairs. Groups
        // and clauses use different separators, so the nesting stays readable.
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
        {
            changes.Add(UiTexts.Format("PlantClip.Evidence.GroupChange",
                UiTexts[PlantClipConditionGroupKey(group.Key)],
                string.Join(nameSeparator, group.Select(c => UiTexts.Format("PlantClip.Evidence.Change",
                    UiTexts[PlantClipConditionKey(c.Key)],
                    PlantClipEvidenceShow(c.Key, c.From),
                    PlantClipEvidenceShow(c.Key, c.To))))));
        }

        var clauses = new List<string>();
        if (changes.Count > 0)
        {
            clauses.Add(UiTexts.Format("PlantClip.Evidence.Changes", string.Join(UiTexts["PlantClip.Arg.ClauseSeparator"], changes)));
        }

        if (evidence.Missing.Count > 0)
        {
            clauses.Add(UiTexts.Format("PlantClip.Evidence.Missing",
                string.Join(nameSeparator, evidence.Missing.Select(m => UiTexts[PlantClipConditionKey(m.Item1)]))));
        }

        if (evidence.Broken.Length > 0)
        {
            clauses.Add(PlantClipArgumentText(evidence.Broken));
        }

        // Applies only to "ck" evidence in the record, stale or incomplete states whose CheckRule
        // is not 1. A null CheckRule yields the "missing" wording, and any other value is shown
        // next to the expected 1.
        if (evidence.Kind == "ck" && evidence.State is "record" or "stale" or "incomplete" && evidence.CheckRule != 1)
        {
            clauses.Add(evidence.CheckRule is { } rule
                ? UiTexts.Format("PlantClip.Evidence.CheckRule", rule, 1)
                : UiTexts.Format("PlantClip.Evidence.CheckRuleMissing", 1));
        }

        return string.Join(UiTexts["PlantClip.Arg.ClauseSeparator"], clauses);
    }

    /// <summary>
    /// The order of checks matters. A null token means not saved. Then come the "#na", "#unk" and
    /// "#raw:" markers, geometry truncation, booleans, numeric formatting and choice names, and the
    /// raw token comes last.
    /// </summary>
    private static string PlantClipEvidenceShow(string key, string? token)
    {
        if (token is null)
        {
            return UiTexts["PlantClip.Arg.ev.notSaved"];
        }

        if (token == "#na")
        {
            return UiTexts["PlantClip.Arg.ev.na"];
        }

        if (token == "#unk")
        {
            // An unknown value is worded by key family: geo. and x. keys share one text, while
            // r.Dg and t.La have their own.
            return UiTexts[key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal)
                ? "PlantClip.Arg.ev.noGeo"
                : key switch
                {
                    "r.Dg" => "PlantClip.Arg.ev.dgEmpty",
                    "t.La" => "PlantClip.Arg.ev.laEmpty",
                    _ => "PlantClip.Arg.ev.unk",
                }];
        }

        if (token.StartsWith("#raw:", StringComparison.Ordinal))
        {
            return UiTexts.Format("PlantClip.Arg.ev.raw", token["#raw:".Length..]);
        }

        if (key.StartsWith("geo.", StringComparison.Ordinal) || key == "x.ob")
        {
            // Geometry keys and x.ob show at most their first eight characters, so "0123456789ab"
            // displays as "01234567".
            return token.Length <= 8 ? token : token[..8];
        }

        if (token == "true")
        {
            return UiTexts["PlantClip.Arg.ev.yes"];
        }

        if (token == "false")
        {
            return UiTexts["PlantClip.Arg.ev.no"];
        }

        if (PlantClipTemplateDefinition.IsNumber(key) || key is "x.Dc" or "x.Dp")
        {
            return PlantClipParameterResolver.RecordShow(key, token);
        }

        // Style shows its code followed by the choice name; the listed choice keys show only the
        // name.
        return key switch
        {
            "style" => token + " " + PlantClipChoiceName("style", token),
            "m.src" or "r.src" or "k.src" or "k.cap" or "t.src" or "t.ord" or "r.nn" or "t.pm"
                or "o.pb" or "o.pc" or "pr.mat" or "as.mat" or "ev.mat" => PlantClipChoiceName(key, token),
            _ => token,
        };
    }

    // 植夹器模板的观察控件（视图/层/进度/截面）：草稿与保存后的实例都有模型，可读可用。
    public static IReadOnlyList<string> PlantClipViewModes { get; } = ["assembly", "guide", "plant", "stake", "strap", "path", "body", "closure", "explode", "section"];
    /// <summary>
    /// Without an edit in progress, the controls report fixed defaults: assembly view, reference
    /// level 2 shown, opaque, and no region.
    /// </summary>
    public string PlantClipViewMode => _pclEdit is null ? "assembly" : _pclViewMode;
    public int PlantClipProgress => _pclProgress;
    public int PlantClipReferenceLevel => _pclEdit is null ? 2 : _pclReference;
    public bool IsPlantClipReferenceShown => _pclEdit is null || _pclReference > 0;
    public bool IsPlantClipTranslucent => _pclEdit is not null && _pclTranslucent;
    public string? PlantClipSection => _pclSection;
    public string? PlantClipRegion => _pclEdit is null ? null : _pclRegion;

    // S03 没有本体/闭合件/爆炸视图。
    private static bool PlantClipViewAvailable(string mode, string style) =>
        style != "S03" || mode is not ("body" or "closure" or "explode");

    private TorviNia.Core.Templates.CadPartSetTemplateInstance? PlantClipObservedInstance(CadDocument document)
    {
        if (_pclEdit is null)
        {
            return null;
        }

        // Prefers the live part set whose InstanceId matches the edit and falls back to
        // _pclResult; returns null when not editing.
        return CadDesignSession.LocatePartSets(document).FirstOrDefault(x => x.Instance.InstanceId == _pclEdit.InstanceId)?.Instance
            ?? _pclResult;
    }

    private PlantClipModel? PlantClipDisplayedModel(TorviNia.Core.Templates.CadPartSetTemplateInstance? instance)
    {
        // A diagnostic model takes precedence over the model read back from a saved instance.
        return _pclDiagnostic?.Model ?? (instance is null ? null : PlantClipSavedModel(instance));
    }

    public void SetPlantClipViewMode(string mode)
    {
        // Ignored when not editing, when the mode is unchanged, or when the mode is not in
        // PlantClipViewModes.
        if (_pclEdit is null || _pclViewMode == mode || !PlantClipViewModes.Contains(mode))
        {
            return;
        }

        var model = PlantClipDisplayedModel(PlantClipObservedInstance(_session.PreviewDocument));
        // Style limits apply only when a model is available; with no model, any listed mode is
        // accepted.
        if (model is not null && !PlantClipViewAvailable(mode, model.Style))
        {
            return;
        }

        if (mode == "path")
        {
            // Entering path view always restarts the motion at progress 0.
            _pclProgress = 0;
        }

        _pclViewMode = mode;
        OnPropertyChanged(nameof(PlantClipViewMode));
        OnPropertyChanged(nameof(PlantClipProgress));
        RefreshPlantClipObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetPlantClipProgress(int progress)
    {
        if (_pclEdit is null)
        {
            return;
        }

        // Progress is clamped, so 150 becomes 100 and -5 becomes 0. Setting progress also forces
        // path view, and the call is a no-op only when path view already shows that value.
        var clamped = Math.Clamp(progress, 0, 100);
        if (_pclViewMode == "path" && _pclProgress == clamped)
        {
            return;
        }

        _pclProgress = clamped;
        _pclViewMode = "path";
        OnPropertyChanged(nameof(PlantClipProgress));
        OnPropertyChanged(nameof(PlantClipViewMode));
        RefreshPlantClipObservation();
        RefreshPlantClipPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetPlantClipSection(string section)
    {
        if (_pclEdit is null || section is not ("band" or "full" or "axial"))
        {
            return;
        }

        // The change is computed before assignment, because selecting a section always switches
        // the view to "section" even when the section itself is unchanged.
        var changed = _pclSection != section || _pclViewMode != "section";
        _pclSection = section;
        _pclViewMode = "section";
        if (!changed)
        {
            return;
        }

        OnPropertyChanged(nameof(PlantClipSection));
        OnPropertyChanged(nameof(PlantClipViewMode));
        RefreshPlantClipObservation();
        RefreshPlantClipPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CyclePlantClipReference()
    {
        if (_pclEdit is null)
        {
            return;
        }

        // Cycles 2→1→0→2, and any other value resets to 2. This only redraws the observation and
        // dimensions and does not schedule a preview refresh.
        _pclReference = _pclReference switch { 2 => 1, 1 => 0, _ => 2 };
        OnPropertyChanged(nameof(PlantClipReferenceLevel));
        OnPropertyChanged(nameof(IsPlantClipReferenceShown));
        RefreshPlantClipObservation();
        RefreshViewportDimensions();
    }

    public void SetPlantClipTranslucent(bool on)
    {
        if (_pclEdit is null || _pclTranslucent == on)
        {
            return;
        }

        _pclTranslucent = on;
        OnPropertyChanged(nameof(IsPlantClipTranslucent));
        RefreshPlantClipObservation();
        SchedulePreviewRefresh(true);
    }

    private static (string Tab, string Group)? PlantClipRegionGroup(string region)
    {
        // Unknown regions give null, which makes SelectPlantClipRegion do nothing.
        return region switch
        {
            "cavity" or "saddle" => ("shape", "main"),
            "bridge" or "ear" or "seat" => ("shape", "body"),
            "closure" => ("shape", "close"),
            "slot" => ("shape", "slot"),
            "plant" => ("mount", "plant"),
            "stake" => ("mount", "stake"),
            "strap" => ("mount", "strap"),
            _ => null,
        };
    }

    /// <summary>
    /// The region list follows the style: S02 has a bridge, S03 has a saddle, slot and seat, and
    /// every other style uses cavity and ear.
    /// </summary>
    private static IReadOnlyList<string> PlantClipRegions(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values) =>
        PlantClipParameterResolver.Style(values) switch
        {
            "S02" => ["cavity", "bridge", "closure", "plant", "stake", "strap"],
            "S03" => ["saddle", "slot", "seat", "plant", "stake", "strap"],
            _ => ["cavity", "ear", "closure", "plant", "stake", "strap"],
        };

    // 图形取器件：把视口选取同步到设置面板的位置；已在该页时不重设选中页。
    public void SelectPlantClipRegion(string region)
    {
        // Needs an active edit, a panel and a region with a known tab/group placement.
        if (_pclEdit is null || _pclPanel is not { } panel || PlantClipRegionGroup(region) is not { } place)
        {
            return;
        }

        _pclRegion = region;
        OnPropertyChanged(nameof(PlantClipRegion));

        // Visible tabs are searched first, and all tabs only when none are visible.
        var tabs = panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs;
        var tab = tabs.FirstOrDefault(t => t.Id == place.Tab);
        if (tab is not null && !ReferenceEquals(panel.SelectedTab, tab))
        {
            panel.SelectedTab = tab;
        }

        // The group is looked up in whichever tab is selected, so if the target tab was not found,
        // the current tab is searched instead.
        var group = panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == place.Group);
        if (group is not null)
        {
            group.IsExpanded = true;
            if (group.BlockId is { } block)
            {
                panel.RevealBlock(block);
            }
        }

        RefreshPlantClipPanel();
        RefreshViewportDimensions();
        // The status is passed as a lambda over CadTexts rather than as finished text, so the
        // panel produces the string itself.
        panel.SetLocalizedStatus(() => CadTexts.Format("PlantClip.Host.RegionPicked", CadTexts["PlantClip.Region." + region]));
    }

    // 参数令牌的词条键：PlantClip.Arg.<token>（如 PlantClip.Arg.open）；路径状态末词为
    // PlantClip.Arg.phase.<token>（如 PlantClip.Arg.phase.bodyIn）。
    internal static string PlantClipArgKey(string fragment) => "PlantClip.Arg." + fragment;
}
