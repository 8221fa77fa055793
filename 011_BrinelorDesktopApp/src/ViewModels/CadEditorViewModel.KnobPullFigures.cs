/*
 * Builds the knob-pull template's settings panel content: a summary block with notices,
 * style-choice thumbnails, small vector figures and localized argument text. Style thumbnails come
 * only from models already held by the resolver's cache. Missing ones are evaluated on a
 * background task keyed by the current inputs, which then refills the choices if the same panel
 * and inputs are still current. Every figure is assembled from polygon rings with union,
 * difference and offset, then placed through the shared KpFigure framing so that the main shape
 * and its accent overlay line up.
 */
using System.Numerics;

using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Panel the knob-pull content is currently bound to; the background warm compares against it
    /// to drop results meant for a panel that has since been replaced.
    /// </summary>
    private TemplateSettingsViewModel? _kplPanel;
    /// <summary>
    /// Input key of the warm task in flight, so repeated fills for the same inputs start only one
    /// task; cleared when that task ends, so a later fill may retry.
    /// </summary>
    private string? _kplStyleWarmKey;

    private void RefreshKnobPullSummary(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel? model, bool pending, CadPartSetTemplateInstance? shown)
    {
        var block = KplBlock("summary");
        block.Lines = shown is null ? [] : KnobPullSummaryLines(shown);
        var notices = new List<DeskPlateNotice>();
        var expectedInputDraft = KnobPullParameterResolver.SyncDerived(values);
        // The expectation notice appears only when the shown instance was built from inputs other
        // than the derived draft. It is a Warning if the model is valid or still pending,
        // otherwise Danger. The envelope value is appended only for a settled, valid model with
        // geometry and a three-component size.
        if (shown is not null && !KnobPullSameInput(expectedInputDraft, shown))
        {
            notices.Add(new DeskPlateNotice(model is { IsValid: true } || pending ? PpNoticeKind.Warning : PpNoticeKind.Danger,
                (model is { IsValid: false } && !pending ? CadTexts["PenHolder.Panel.Expected.Conflict"] : CadTexts["PenHolder.Panel.Expected.Pending"]) +
                (model is { HasGeometry: true, IsValid: true, EnvelopeSize.Length: 3 } && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value", KpT3(model.EnvelopeSize), shown.ResultVersion)
                    : ""),
                "Design.KnobPull.Summary.Expected"));
        }
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", KnobPullParameterResolver.R(90, 2)),
            "Design.KnobPull.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["KnobPull.Panel.ReferenceNote"],
            "Design.KnobPull.Summary.Reference"));
        block.Notices = notices;
        // The caption is set to empty on every refresh, so any caption left from an earlier state
        // is removed.
        block.Caption = "";
        vm.SetBlock("summary", block);
    }

    private void FillKnobPullStyleChoices(TemplateSettingsViewModel vm)
    {
        if (!vm.Fields.TryGetValue("style", out var field)) return;
        // Snapshot of every field's current value, keyed ordinally; each style draft below copies
        // it and overrides only "style".
        var values = vm.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
        var drafts = KnobPullTemplateDefinition.Styles.ToDictionary(style => style, style =>
        {
            var draft = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
            draft["style"] = new TemplateEnumValue(style);
            return draft;
        }, StringComparer.Ordinal);
        // Drafts whose model is not yet in the resolver cache; a non-empty set triggers background
        // evaluation.
        var stale = drafts.Values.Where(d => KnobPullParameterResolver.TryCached(d) is null).ToArray();
        if (stale.Length > 0)
        {
            var key = KnobPullParameterResolver.InputKey(values);
            // The key is taken from the base values, not per style, so one task covers all styles
            // for the current inputs.
            if (_kplStyleWarmKey != key) { _kplStyleWarmKey = key; _kplStyleWarm = WarmKnobPullStyleChoicesAsync(vm, stale, key); }
        }
        field.GraphicOptions = [.. KnobPullTemplateDefinition.Styles.Select(style =>
        {
            var draft = drafts[style];
            // A style with no cached model, or with any issues, gets the unavailable text and no
            // figure; otherwise the front figure, with holes as the band accent.
            if (KnobPullParameterResolver.TryCached(draft) is not { } model || model.Issues.Count > 0)
                return new TemplateSettingsGraphicOption(style, CadTexts[KnobPullStyleChoiceUnavailableKey], null, "");
            var figure = KnobPullFrontFigure(model, out var accent);
            return new TemplateSettingsGraphicOption(style, KnobPullChoiceName("style", style), figure, "") { BandGeometry = accent };
        })];
        field.RefreshResources();
    }

    // Text key of a style choice that has no valid model (yet); sibling form "CableWinder.Clip.Unavailable".
    private const string KnobPullStyleChoiceUnavailableKey = "KnobPull.StyleChoice.Unavailable";

    private async Task WarmKnobPullStyleChoicesAsync(TemplateSettingsViewModel vm, IReadOnlyList<Dictionary<string, TemplateParameterValue>> drafts, string key)
    {
        // Only these three exception types are swallowed. Drafts that failed stay uncached and
        // later render as unavailable.
        try { await Task.Run(() => { foreach (var d in drafts) KnobPullParameterResolver.EvaluateCached(d); }); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException) { }
        if (_kplStyleWarmKey == key) _kplStyleWarmKey = null;
        // Results are dropped if the panel changed or the inputs moved on while evaluating.
        if (_kplPanel != vm || KnobPullParameterResolver.InputKey(KnobPullValues()) != key) return;
        // Refilling only when every draft is now cached matters: a refill with an uncached draft
        // would find the key cleared and start another warm straight away.
        if (drafts.All(d => KnobPullParameterResolver.TryCached(d) is not null)) FillKnobPullStyleChoices(vm);
    }

    private static Vector2 KpV(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// Corners go in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1); the degenerate-rectangle filter
    /// in the chain figure reads widths and heights from this order.
    /// </summary>
    private static Vector2[] KpRect(double x0, double y0, double x1, double y1)
        => [KpV(x0, y0), KpV(x1, y0), KpV(x1, y1), KpV(x0, y1)];

    /// <summary>
    /// Mirrors X for the front view and reverses the point order so that the ring keeps its winding
    /// after the mirror.
    /// </summary>
    private static Vector2[] KpFront(IEnumerable<CadVector2> ring)
        => ring.Select(q => KpV(-q.X, q.Y)).Reverse().ToArray();

    /// <summary>
    /// Both geometries share one origin, offset by a stroke margin of max(1, larger side / 60); for
    /// example, bounds of 120 × 40 give a margin of 2. Marks are unioned first, and no marks give
    /// an empty accent.
    /// </summary>
    private static Geometry KpFigure(Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Geometry accent)
    {
        var rings = main.Concat(marks).ToArray();
        var bounds = NameplatePlanarGeometry.Bounds(rings);
        var stroke = System.Math.Max(1, System.Math.Max(bounds.Width, bounds.Height) / 60);
        var left = bounds.Left - stroke;
        var top = bounds.Top + stroke;
        accent = FigureGeometry(marks.Count > 0 ? NameplatePlanarGeometry.Union(marks) : [], left, top);
        return FigureGeometry(main, left, top);
    }

    /// <summary>
    /// Band of the given width just inside the ring: the ring minus its inward offset.
    /// </summary>
    private static Vector2[][] KpOutline(Vector2[] ring, double width)
        => NameplatePlanarGeometry.Difference([ring], NameplatePlanarGeometry.Offset([ring], -width));

    /// <summary>
    /// With Knob set, only the first solid is drawn. Channels are cut from the union. Hole outlines
    /// use max(0.2, size / 90), so a head radius of 9 gives 18 / 90 = 0.2.
    /// </summary>
    private static Geometry KnobPullFrontFigure(KnobPullModel model, out Geometry accent)
    {
        var caps = NameplatePlanarGeometry.Union(KnobPullCoverGeometry.Solids(model).Take(model.Knob ? 1 : int.MaxValue));
        var holder = NameplatePlanarGeometry.Difference(caps, NameplatePlanarGeometry.Union(KnobPullCoverGeometry.Channels(model)));
        var marks = new List<Vector2[]>();
        var stroke = System.Math.Max(0.2, (model.Knob ? model.HeadRMax * 2 : model.Length) / 90);
        foreach (var hole in model.Holes)
            marks.AddRange(KpOutline(KpFront(KnobPullPolygons.Circle(hole.X, 0, hole.R, 48)), stroke));
        return KpFigure(holder, marks, out accent);
    }

    /// <summary>
    /// Outer section at position.X, cut by the hex, the circle of diameter Dc and a rod of width
    /// We. The rod runs from the centre to 2 beyond the outer ray at Phi, so it always breaks
    /// through the outline.
    /// </summary>
    private static Geometry KnobPullPocketFigure(KnobPullModel model, KnobPullPosition position, out Geometry accent)
    {
        var pocket = model.Pocket;
        var outer = KpFront(KnobPullPolygons.Move(position.Outer.Polygon(192), position.X, 0));
        var sweep = position.Outer.Ray(position.Phi) + 2;
        var rod = KnobPullPolygons.Rotate([new(0, -pocket.We / 2), new(sweep, -pocket.We / 2), new(sweep, pocket.We / 2), new(0, pocket.We / 2)], position.Phi);
        var inner = new[]
        {
            KpFront(KnobPullPolygons.Move(KnobPullPolygons.Hex(pocket.Wp, position.Phi), position.X, 0)),
            KpFront(KnobPullPolygons.Move(rod, position.X, 0)),
            KpFront(KnobPullPolygons.Circle(position.X, 0, pocket.Dc / 2, 48)),
        };
        var holder = NameplatePlanarGeometry.Difference([outer], NameplatePlanarGeometry.Union(inner));
        var marks = new List<Vector2[]>();
        if (model.Nut is { } nut)
            marks.AddRange(KpOutline(KpFront(KnobPullPolygons.Move(KnobPullPolygons.Hex(nut.Sf, position.Phi, nut.E), position.X, 0)), System.Math.Max(0.08, pocket.Wp / 60)));
        return KpFigure(holder, marks, out accent);
    }

    private static Geometry KnobPullChainFigure(KnobPullModel model, out Geometry accent)
    {
        var pocket = model.Pocket;
        var bodyRadius = model.Knob ? model.Dn / 2 : model.Fz / 2;
        // Housing thickness comes from the board when present, else the chain, with 18 used if the
        // value is not finite.
        var housingT = model.Board?.T ?? model.Chain.T;
        if (double.IsNaN(housingT) || double.IsInfinity(housingT)) housingT = 18;
        var depth = bodyRadius + 6;
        // Axial side section built from stacked rectangles around the bore and pocket, extending
        // to the larger of the model top and B + 1.
        var parts = new List<Vector2[]>
        {
            KpRect(-housingT, -depth, 0, -pocket.Dc / 2 - 0.4), KpRect(-housingT, pocket.Dc / 2 + 0.4, 0, depth),
            KpRect(0, -bodyRadius, pocket.S, -pocket.Dc / 2), KpRect(0, pocket.Dc / 2, pocket.S, bodyRadius),
            KpRect(pocket.S, -bodyRadius, pocket.Top, -pocket.Wp / 2), KpRect(pocket.S, pocket.Wp / 2, pocket.Top, bodyRadius),
            KpRect(pocket.Top, -bodyRadius, System.Math.Max(pocket.Top, pocket.B), -pocket.Dc / 2),
            KpRect(pocket.Top, pocket.Dc / 2, System.Math.Max(pocket.Top, pocket.B), bodyRadius),
            KpRect(System.Math.Max(pocket.Top, pocket.B), -bodyRadius, System.Math.Max(model.Top, pocket.B + 1), bodyRadius),
        };
        var members = new List<Vector2[]>();
        if (model.Nut is { } nut)
            members.Add(KpRect(pocket.S, -nut.Sf / 2, pocket.S + nut.M, nut.Sf / 2));
        if (model.Chain is var chain && chain.Known)
        {
            if (model.Screw is { } screw)
            {
                members.Add(KpRect(chain.YHead - screw.K, -screw.Dk / 2, chain.YHead, screw.Dk / 2));
                members.Add(KpRect(chain.YHead, -screw.D / 2, chain.YTip, screw.D / 2));
                // The washer is drawn behind the housing only when the chain's W exceeds the
                // tolerance; its width is Wo, or the screw head diameter Dk when Wo is null.
                if (chain.W > SplitCollarAxisRotationTolerance && model.Washer is { } washer)
                    members.Add(KpRect(-housingT - chain.W, -(washer.Wo ?? screw.Dk) / 2, -housingT, (washer.Wo ?? screw.Dk) / 2));
            }
        }
        // Rectangles with zero or negative width or height, which arise when pocket stations
        // coincide or invert, are dropped before the union.
        return KpFigure(NameplatePlanarGeometry.Union(parts.Where(r => r[1].X - r[0].X > 1e-6 && r[2].Y - r[1].Y > 1e-6)), members, out accent);
    }

    private static Geometry KnobPullGripFigure(KnobPullModel model, out Geometry accent)
    {
        var marks = new List<Vector2[]>();
        if (model.Knob)
        {
            // Knob body is a shank of diameter Dn and length Hb, plus a head overlapping it by
            // 0.01 so that the union merges them into one ring.
            var body = NameplatePlanarGeometry.Union([KpRect(0, -model.Dn / 2, model.Hb, model.Dn / 2), KpRect(model.Hb - 0.01, -model.HeadRMax, model.Hb + model.Th, model.HeadRMax)]);
            if (model.FingerUse && model.Finger is { RTip: var rTip } && double.IsFinite(rTip))
                marks.Add(KpRect(model.Hb - model.Finger.Ft, -(model.Finger.Rh + 4), model.Hb, -rTip));
            return KpFigure(body, marks, out accent);
        }
        // Without a knob, the bridge profile is drawn mirrored like the other front views, without
        // reversing the point order.
        var holder = NameplatePlanarGeometry.Union(new[] { model.BridgeProfile.Select(q => KpV(-q.X, q.Y)).ToArray() });
        if (model.FingerUse && model.Finger is { YBottom: var yBottom, YTop: var yTop } && double.IsFinite(yBottom))
            marks.Add(KpRect(-model.Finger.HalfWidth, yBottom, model.Finger.HalfWidth, yTop));
        return KpFigure(holder, marks, out accent);
    }

    private static Geometry KnobPullPathFigure(KnobPullPath path, out Geometry accent)
    {
        var main = new List<Vector2[]>();
        var aid = new List<Vector2[]>();
        // Samples s = 0..100 as 0.8-wide bars, which leaves visible gaps. "hit" is fully accent,
        // "maybe" is accent in the lower half and main in the upper half, and any other state is
        // main.
        for (var s = 0; s <= 100; s++)
        {
            var condition = KnobPullParameterResolver.PathStateAt(path, s);
            var x = (double)s; var x1 = s + 0.8;
            if (condition == "hit") aid.Add(KpRect(x, 0, x1, 6));
            else if (condition == "maybe") { aid.Add(KpRect(x, 0, x1, 3)); main.Add(KpRect(x, 3, x1, 6)); }
            else main.Add(KpRect(x, 0, x1, 6));
        }
        // Breaks are marked as short bars below the baseline, of width twice the seam margin.
        foreach (var seam in path.Breaks) aid.Add(KpRect(seam - EmbossTool2DSeamMargin, -1.6, seam + EmbossTool2DSeamMargin, -0.4));
        return KpFigure(main.ToArray(), aid, out accent);
    }

    internal static string KnobPullChoiceName(string field, string value)
        => TemplateUiText.Resolve(TemplateUiText.ChoiceKey(KnobPullSettingsPresentation.Definition.AutomationPrefix, field, value), value);

    /// <summary>
    /// Suffixed ids are reduced to their base. The panel's own label is preferred, then the
    /// localized field text, falling back to the resolver's label.
    /// </summary>
    private string KnobPullFieldLabel(string id)
    {
        id = KnobPullTemplateDefinition.BaseOf(id);
        return _kplPanel is not null && _kplPanel.Fields.TryGetValue(id, out var field)
            ? field.Label
            : TemplateUiText.Resolve(TemplateUiText.FieldKey(KnobPullSettingsPresentation.Definition.AutomationPrefix, id), KnobPullParameterResolver.Label(id));
    }

    internal static string KnobPullRoleName(string style) => UiTexts[style is "S03" ? "KnobPull.Role.pull" : "KnobPull.Role.knob"];

    /// <summary>
    /// Falls back to "S01" when the style is missing or is not an enum value.
    /// </summary>
    private static string KnobPullStyleOf(CadPartSetTemplateInstance instance)
        => instance.Parameters.TryGetValue("style", out var value) && value is TemplateEnumValue style ? style.Value : "S01";

    private static string KpMm(double value) => KnobPullParameterResolver.R(value, 2);

    private static string KpMm3(double value) => KnobPullParameterResolver.R(value, 3);

    private static string KpArea(double value) => KnobPullParameterResolver.R(value, 1);

    private static string KpDeg(double value) => KnobPullParameterResolver.R(value, 1);

    /// <summary>
    /// Fewer than three components show a dash.
    /// </summary>
    private static string KpT3(IReadOnlyList<double> size)
        => size.Count >= 3 ? $"{KpMm(size[0])} × {KpMm(size[1])} × {KpMm(size[2])} mm" : "—";

    private static string KpInt(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Tried in order: exact fragment key, top-level "；" clauses, an evidence change, top-level "、"
    /// name lists, then sub-phrase lookup. A split is used only if every part translates; otherwise
    /// the next rule runs. Empty input gives null.
    /// </summary>
    internal static string? KnobPullArgument(string piece)
    {
        if (string.IsNullOrEmpty(piece)) return null;
        if (KnobPullFragmentKey(piece) is { } exact)
            return UiTexts[exact];
        if (KnobPullTopLevelSplit(piece, "；") is { Length: > 1 } conditions)
        {
            var arguments = conditions.Select(KnobPullArgument).ToArray();
            if (arguments.All(i => i is not null))
                return string.Join(UiTexts["KnobPull.Arg.ClauseSeparator"], arguments);
        }
        var known = KnobPullEvidenceChange(piece);
        if (known is not null)
            return known;
        if (KnobPullTopLevelSplit(piece, "、") is { Length: > 1 } names)
        {
            var arguments = names.Select(KnobPullArgument).ToArray();
            if (arguments.All(i => i is not null))
                return string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], arguments);
        }
        return KnobPullSubPhrase(piece);
    }

    private static string? KnobPullEvidenceChange(string piece)
    {
        // Longer conditions are tried first, so a condition that is a prefix of another cannot
        // claim the piece early.
        foreach (var (evidence, condition, _) in KnobPullTemplateDefinition.EvidenceConditions.OrderByDescending(c => c.Item2.Length))
        {
            var prefix = condition + " ";
            if (!piece.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var rest = piece[prefix.Length..];
            var separator = rest.IndexOf(" → ", StringComparison.Ordinal);
            if (separator < 0) continue;
            var from = rest[..separator];
            // The 3 skips the " → " separator, leaving the value after the arrow.
            var to = rest[(separator + 3)..];
            return UiTexts.Format("KnobPull.Arg.ev.change", UiTexts[KnobPullConditionKey(evidence)], KnobPullArgumentText(from), KnobPullArgumentText(to));
        }
        return null;
    }

    /// <summary>
    /// Splits only outside ASCII or fullwidth parentheses, so "a、b（c、d）" gives ["a", "b（c、d）"].
    /// Unbalanced brackets return null.
    /// </summary>
    private static string[]? KnobPullTopLevelSplit(string piece, string separator)
    {
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < piece.Length; i++)
        {
            var c = piece[i];
            if (c is '(' or '（') depth++;
            else if (c is ')' or '）')
            {
                if (--depth < 0) return null;
            }
            else if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
            {
                parts.Add(piece[start..i]);
                start = i + separator.Length;
                // Jumps past a multi-character separator; together with the loop increment,
                // scanning resumes right after it.
                i += separator.Length - 1;
            }
        }
        if (depth != 0) return null;
        parts.Add(piece[start..]);
        return [.. parts];
    }

    /// <summary>
    /// When no rule translates the piece, the raw piece is used as is.
    /// </summary>
    private static string KnobPullArgumentText(string piece)
        => KnobPullArgument(piece) ?? piece;
}
