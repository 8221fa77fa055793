using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private TemplateSettingsViewModel? _sdhPanel;
    private CadPartSetTemplateInstance? _sdhResult;

    private bool _sdhTranslucent;

    // The seat section: the parts' cross-sections cropped around the seat, with the seat and top
    // levels marked.
    private static Avalonia.Media.Geometry SoapDishSeatFigure(SoapDishModel model, out Avalonia.Media.Geometry? accent)
    {
        // The crop spans from 6 left of Phw to 1 past Hw horizontally, and from 5 below the seat
        // (never below 0) to 1 above H.
        var (minX, maxX) = (model.Phw - 6, model.Hw + 1);
        var (z0, z1) = (System.Math.Max(0, model.Zs - 5), model.H + 1);
        var spokes = SdhCrop(NameplatePlanarGeometry.Union(model.Parts.SelectMany(p => SoapDishSectionUz(p, 0))), minX, z0, maxX, z1);
        // Mark thickness scales as 1/120 of the crop width with a 0.04 floor, so the level lines
        // stay visible on small dishes.
        var mark = System.Math.Max(0.04, (maxX - minX) / 120);
        var annotations = new List<Vector2[]>
        {
            SdhRect(minX, model.Zs - mark / 2, maxX, model.Zs + mark / 2),
            SdhRect(minX, model.ZTop - mark / 2, maxX, model.ZTop + mark / 2),
        };
        return SdhFigure(spokes, annotations, out accent);
    }

    // Capacity curve over the inner depth: V(z), with the overflow level, the recommended operating
    // volume and the explicit target/fill levels when they are given.
    private static Avalonia.Media.Geometry SoapDishLevelFigure(SoapDishModel model, out Avalonia.Media.Geometry? accent)
    {
        var capacity = model.Capacity;
        // zMax is kept at least 1 above the base, so the width is never zero or negative even when
        // the overflow level lies at or below Tb.
        double zMin = model.Tb, zMax = System.Math.Max(capacity.OverflowZ, zMin + 1);
        // The floor of 1 keeps X from dividing by zero for an empty or degenerate cavity.
        var vMax = System.Math.Max(model.Volume(zMax), 1);
        double width = zMax - zMin;
        // Volumes are stretched so that the full volume spans 1.4 times the depth range, e.g. a 20
        // mm deep cavity draws its curve 28 wide.
        double X(double volume) => vMax <= 0 ? 0 : volume / vMax * width * 1.4;
        var mark = System.Math.Max(0.03, width / 90);
        var curve = new List<Vector2[]>
        {
            SdhRect(-mark, zMin, 0, zMax),
            SdhRect(-mark, zMin - mark, X(vMax), zMin),
        };
        Vector2? previous = null;
        // The curve has 41 samples and 40 segments, each a thin band, because the union only draws
        // filled polygons.
        for (var i = 0; i <= 40; i++)
        {
            var z = zMin + width * i / 40;
            var point = SdhV(X(model.Volume(z)), z);
            if (previous is { } p)
            {
                // A band of the same z-thickness as every other annotation.
                curve.Add([p, point, new Vector2(point.X, point.Y + (float)mark), new Vector2(p.X, p.Y + (float)mark)]);
            }
            previous = point;
        }
        var annotations = new List<Vector2[]>
        {
            SdhRect(0, capacity.OverflowZ - mark / 2, X(vMax), capacity.OverflowZ + mark / 2),
            SdhRect(0, capacity.RecommendedZ - mark / 2, X(capacity.RecommendedVolume), capacity.RecommendedZ + mark / 2),
        };
        if (model.Level is { } level)
        {
            // The fill level is clamped to zMax so a level above overflow still draws on the
            // chart. Its band is twice the height of the other marks.
            annotations.Add(SdhRect(0, System.Math.Min(level, zMax) - mark, X(model.Volume(System.Math.Min(level, zMax))), System.Math.Min(level, zMax) + mark));
        }
        if (double.IsFinite(capacity.Target))
        {
            // The target is a volume, so it is drawn as a vertical line at its x, capped at the
            // full volume.
            annotations.Add(SdhRect(X(System.Math.Min(capacity.Target, vMax)) - mark / 2, zMin, X(System.Math.Min(capacity.Target, vMax)) + mark / 2, zMax));
        }
        return SdhFigure(NameplatePlanarGeometry.Union(curve), annotations, out accent);
    }

    // The plan: the rim outline less the recess, with the plate, the ribs, the feet and the drain.
    private static Avalonia.Media.Geometry SoapDishPlanFigure(SoapDishModel model, out Avalonia.Media.Geometry? accent)
    {
        // Plan coordinates are shifted by Phw in u and flipped in v about Phd, so +v points up in
        // the drawing.
        Vector2[] Spoke(IEnumerable<CadVector2> p) => p.Select(v => new Vector2((float)(v.X + model.Phw), (float)(model.Phd - v.Y))).ToArray();
        var rim = Spoke(SoapDishPolygons.RoundedRectangle(model.Hw, model.Hd, model.R, 0, 0));
        var recess = Spoke(SoapDishPolygons.RoundedRectangle(model.Ihw, model.Ihd, model.Ir, 0, 0));
        var plan = new List<Vector2[]>(NameplatePlanarGeometry.Difference([rim], [recess]));
        if (model.Two && model.PlateOutline.Length > 2)
        {
            // The plate of a two-piece dish, less its slots.
            plan.AddRange(NameplatePlanarGeometry.Difference([Spoke(model.PlateOutline)], model.Slots.Select(Spoke)));
        }
        if (model.Style == "S01")
        {
            // The ribs run from RibV0 to the recess edge.
            foreach (var c in model.Ribs)
            {
                plan.Add(Spoke([
                    new CadVector2(c - model.RibWidth / 2, model.RibV0),
                    new CadVector2(c + model.RibWidth / 2, model.RibV0),
                    new CadVector2(c + model.RibWidth / 2, model.Ihd),
                    new CadVector2(c - model.RibWidth / 2, model.Ihd),
                ]));
            }
        }
        var independent = new List<Vector2[]>(model.Feet.Select(f => Spoke(f.Polygon)));
        if (model.Drain)
        {
            // Without a spout the drain slot starts at the outer wall (-Hd) and always runs in to
            // the inner wall face (-Hd + Tw).
            var tipV = model.Spout?.VTip ?? -model.Hd;
            independent.Add(Spoke([
                new CadVector2(model.Uo - model.Wo / 2, tipV),
                new CadVector2(model.Uo + model.Wo / 2, tipV),
                new CadVector2(model.Uo + model.Wo / 2, -model.Hd + model.Tw),
                new CadVector2(model.Uo - model.Wo / 2, -model.Hd + model.Tw),
            ]));
        }
        // The feet and the drain are passed as separate annotations instead of being unioned with
        // the plan, so they stay visible where they overlap it.
        return SdhFigure(NameplatePlanarGeometry.Union(plan), independent, out accent);
    }

    // A choice's label in the user's language, falling back to the raw value.
    internal static string SoapDishChoiceName(string field, string value)
        => TemplateUiText.Resolve(TemplateUiText.ChoiceKey(SoapDishSettingsPresentation.Definition.AutomationPrefix, field, value), value);

    // The field's label in the user's language: the panel's row when there is one, else the resolved key.
    private string SoapDishFieldLabel(string id)
    {
        id = SoapDishTemplateDefinition.BaseOf(id);
        return _sdhPanel?.Fields.TryGetValue(id, out var row) is true
            ? row.Label
            : TemplateUiText.Resolve(TemplateUiText.FieldKey(SoapDishSettingsPresentation.Definition.AutomationPrefix, id), SoapDishParameterResolver.Label(id));
    }

    internal static string SoapDishRoleName(string role) => UiTexts["SoapDish.Role." + role];

    private static string SdhMm(double value) => SoapDishParameterResolver.R(value, 2);

    private static string SdhNumber(double value, int digits = 2)
    {
        // Adding zero turns -0 into 0.
        var rounded = System.Math.Round(value, digits) + 0d;
        // The format keeps up to the given number of decimals with no trailing zeros, e.g. 2.5 at
        // two digits prints "2.5" and 3.0 prints "3".
        return rounded.ToString(digits > 0 ? "0." + new string('#', digits) : "0", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The volume is kept in mm³; dividing by 1000 gives millilitres, e.g. 12500 mm³ prints as
    /// 12.5.
    /// </summary>
    private static string SdhMl(double mm3) => SoapDishParameterResolver.R(mm3 / 1000, 3);

    private static string SdhT3(IReadOnlyList<double> size)
        => size.Count >= 3 ? $"{SdhMm(size[0])} × {SdhMm(size[1])} × {SdhMm(size[2])} mm" : "—";

    // Renders one argument piece in the user's language: a whole fragment, a numbered part, a list
    // joined at top level, or a known phrase; null when no form is recognised.
    internal static string? SoapDishArgument(string piece)
    {
        if (string.IsNullOrEmpty(piece)) return null;
        if (SoapDishFragmentKey(piece) is { } whole) return UiTexts[whole];
        // Only a positive number counts as a numbered part; zero or less falls through to the list
        // and phrase forms.
        if (SoapDishParameterResolver.PartFragment(piece) is var (carrier, number) && number > 0)
            return UiTexts.Format("SoapDish.Arg." + carrier, number.ToString(CultureInfo.InvariantCulture));
        // A top-level separator joins peers; it never splits inside a pair of brackets.
        foreach (var (punct, sep) in new (string Punct, string Separator)[] { ("、", "StorageLabel.Rules.NameSeparator"), ("；", "SoapDish.Arg.ClauseSeparator") })
        {
            // A split is taken only when every peer renders; if any peer is null the next
            // separator is tried, and failing both the piece goes to the sub-phrase matcher.
            if (SoapDishTopLevelSplit(piece, punct) is { Length: > 1 } raw
                && raw.Select(SoapDishArgument).ToArray() is { } parts && parts.All(i => i is not null))
                return string.Join(UiTexts[sep], parts!);
        }
        if (SoapDishSubPhrase(piece) is { } phrase) return phrase;
        return null;
    }

    // Splits at the separator outside brackets: an unmatched closer or an unclosed opener denies
    // the whole decomposition.
    private static string[]? SoapDishTopLevelSplit(string piece, string separator)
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
                // A closer with no opener before it rejects the whole split instead of clamping
                // the depth at zero.
                if (--depth < 0) return null;
            }
            else if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
            {
                parts.Add(piece[start..i]);
                start = i + separator.Length;
                // The loop's own increment adds the last step, so scanning resumes just past a
                // multi-character separator.
                i += separator.Length - 1;
            }
        }
        // An opener left unclosed also rejects the split, so a piece like "a、(b" returns null
        // rather than two peers.
        if (depth != 0) return null;
        parts.Add(piece[start..]);
        // An empty piece, or one with no top-level separator, yields a single part, which the
        // caller treats as no split.
        return [.. parts];
    }

    private static string? SoapDishArgumentText(string piece) => SoapDishArgument(piece) ?? piece;

    private static string? SoapDishFragmentKey(string piece)
    {
        // Scaled fragments end in a slot and are the sub-phrase matcher's business; whole-only roots
        // are the literal ones.
        var key = SoapDishParameterResolver.Fragments
            .FirstOrDefault(p => p.Value == piece && !p.Value.Contains("{0}", StringComparison.Ordinal))
            .Key;
        return key is null ? null : "SoapDish.Arg." + key;
    }

    private static string? SoapDishSubPhrase(string piece)
    {
        foreach (var (key, frame) in SoapDishParameterResolver.Phrases
            .Where(p => p.Key.StartsWith("field.", StringComparison.Ordinal) || p.Key.StartsWith("feet.", StringComparison.Ordinal) || p.Key == "lv.at"))
        {
            // Each phrase frame becomes an anchored regex with every {n} slot turned into a lazy
            // group, cached per frame so each frame is built once. Groups are taken in slot order,
            // so a frame whose slots are numbered out of order passes its arguments out of order.
            // The 200 ms timeout makes a pathological input throw rather than hang.
            var match = SoapDishPhrasePatterns.GetOrAdd(frame, f => new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d\}").Select(Regex.Escape)) + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)))
                .Match(piece);
            if (!match.Success) continue;
            // Each captured slot is rendered recursively and falls back to its raw text, so one
            // unrecognised slot never rejects the phrase.
            var args = match.Groups.Cast<Group>().Skip(1).Select(g => SoapDishArgument(g.Value) ?? g.Value).ToArray();
            return UiTexts.Format("SoapDish.Arg." + key, args);
        }
        return null;
    }

    private string SoapDishIssueText(string code, string message)
        => TemplateSharedText.Resolve(code, message, _sdhPanel is { } panel ? panel.LocalizeArgument : SoapDishArgumentText);

    // The issue's head: its text up to the first colon or full stop.
    private string SoapDishIssueHead(string code, string message)
    {
        var text = SoapDishIssueText(code, message);
        var cut = text.IndexOfAny(['：', ':', '。']);
        // A separator at index 0, or none at all, keeps the whole text, so the head is never empty
        // unless the text is.
        return cut <= 0 ? text : text[..cut];
    }

    /// <summary>The running clean's phase text, resolved the way the issue strip resolves its rows.
    /// </summary>
    private string SoapDishCleanLabel(SoapDishModel model, double progress)
    {
        var step = model.CleanPose(progress).Step;
        return SoapDishIssueText("clean.step" + step.ToString(CultureInfo.InvariantCulture), SoapDishParameterResolver.CleanLabel(model, progress));
    }

    public static IReadOnlyList<int> SoapDishCleanSteps { get; } = [.. System.Linq.Enumerable.Range(0, 3)]; // SoapDishModel.CleanPose stages 0..2

    internal static IReadOnlyList<string> SoapDishViewModes(IReadOnlyDictionary<string, TemplateParameterValue> values)
        // The modes follow the effective style the resolver accepts, not the raw parameter.
        => SoapDishViewModes(SoapDishParameterResolver.E(values, "style"));

    private static IReadOnlyList<string> SoapDishViewModes(string style) =>
        !SoapDishTemplateDefinition.IsTwoPiece(style) ? (["use", "section", "print"]) : (["use", "section", "clean", "print"]);

    // The style of the drawing shown: the blocking result's own when there is one, the shown
    // instance's otherwise.
    private string? SoapDishDisplayedStyle(CadPartSetTemplateInstance? shown) => _sdhDiagnostic?.Model.Style ?? (shown is null ? null : SoapDishParameterResolver.E(shown.Parameters, "style"));
    private SoapDishModel? SoapDishDisplayedModel(CadPartSetTemplateInstance? instance) => _sdhDiagnostic?.Model ?? SoapDishParameterResolver.TryCached(instance?.Parameters);
    /// <summary>
    /// A single-member draft uses the plain name; with several members each output name gets its
    /// role appended, so _sdhName must be set whenever a diagnostic is present.
    /// </summary>
    private IReadOnlyList<CadPartSetTemplateOutput> SoapDishDisplayedOutputs(CadPartSetTemplateInstance instance) => _sdhDiagnostic is not { } pair ? instance.Outputs : TemplateDisplayedOutputs(instance, pair.Model.Members, pair.Item2, pair.Item3, role => pair.Model.Members.Count == 1 ? _sdhName! : _sdhName + " · " + SoapDishRoleName(role));
    // A blocking draft whose members differ from the instance's replaces them.
    private bool SoapDishDraftReplacesMembers(CadPartSetTemplateInstance instance) => _sdhDiagnostic is { } pair && !TemplateDraftSameMembers(pair.Model.Members, instance);
    // The roles the drawing shows right now — the observed instance's displayed outputs, the item ids
    // otherwise.
    private IReadOnlyList<string> SoapDishShownRoles()
    {
        var shown = SoapDishObservedInstance(_session.PreviewDocument);
        // With nothing observed, the roles come from the item ids, which must be set then.
        return shown is null ? [.. _sdhItemIds!.Keys] : [.. SoapDishDisplayedOutputs(shown).Select(o => o.Role)];
    }

    public string? SoapDishViewMode
    {
        // Outside an edit the view mode is "use".
        get => _sdhEdit is null ? "use" : _sdhViewMode;
    }

    public int SoapDishCleanProgress
    {
        get => _sdhCleanProgress;
    }

    public int SoapDishReferenceLevel
    {
        // Outside an edit the level reads 35, the same value ResetSoapDishView restores.
        get => _sdhEdit is null ? 35 : _sdhReference;
    }

    public bool IsSoapDishReferenceShown
    {
        // A level of 0 means the reference is hidden; outside an edit it always counts as shown.
        get => _sdhEdit is null || _sdhReference > 0;
    }

    public bool IsSoapDishTranslucent
    {
        get => _sdhEdit is not null && _sdhTranslucent;
    }

    // The edited instance as found in the given document right now, falling back to the last result.
    private CadPartSetTemplateInstance? SoapDishObservedInstance(CadDocument document)
        => _sdhEdit is { } edit
            ? Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document).FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance ?? _sdhResult
            : null;

    public void SetSoapDishViewMode(string mode)
    {
        // A mode equal to the current one is a no-op, so nothing is refreshed twice.
        if (_sdhEdit is null || _sdhViewMode == mode) return;
        // Checked against the actually shown result.
        var shown = SoapDishObservedInstance(_session.PreviewDocument);
        // "use" is always accepted; any other mode needs a shown style whose mode list has it, so
        // "clean" is rejected for a one-piece style.
        if (mode != "use" && (SoapDishDisplayedStyle(shown) is not { } style
            || !SoapDishViewModes(style).Contains(mode))) return;
        _sdhViewMode = mode;
        OnPropertyChanged(nameof(SoapDishViewMode));
        RefreshSoapDishObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetSoapDishCleanProgress(int progress)
    {
        if (_sdhEdit is null) return;
        // Only a shown style that has a clean mode accepts a clean progress.
        var shown = SoapDishObservedInstance(_session.PreviewDocument);
        if (SoapDishDisplayedStyle(shown) is not { } style || !SoapDishViewModes(style).Contains("clean")) return;
        var value = System.Math.Clamp(progress, 0, 100);
        // Setting a progress also switches to the clean view, so the early return needs both the
        // same mode and the same value.
        if (_sdhViewMode == "clean" && _sdhCleanProgress == value) return;
        _sdhCleanProgress = value;
        _sdhViewMode = "clean";
        OnPropertyChanged(nameof(SoapDishCleanProgress));
        OnPropertyChanged(nameof(SoapDishViewMode));
        RefreshSoapDishObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CycleSoapDishReference()
    {
        if (_sdhEdit is null) return;
        // The level cycles 35 → 70 → 0 (hidden) → 35; any other value goes back to 35.
        _sdhReference = _sdhReference switch { 35 => 70, 70 => 0, _ => 35 };
        OnPropertyChanged(nameof(SoapDishReferenceLevel));
        OnPropertyChanged(nameof(IsSoapDishReferenceShown));
        RefreshSoapDishObservation();
        RefreshViewportDimensions();
    }

    public void SetSoapDishTranslucent(bool on)
    {
        if (_sdhEdit is null || _sdhTranslucent == on) return;
        _sdhTranslucent = on;
        OnPropertyChanged(nameof(IsSoapDishTranslucent));
        RefreshSoapDishObservation();
        SchedulePreviewRefresh(true);
    }

    // Brings the view mode, the focused role and the section cache in line with what is shown.
    private void NormalizeSoapDishView(CadPartSetTemplateInstance? shown)
    {
        if (SoapDishDisplayedStyle(shown) is { } style && !SoapDishViewModes(style).Contains(_sdhViewMode))
            SetSoapDishViewMode("use");
        if (shown is not null)
        {
            var roles = SoapDishDisplayedOutputs(shown).Select(o => o.Role).ToArray();
            // Focus moves to the first role only when the current one has vanished, and is left
            // alone when there are no roles.
            if (roles.Length > 0 && !roles.Contains(_sdhFocusRole))
            {
                _sdhFocusRole = roles[0];
                OnPropertyChanged(nameof(SoapDishFocusRole));
                RefreshViewportDimensions();
            }
        }
        // The keys are copied with ToArray first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var stale in _sdhSectionCache.Keys.Where(r => shown?.Output(r) is null).ToArray())
            _sdhSectionCache.Remove(stale);
        SchedulePreviewRefresh(true);
    }

    private void ResetSoapDishView()
    {
        _sdhViewMode = "use";
        _sdhCleanProgress = 0;
        _sdhReference = 35;
        _sdhTranslucent = false;
        _sdhSectionCache.Clear();
        OnPropertyChanged(nameof(SoapDishViewMode));
        OnPropertyChanged(nameof(SoapDishCleanProgress));
        OnPropertyChanged(nameof(SoapDishReferenceLevel));
        OnPropertyChanged(nameof(IsSoapDishReferenceShown));
        OnPropertyChanged(nameof(IsSoapDishTranslucent));
    }
}
