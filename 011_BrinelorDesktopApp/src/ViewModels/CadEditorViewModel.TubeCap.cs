/*
 * Builds the preview drawings for a tube cap or plug and turns its status and evidence text into
 * the current UI language. Each figure method builds polygon sets with the planar geometry helpers
 * and passes them to TcFigure. TcFigure places a main shape and an accent shape on one shared
 * origin so the two overlay exactly. The text half centres on TubeCapArgument, which takes a
 * Chinese-context fragment and tries, in a fixed order, a whole-fragment key, clause and name-list
 * splits, an "old → new" change and placeholder templates. It returns null when it cannot
 * translate, and TubeCapArgumentText then falls back to the raw fragment.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using Avalonia.Media;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Holds the accent geometry from the most recent TubeCapTrialFigure call; it is written only
    /// there.
    /// </summary>
    private Avalonia.Media.Geometry trialAccentOut;

    /// <summary>
    /// Main and accent take one shared origin from the bounds of both inputs combined, so accent
    /// marks line up with the main outline. The pad is the larger side divided by 60, never below
    /// 1: a 120×30 box gets a pad of 2, and a 30×10 box gets 1. The origin takes Top plus the pad
    /// but Left minus it. When there are no marks, the accent is built from an empty set.
    /// </summary>
    private static Avalonia.Media.Geometry TcFigure(
        Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Avalonia.Media.Geometry accent)
    {
        var bounds = NameplatePlanarGeometry.Bounds(
            main.Concat(marks));
        var pad = Math.Max(1, Math.Max(bounds.Width, bounds.Height) / 60);
        var left = bounds.Left - pad;
        var top = bounds.Top + pad;
        accent = FigureGeometry(
            marks.Count > 0 ? NameplatePlanarGeometry.Union(marks) : [], left, top);
        return FigureGeometry(main, left, top);
    }

    /// <summary>
    /// Turns a profile's cleaned polygon into Vector2 points via TcV for the Boolean operations.
    /// </summary>
    private static Vector2[] TcRing(TubeCapProfile profile)
        => profile.CleanPolygon(192, 16).Select(q => TcV(q.X, q.Y)).ToArray();

    /// <summary>两面图的实线壁：外缘与内缘之差。</summary>
    private static Vector2[][] TcOutline(Vector2[] ring, double width)
        => NameplatePlanarGeometry.Difference(
            [ring], NameplatePlanarGeometry.Offset([ring], -width));

    /// <summary>封塞件的剖面：帽 = 外套减内腔；堵头 = 端板与插入段减空心。
    /// 启用管子时两侧画出管壁标记。</summary>
    private static Avalonia.Media.Geometry TubeCapSectionFigure(
        TubeCapModel model, out Avalonia.Media.Geometry accent)
    {
        // Profile H values are used as half-widths, so each rectangle is centred on x = 0. The y
        // axis runs from -L (open end) up through 0 to Tb (closed face).
        var fit = model.Fit;
        Vector2[][] main;
        if (model.Cap)
        {
            // The cavity starts at -L - 1, one unit past the bottom edge. This makes the opening
            // cut cleanly through the cap's lower edge instead of leaving a zero-width sliver.
            main = NameplatePlanarGeometry.Difference(
                [TcRect(-model.Outer.H, -model.L, model.Outer.H, model.Tb)],
                [TcRect(-fit.H, -model.L - 1, fit.H, 0)]);
        }
        else
        {
            // The insert reaches y = 0.01, overlapping the plate slightly so the union merges into
            // one outline with no seam at y = 0.
            main = NameplatePlanarGeometry.Difference(
                NameplatePlanarGeometry.Union([
                    TcRect(-model.Plate.H, 0, model.Plate.H, model.Tb),
                    TcRect(-fit.H, -model.L, fit.H, 0.01)]),
                [TcRect(-model.Void.H, -model.L - 1, model.Void.H, 0)]);
        }

        var marks = new List<Vector2[]>();
        // Tube wall marks are drawn only when the tube is enabled and has both outer and inner
        // profiles. They extend below the part by max(4, L/4): L = 20 gives ty = -25, and L = 8
        // gives ty = -12.
        if (model.Tube is { Use: true, Out: { } tubeOut, In: { } tubeIn })
        {
            var ty = -model.L - Math.Max(4, model.L * 0.25);
            marks.Add(TcRect(-tubeOut.H, ty, -tubeIn.H, 0));
            marks.Add(TcRect(tubeIn.H, ty, tubeOut.H, 0));
        }
        return TcFigure(main, marks, out accent);
    }

    /// <summary>横剖：帽 = 外套 − 配合轮廓、塞 = 配合轮廓 − 空心；管内外缘作标记线。</summary>
    private static Avalonia.Media.Geometry TubeCapCrossFigure(
        TubeCapModel model, out Avalonia.Media.Geometry accent)
    {
        var main = model.Cap
            ? NameplatePlanarGeometry.Difference(
                [TcRing(model.Outer)], [TcRing(model.Fit)])
            : NameplatePlanarGeometry.Difference(
                [TcRing(model.Fit)], [TcRing(model.Void)]);
        var marks = new List<Vector2[]>();
        // The outline stroke width scales with the fit size (Fit.H / 60), but never drops below
        // Stencil2DBridgeWidthStep.
        var s = Math.Max(Stencil2DBridgeWidthStep, model.Fit.H / 60);
        // Unlike the section view, these tube outlines depend only on the profiles being present,
        // not on Tube.Use.
        if (model.Tube.Out is { } o) marks.AddRange(TcOutline(TcRing(o), s));
        if (model.Tube.In is { } j) marks.AddRange(TcOutline(TcRing(j), s));
        return TcFigure(main, marks, out accent);
    }

    /// <summary>座面图：主图为管壁环（无管时用座面本身），座面外缘作标记线。</summary>
    private static Avalonia.Media.Geometry TubeCapSeatFigure(
        TubeCapModel model, out Avalonia.Media.Geometry accent)
    {
        var surface = model.Seat.Surface;
        var marks = new List<Vector2[]>();

        // Takes the tube wall ring when both tube profiles exist, otherwise the seat surface
        // itself, otherwise nothing.
        Vector2[][] main = model.Tube is { Out: { } to, In: { } tj }
            ? NameplatePlanarGeometry.Difference([TcRing(to)], [TcRing(tj)])
            : surface != null
                ? [TcRing(surface)]
                : Array.Empty<Vector2[]>();
        if (surface != null)
        {
            marks.AddRange(TcOutline(TcRing(surface), Math.Max(Stencil2DBridgeWidthStep, surface.H / 50)));
        }
        // An empty result, from no profiles or from a difference that removes everything, is
        // replaced by a 2×2 square at the origin. This keeps TcFigure working with real bounds.
        if (main.Length == 0)
        {
            main = [TcRect(-1, -1, 1, 1)];
        }
        return TcFigure(main, marks, out accent);
    }

    /// <summary>
    /// The part is drawn at the trial lengths lt and tt instead of the model's own L and Tb. The
    /// accent is also stored in trialAccentOut.
    /// </summary>
    private Avalonia.Media.Geometry TubeCapTrialFigure(
        TubeCapModel model, double lt, double tt, out Avalonia.Media.Geometry accent)
    {
        var fit = model.Fit;
        Vector2[][] main;
        var marks = new List<Vector2[]>();
        if (model.Cap)
        {
            var outer = model.Outer;
            // In this view the cap's cavity runs from -lt - 1 to 1, so it cuts through both ends
            // and leaves only the two side walls. The mark is a thin bar at the outer edge, with a
            // height of min(tt, lt).
            main = NameplatePlanarGeometry.Difference(
                [TcRect(-outer.H, -lt, outer.H, 0)],
                [TcRect(-fit.H, -lt - 1, fit.H, 1)]);
            marks.Add(TcRect(outer.H - 0.3, -Math.Min(tt, lt), outer.H + 3, 0));
        }
        else
        {
            var plate = model.Plate;
            main = NameplatePlanarGeometry.Difference(
                NameplatePlanarGeometry.Union([
                    TcRect(-plate.H, 0, plate.H, tt),
                    TcRect(-fit.H, -lt, fit.H, 0.01)]),
                [TcRect(-model.Void.H, -lt - 1, model.Void.H, 0)]);
            // For a plug, the mark sits just outside the plate edge and spans the plate thickness
            // tt.
            marks.Add(TcRect(plate.H - 0.3, 0, plate.H + 3, tt));
        }
        var figure = TcFigure(main, marks, out accent);
        trialAccentOut = accent;
        return figure;
    }

    /// <summary>路径三态条：打穿 / 可能打穿 / 打不穿，另标出断点。</summary>
    private static Avalonia.Media.Geometry TubeCapPathFigure(
        TubeCapPath path, out Avalonia.Media.Geometry accent)
    {
        // Samples progress 0 to 100 inclusive, giving 101 columns. Each column is 0.8 wide,
        // leaving a 0.2 gap between neighbours. Hit columns go to the accent and miss columns to
        // the main figure.
        var miss = new List<Vector2[]>();
        var hit = new List<Vector2[]>();
        for (var i = 0; i <= 100; i++)
        {
            var state = TubeCapParameterResolver.PathStateAt(path, i);
            if (state == "hit")
            {
                hit.Add(TcRect(i, 0, i + 0.8, 6));
            }
            else if (state == "maybe")
            {
                // A "maybe" column is split in two, with its lower half (0–3) accented and its
                // upper half (3–6) plain.
                hit.Add(TcRect(i, 0, i + 0.8, 3));
                miss.Add(TcRect(i, 3, i + 0.8, 6));
            }
            else
            {
                miss.Add(TcRect(i, 0, i + 0.8, 6));
            }
        }
        foreach (var b in path.Breaks)
        {
            // Each break becomes a 0.24-wide tick below the bar, from y = -1.6 to -0.4, and is
            // drawn with the accent.
            hit.Add(TcRect(b - 0.12, -1.6, b + 0.12, -0.4));
        }
        return TcFigure(miss.ToArray(), hit, out accent);
    }

    internal static string TubeCapChoiceName(string field, string value)
    {
        // The choice key is built from the template's automation prefix, the field and the value;
        // the raw value is also passed to Resolve.
        return TemplateUiText.Resolve(
            TemplateUiText.ChoiceKey(TubeCapSettingsPresentation.Definition.AutomationPrefix, field, value),
            value);
    }

    private string TubeCapFieldLabel(string id)
    {
        // Reduces the id to its base field before any lookup.
        id = TubeCapTemplateDefinition.BaseOf(id);
        // With no panel, the null-conditional gives null, which is not true, so the text falls
        // through to key resolution with the resolver's label.
        return _tcapPanel?.Fields.TryGetValue(id, out var field) == true
            ? field.Label
            : TemplateUiText.Resolve(
                TemplateUiText.FieldKey(TubeCapSettingsPresentation.Definition.AutomationPrefix, id),
                TubeCapParameterResolver.Label(id));
    }

    internal static string TubeCapRoleName(string style)
        => UiTexts[TubeCapTemplateDefinition.IsCap(style)
            ? "TubeCap.Role.cap"
            : "TubeCap.Role.plug"];

    /// <summary>
    /// Falls back to "S01" when the instance has no style parameter or it is not an enum value.
    /// </summary>
    private static string TubeCapStyleOf(CadPartSetTemplateInstance instance)
        => instance.Parameters.TryGetValue("style", out var s)
            && s is TemplateEnumValue v ? v.Value : "S01";

    /// <summary>
    /// The helpers below differ only in the decimal places they pass to TubeCapParameterResolver.R.
    /// </summary>
    private static string TcMm(double value) => TubeCapParameterResolver.R(value, 2);
    private static string TcMm3(double value) => TubeCapParameterResolver.R(value, 3);
    private static string TcArea(double value) => TubeCapParameterResolver.R(value, 1);
    private static string TcArea3(double value) => TubeCapParameterResolver.R(value, 3);
    private static string TcDeg(double value) => TubeCapParameterResolver.R(value, 1);

    /// <summary>三维外箱尺寸（mm）。</summary>
    private static string TcT3(IReadOnlyList<double> size)
        => size.Count >= 3
            ? $"{TcMm(size[0])} × {TcMm(size[1])} × {TcMm(size[2])} mm"
            : "—";

    /// <summary>正数带＋，负数带−，近零为 0。</summary>
    private static string TcSigned(double delta)
        => Math.Abs(delta) < 1e-9 ? "0"
            : (delta < 0 ? "−" : "＋") + TubeCapParameterResolver.R(Math.Abs(delta), 2);

    /// <summary>
    /// Invariant culture keeps the digits free of locale-specific formatting.
    /// </summary>
    private static string TcInt(int value) => value.ToString(CultureInfo.InvariantCulture);

    // 状态证据的值本身是中文语境片段；编辑器界面层把它们
    // 换成当前语言的同义短语（找不到对应时显示原文）。
    private string TubeCapIssueText(string code, string message)
    {
        // When the panel exists, its LocalizeArgument handles fragments; otherwise the static
        // TubeCapArgumentText is used.
        Func<string, string> localize = _tcapPanel != null
            ? _tcapPanel.LocalizeArgument
            : TubeCapArgumentText;
        return TemplateSharedText.Resolve(code, message, localize);
    }
    private string TubeCapIssueHead(string code, string message)
    {
        var text = TubeCapIssueText(code, message);
        // Cuts at the first full-width colon, ASCII colon or ideographic full stop, so "A：B" gives
        // "A". A separator at index 0 leaves the whole text.
        var stop = text.IndexOfAny(['：', ':', '。']);
        return stop > 0 ? text[..stop] : text;
    }
    private static string TubeCapPathLabel(TubeCapModel model, int progress)
    {
        var pose = TubeCapParameterResolver.PathPose(model, progress);
        var phase = TubeCapArgumentText(pose.Phase);
        // The reading separator is also placed between the phase and the first reading.
        return pose.Readings.Count == 0
            ? phase
            : phase + UiTexts["TubeCap.Arg.ReadingSeparator"]
                + string.Join(UiTexts["TubeCap.Arg.ReadingSeparator"],
                    pose.Readings.Select(TubeCapArgumentText));
    }
    private static string TubeCapFirstSeen(TubeCapIssueContext context)
    {
        // A NaN or infinite progress, or a missing phase, means there is no first-seen position,
        // and the result is an empty string.
        if (!double.IsFinite(context.Progress) || string.IsNullOrEmpty(context.Phase))
        {
            return "";
        }
        var head = UiTexts.Format("TubeCap.Issue.First",
            TubeCapParameterResolver.R(context.Progress, 0),
            TubeCapArgumentText(context.Phase));
        return context.AfterMaybe
            ? head + UiTexts["TubeCap.Arg.ClauseSeparator"] + UiTexts["TubeCap.Issue.FirstMaybe"]
            : head;
    }

    /// <summary>证据状态的可读文本：record/stale/incomplete 原样，其余为
    /// unverified；full 时附上原因段。</summary>
    internal static string TubeCapEvidenceText(
        TubeCapEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var kind = evidence.Kind;
        // Any state outside record, stale and incomplete, including null, is shown as unverified.
        var state = evidence.State switch
        {
            "record" => "record",
            "stale" => "stale",
            "incomplete" => "incomplete",
            _ => "unverified",
        };
        // Evidence of kind "ft" uses the trial-record state texts; every other kind uses the
        // general evidence texts.
        var stateText = UiTexts[(kind == "ft"
            ? "TubeCap.Trial.Record.State."
            : "TubeCap.Evidence.State.") + state];
        var why = TubeCapEvidenceWhy(evidence);
        // The reason is appended only in full mode and only when TubeCapEvidenceWhy produced text.
        return full && why.Length > 0
            ? UiTexts.Format("TubeCap.Evidence.LabelWhy", stateText, why)
            : stateText;
    }

    /// <summary>证据的原因段：按条件组列出变化（旧值 → 新值），
    /// 再列缺项与失效说明。</summary>
    internal static string TubeCapEvidenceWhy(TubeCapEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var join = UiTexts["StorageLabel.Rules.NameSeparator"];
        var parts = new List<string>();
        // GroupBy keeps groups in the order they first appear in Changes, so the text follows the
        // evidence's own order.
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
        {
            parts.Add(UiTexts.Format("TubeCap.Evidence.GroupChange",
                UiTexts[TubeCapConditionGroupKey(group.Key)],
                string.Join(join, group.Select(c=>UiTexts.Format("TubeCap.Evidence.Change",
                    UiTexts[TubeCapConditionKey(c.Key)],
                    TubeCapEvidenceShow(c.Key, c.From),
                    TubeCapEvidenceShow(c.Key, c.To))))));
        }
        if (evidence.Missing.Count > 0)
        {
            parts.Add(UiTexts.Format("TubeCap.Evidence.Missing",
                string.Join(join,
                    evidence.Missing.Select(m => UiTexts[TubeCapConditionKey(m.Item1)]))));
        }
        if (evidence.Broken.Length > 0)
        {
            parts.Add(TubeCapArgumentText(evidence.Broken));
        }
        // Evidence with no changes, missing items or breaks yields an empty string, which
        // TubeCapEvidenceText reads as having no reason.
        return string.Join(UiTexts["TubeCap.Arg.ClauseSeparator"], parts);
    }

    internal static string TubeCapArgument(string piece)
    {
        // Null marks the piece as untranslatable; TubeCapArgumentText then shows the original.
        if (string.IsNullOrEmpty(piece))
        {
            return null;
        }
        var key = TubeCapFragmentKey(piece);
        if (key != null)
        {
            return UiTexts[key];
        }
        // Clauses separated by "；" are translated one by one. The split is used only when every
        // clause succeeds, otherwise later rules try the whole piece. An unbalanced bracket makes
        // the split return null, which also skips this rule.
        var clauses = TubeCapTopLevelSplit(piece, "；");
        if (clauses != null && clauses.Length > 1)
        {
            var parts = clauses.Select(TubeCapArgument).ToArray();
            if (parts.All(i => i != null))
            {
                return string.Join(UiTexts["TubeCap.Arg.ClauseSeparator"], parts);
            }
        }
        // The change rule runs before the "、" name split. A piece that starts with a condition
        // group name and contains " → " is therefore translated as a whole change, even if its
        // values contain "、".
        var change = TubeCapEvidenceChange(piece);
        if (change != null)
        {
            return change;
        }
        var names = TubeCapTopLevelSplit(piece, "、");
        if (names != null && names.Length > 1)
        {
            var parts = names.Select(TubeCapArgument).ToArray();
            if (parts.All(i => i != null))
            {
                return string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], parts);
            }
        }
        var phrase = TubeCapSubPhrase(piece);
        if (phrase != null)
        {
            return phrase;
        }
        return null;
    }

    /// <summary>「条件名 旧 → 新」片段的换译；条件表查不到返 null。</summary>
    private static string TubeCapEvidenceChange(string piece)
    {
        // Groups are tried longest first, so a group name that is a prefix of a longer one cannot
        // claim the longer group's piece.
        foreach (var c in TubeCapTemplateDefinition.RecordConditions
            .OrderByDescending(c => c.Group.Length))
        {
            var prefix = c.Group + " ";
            if (!piece.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }
            var rest = piece[prefix.Length..];
            var arrow = rest.IndexOf(" → ", StringComparison.Ordinal);
            if (arrow < 0)
            {
                continue;
            }
            return UiTexts.Format("TubeCap.Arg.ev.change",
                UiTexts[TubeCapConditionKey(c.Key)],
                TubeCapArgumentText(rest[..arrow]),
                TubeCapArgumentText(rest[(arrow + 3)..]));
        }
        return null;
    }

    /// <summary>
    /// Splits only on separators outside parentheses; ASCII and full-width brackets count as the
    /// same depth. "a、(b、c)、d" gives ["a", "(b、c)", "d"]. A closing bracket with no opener, or an
    /// unclosed one, gives null. A piece without the separator gives one element, which callers
    /// ignore because they require more than one.
    /// </summary>
    private static string[] TubeCapTopLevelSplit(string piece, string separator)
    {
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < piece.Length; i++)
        {
            var ch = piece[i];
            if (ch is '(' or '（')
            {
                depth++;
                continue;
            }
            if (ch is ')' or '）')
            {
                depth--;
                if (depth < 0)
                {
                    return null;
                }
                continue;
            }
            if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
            {
                parts.Add(piece[start..i]);
                start = i + separator.Length;
                // Moves past the rest of a multi-character separator; the loop's own increment
                // covers the last character.
                i += separator.Length - 1;
            }
        }
        if (depth != 0)
        {
            return null;
        }
        // The tail after the last separator is always added, so "a、" gives ["a", ""]. The empty
        // part then fails translation, and the split is rejected.
        parts.Add(piece[start..]);
        return [.. parts];
    }

    private static string TubeCapArgumentText(string piece)
        => TubeCapArgument(piece) ?? piece;

    /// <summary>片段 id → 语言键。</summary>
    internal static string TubeCapArgKey(string fragment) => "TubeCap.Arg." + fragment;

    /// <summary>
    /// Only phrase keys that begin with a lowercase letter count as fixed fragment ids; an empty
    /// key never does.
    /// </summary>
    private static bool IsTubeCapFragment(string key)
        => key.Length > 0 && char.IsLower(key[0]);

    /// <summary>条件 id → 语言键；t.D/t.A/t.RA 显示为外径量名。</summary>
    internal static string TubeCapConditionKey(string key) => "TubeCap.Evidence.Cond." + key switch
    {
        "t.D" => "t.OuterD",
        "t.A" => "t.OuterA",
        "t.RA" => "t.OuterRA",
        _ => key,
    };

    /// <summary>条件组名 → 语言键；不认识的组归入 use。</summary>
    internal static string TubeCapConditionGroupKey(string group)
        => "TubeCap.Evidence.Group." + (TubeCapConditionGroups.TryGetValue(group, out var k) ? k : "use");

    /// <summary>整条固定片段 → 语言键，其余返 null。</summary>
    private static string TubeCapFragmentKey(string piece)
    {
        // Only exact, placeholder-free phrase texts qualify here. Texts containing "{" are left to
        // TubeCapSubPhrase. When nothing matches, the lookup yields a null key and the search
        // moves on to the next table.
        var id = TubeCapParameterResolver.Phrases.FirstOrDefault(
            p => IsTubeCapFragment(p.Key)
                && p.Value == piece && !p.Value.Contains('{')).Key;
        if (id != null)
        {
            return TubeCapArgKey(id);
        }
        // A piece equal to a record condition's group text maps to that condition's key; a known
        // group name maps to the group key.
        var cond = TubeCapTemplateDefinition.RecordConditions
            .FirstOrDefault(c => c.Group == piece).Key;
        if (cond != null)
        {
            return TubeCapConditionKey(cond);
        }
        if (TubeCapConditionGroups.ContainsKey(piece))
        {
            return TubeCapConditionGroupKey(piece);
        }
        return null;
    }

    /// <summary>带占位符的复合片段按模板匹配，参数逐个换译；找不到返 null。</summary>
    private static string TubeCapSubPhrase(string piece)
    {
        // Templates are tried in the order TubeCapSubPhrases gives them, and the first template
        // that matches wins.
        foreach (var (key, zh) in TubeCapSubPhrases.Value)
        {
            // Each template text is compiled once and cached. It is split at single-digit
            // placeholders {0}–{9}, its literal parts are escaped, and each placeholder becomes a
            // lazy (.+?) capture, anchored at both ends. "A{0}B{1}" becomes ^A(.+?)B(.+?)$.
            // Singleline lets captures span line breaks.
            var template = TubeCapPhrasePatterns.GetOrAdd(zh, static z =>
                new Regex("^" + string.Join(
                    "(.+?)", Regex.Split(z, @"\{\d\}").Select(Regex.Escape))
                    + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(200)));
            Match match;
            try
            {
                match = template.Match(piece);
            }
            catch (RegexMatchTimeoutException)
            {
                // A match that exceeds the 200 ms timeout counts as no match, and the next
                // template is tried.
                continue;
            }
            if (!match.Success)
            {
                continue;
            }
            // Group 0 is the whole match and is skipped. Each capture is translated recursively,
            // kept raw if that fails, and passed to the format in left-to-right order.
            var args = match.Groups.Cast<Group>().Skip(1)
                .Select(g => (object)(TubeCapArgument(g.Value) ?? g.Value)).ToArray();
            return UiTexts.Format(TubeCapArgKey(key), args);
        }
        return null;
    }
}
