/*
 * Builds the light-hook observation view of the CAD editor and holds its state. Three figure
 * builders turn a LightHookModel into a main geometry plus an accent overlay: a side silhouette, a
 * front plate view and a path strip. Drafts, parameter fragments and issue messages are localized
 * by matching them against resolver phrases, recursively where phrases nest. The public setters
 * return early unless `_lhkEdit` is set. They store the view mode, progress, section, reference
 * level, translucency or region, raise property changes and then refresh the observation, panel,
 * preview and viewport dimensions in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Panel currently bound to the hook settings. Warm-up compares it by reference to detect that
    /// the user has moved on, and when set it supplies field labels and the argument localizer.
    /// </summary>
    private TemplateSettingsViewModel? _lhkPanel;
    /// <summary>
    /// Fallback instance that LightHookObservedInstance returns when the document holds no part set
    /// with the edited instance id.
    /// </summary>
    private CadPartSetTemplateInstance? _lhkResult;

    /// <summary>
    /// Kept in 0..100 by SetLightHookProgress and reset to 0 whenever path mode is entered through
    /// SetLightHookViewMode.
    /// </summary>
    private int _lhkProgress;
    private bool _lhkTranslucent;
    private string? _lhkRegion;

    /// <summary>
    /// Evaluates every draft into the resolver cache, then fills the style choices only if all
    /// drafts resolved and the panel and input key are still the ones the work was started for.
    /// </summary>
    private async Task WarmLightHookStyleChoicesAsync(
        TemplateSettingsViewModel vm,
        IReadOnlyList<Dictionary<string, TemplateParameterValue>> drafts,
        string key)
    {
        // The three listed exception types are swallowed and execution falls through to the
        // staleness checks; a draft that failed is not cached, so the All check below then skips
        // filling.
        try
        {
            // A Parameter Set can be large; building every choice synchronously
            // would freeze the UI. Run the heavy part off the UI thread, then the
            // render returns and resolves from the warm cache instantly.
            await Task.Run(() =>
            {
                foreach (var draft in drafts)
                {
                    // The result is discarded; the call runs only so that the resolver's cache is
                    // filled.
                    LightHookParameterResolver.EvaluateCached(draft, default);
                }
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or InvalidDataException or ArgumentException)
        {
        }

        // The marker is cleared only if it still holds this key, so an older run finishing late
        // cannot erase the key of a newer warm-up.
        if (_lhkStyleWarmKey == key)
        {
            _lhkStyleWarmKey = null;
        }

        // The user may have moved on meanwhile; only finish for the exact
        // context this work was started for.
        if (!ReferenceEquals(vm, _lhkPanel)
            || LightHookParameterResolver.InputKey(LightHookValues()) != key)
        {
            return;
        }
        // If any draft failed to resolve, the choices are left unfilled rather than partly built.
        if (drafts.All(d => LightHookParameterResolver.TryCached(d) != null))
        {
            FillLightHookStyleChoices(vm);
        }
    }

    /// <summary>
    /// Narrows both coordinates from double to float.
    /// </summary>
    private static Vector2 LhkV(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1), so the order of the bounds decides the
    /// winding.
    /// </summary>
    private static Vector2[] LhkRect(double x0, double y0, double x1, double y1)
        => [LhkV(x0, y0), LhkV(x1, y0), LhkV(x1, y1), LhkV(x0, y1)];

    private static Vector2[] LhkRing(IEnumerable<CadVector2> ring)
        => ring.Select(q => LhkV(q.X, q.Y)).ToArray();

    /// Uses and verification flags share one plane, so their union is cut to
    /// the printable material.
    private static Geometry LhkFigure(
        Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Geometry accent)
    {
        // Bounds span the marks as well, so main and accent figures share one origin and overlay
        // exactly.
        var bounds = NameplatePlanarGeometry.Bounds([.. main, .. marks]);
        // Margin is 1/60 of the larger side but at least 1: bounds of 120 × 30 give 2, and 30 × 20
        // gives 0.5, raised to 1.
        var step = Math.Max(1, Math.Max(bounds.Width, bounds.Height) / 60);
        // Both figures get the same shifted origin, so the margin applies identically to skin and
        // marks.
        var left = bounds.Left - step;
        var top = bounds.Top + step;
        // With no marks the accent is built from an empty set, so the out parameter is assigned on
        // every path.
        accent = marks.Count > 0
            ? FigureGeometry(NameplatePlanarGeometry.Union(marks), left, top)
            : FigureGeometry([], left, top);
        return FigureGeometry(main, left, top);
    }

    /// Only the part of the ring wide `width` mm that passes material is
    /// drawn, so a pictogram row stays visibly "printed" or "omitted".
    private static Vector2[][] LhkOutline(Vector2[] ring, double width)
        => NameplatePlanarGeometry.Difference(
            [ring], NameplatePlanarGeometry.Offset([ring], -width));

    /// <summary>
    /// Side view: the skin is the union of each part's silhouette, and the reference shapes are
    /// drawn as accent marks.
    /// </summary>
    private static Geometry LightHookSideFigure(LightHookModel model, out Geometry accent)
    {
        var skin = NameplatePlanarGeometry.Union(
            model.Parts.Select(LightHookCoverGeometry.Silhouette));
        var marks = LightHookCoverGeometry.References(model)
            .ToList();
        return LhkFigure(skin, marks, out accent);
    }

    private static Geometry LightHookFrontFigure(LightHookModel model, out Geometry accent)
    {
        // When the model has no "plate" part, only the hook rectangle makes up the main figure.
        var plate = model.Part("plate");
        var parts = new List<Vector2[]>();
        if (plate is not null)
        {
            // Plate outline with each hole ring subtracted.
            parts.AddRange(NameplatePlanarGeometry.Difference(
                [LhkRing(plate.Outline)], plate.Holes.Select(LhkRing)));
        }
        // The hook root uses the first RootZ value when finite, otherwise ZC − T.
        var root = double.IsFinite(model.RootZ.Item1)
            ? model.RootZ.Item1
            : model.ZC - model.T;
        // Hook column of width B centred on x = 0, running from the root up to TipTop.
        parts.Add(LhkRect(-model.B / 2, root, model.B / 2, model.TipTop));

        var marks = new List<Vector2[]>();
        // Outline width scales with the plate: a PlateWidth of 40 gives 0.5, and a PlateWidth of 8
        // gives 0.1, which is raised to 0.2.
        var pen = Math.Max(0.2, model.PlateWidth / 80);
        // Tape marks appear only for style S01 with the tape both enabled and present.
        if (model.Style == "S01" && model.TapeUse && model.Tape is { } tape)
        {
            // The adhered length is where the tape sits on the plate, not the
            // pitch that makes a well correct -- S01-2.
            marks.AddRange(LhkOutline(LhkRing(tape.Outline), pen));
        }
        if (model.Style == "S02" && model.HeadDiameter is { } hole)
        {
            // The thrusting holes are reference, sizes are practice (S02-2):
            // the head diameter is overlaid so the well can be checked by eye.
            foreach (var head in model.Heads)
            {
                // Each head becomes a 32-segment circle of diameter `hole` centred at (X, Z),
                // drawn as a band `pen` wide.
                marks.AddRange(LhkOutline(
                    LhkRing(LightHookPolygons.Circle(head.X, head.Z, hole / 2, 32)), pen));
            }
        }
        return LhkFigure(NameplatePlanarGeometry.Union(parts), marks, out accent);
    }

    /// <summary>
    /// One column per series entry, spanning x from i to i + 0.8 with height 6. "hit" is all
    /// accent, "maybe" is accent below 3 and skin above, and any other value is all skin.
    /// </summary>
    private static Geometry LightHookPathFigure(LightHookPath path, out Geometry accent)
    {
        var skin = new List<Vector2[]>();
        var marks = new List<Vector2[]>();
        for (var i = 0; i < path.Series.Count; i++)
        {
            var left = i;
            var right = i + 0.8;
            switch (path.Series[i])
            {
                case "hit":
                    marks.Add(LhkRect(left, 0, right, 6));
                    break;
                case "maybe":
                    marks.Add(LhkRect(left, 0, right, 3));
                    skin.Add(LhkRect(left, 3, right, 6));
                    break;
                default:
                    skin.Add(LhkRect(left, 0, right, 6));
                    break;
            }
        }
        return LhkFigure([.. skin], marks, out accent);
    }
    /// <summary>
    /// Looks up the localized choice text and falls back to the raw value when no text exists.
    /// </summary>
    internal static string LightHookChoiceName(string field, string value)
        => TemplateUiText.Resolve(
            TemplateUiText.ChoiceKey(
                LightHookSettingsPresentation.Definition.AutomationPrefix,
                field,
                value),
            value);

    private string LightHookFieldLabel(string id)
    {
        // Reduced to the base id first, so both the panel lookup and the text key use the same id.
        id = LightHookTemplateDefinition.BaseOf(id);
        // The panel's own label wins; without a panel or entry, the localized field key is used,
        // with the resolver's label as fallback.
        return _lhkPanel?.Fields.TryGetValue(id, out var entry) == true
            ? entry.Label
            : TemplateUiText.Resolve(
                TemplateUiText.FieldKey(
                    LightHookSettingsPresentation.Definition.AutomationPrefix,
                    id),
                LightHookParameterResolver.Label(id));
    }

    internal static string LightHookRoleName(string role)
        => UiTexts[$"LightHook.Role.{role}"];

    /// <summary>
    /// Fixed precision for formatted numbers: two decimals here, three in LhkMm3 and one in
    /// LhkArea.
    /// </summary>
    private static string LhkMm(double value) => LightHookParameterResolver.R(value, 2);

    private static string LhkMm3(double value) => LightHookParameterResolver.R(value, 3);

    private static string LhkArea(double value) => LightHookParameterResolver.R(value, 1);

    /// <summary>
    /// Fewer than three components yields a dash instead of a size.
    /// </summary>
    private static string LhkT3(IReadOnlyList<double> size)
        => size.Count >= 3
            ? $"{LhkMm(size[0])} × {LhkMm(size[1])} × {LhkMm(size[2])} mm"
            : "—";

    /// Replaces only the data inside one core sentence: the same wording
    /// switches with the language, the *draft* still supplies the number and
    /// the dimension.
    internal static string? LightHookArgument(string? piece)
    {
        // Null means "no translation", so LightHookArgumentText then shows the raw piece.
        if (string.IsNullOrEmpty(piece))
        {
            return null;
        }
        // First try: the whole piece equals a placeholder-free fragment phrase.
        var whole = LightHookFragmentKey(piece);
        if (whole is not null)
        {
            return UiTexts[whole];
        }
        // Top-level only: a part may name a parameter group with its own
        // `、` separated list, and splitting through it would glue the joined
        // translations back together.
        var parts = LightHookTopLevelSplit(piece, "、");
        // A null result (unbalanced brackets) or a single part skips the list join and goes on to
        // template matching.
        if (parts is not null && parts.Length > 1)
        {
            var translated = parts.Select(LightHookArgument).ToArray();
            // If any part cannot be translated, the join is abandoned and the whole piece is tried
            // against templates instead.
            if (Array.TrueForAll(translated, i => i is not null))
            {
                return string.Join(
                    UiTexts["StorageLabel.Rules.NameSeparator"],
                    translated);
            }
        }
        // Template matching recurses back into LightHookArgument for each captured argument.
        var phrase = LightHookSubPhrase(piece);
        if (phrase is not null)
        {
            return phrase;
        }
        return null;
    }

    /// A top-level split that refuses to cut inside brackets. Returns null
    /// when the brackets do not balance.
    private static string[]? LightHookTopLevelSplit(string piece, string separator)
    {
        // ASCII and full-width parentheses count toward the same depth, so "a、b（c、d）" splits into
        // "a" and "b（c、d）".
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < piece.Length; i++)
        {
            var c = piece[i];
            if (c is '(' or '（')
            {
                depth++;
            }
            else if (c is ')' or '）')
            {
                // A closer without a matching opener aborts at once with null.
                if (--depth < 0)
                {
                    return null;
                }
            }
            else if (depth == 0 && string.CompareOrdinal(
                piece, i, separator, 0, separator.Length) == 0)
            {
                // The index skips the rest of the separator; the loop's own increment steps past
                // its last character.
                parts.Add(piece[start..i]);
                start = i + separator.Length;
                i += separator.Length - 1;
            }
        }
        if (depth != 0)
        {
            return null;
        }
        // The tail is always added: no separator gives one element, and a trailing separator gives
        // an empty last element.
        parts.Add(piece[start..]);
        return [.. parts];
    }

    private static string LightHookArgumentText(string piece)
        => LightHookArgument(piece) ?? piece;

    /// <summary>
    /// Only "body.bH" is renamed; every other fragment key is used verbatim after the prefix.
    /// </summary>
    internal static string LightHookArgKey(string fragment)
        => $"LightHook.Arg.{(fragment == "body.bH" ? "body.BodyHeight" : fragment)}";

    /// <summary>
    /// Fragment keys are the phrase keys starting with a lowercase letter; empty keys are excluded.
    /// </summary>
    private static bool IsLightHookFragment(string key)
        => key.Length > 0 && char.IsLower(key[0]);

    private static string? LightHookFragmentKey(string piece)
    {
        // Only placeholder-free phrases that match the piece exactly count; templates containing
        // '{' are left to LightHookSubPhrase.
        var hit = LightHookParameterResolver.Phrases
            .FirstOrDefault(p => IsLightHookFragment(p.Key)
                && p.Value == piece
                && !p.Value.Contains('{', StringComparison.Ordinal));
        // The null Key check detects that no phrase matched.
        return hit.Key is null ? null : LightHookArgKey(hit.Key);
    }

    private static string? LightHookSubPhrase(string piece)
    {
        foreach (var candidate in LightHookSubPhrases.Value)
        {
            var (key, template) = candidate;
            // Each single-digit placeholder becomes a lazy capture and the literal text is
            // escaped, so "{0} of {1}" yields ^(.+?)\ of\ (.+?)$. Each regex is compiled once per
            // template and limited to 200 ms.
            var matcher = LightHookPhrasePatterns.GetOrAdd(template, static t => new Regex(
                "^" + string.Join("(.+?)",
                    Regex.Split(t, @"\{\d\}").Select(Regex.Escape)) + "$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200)));
            Match match;
            try
            {
                match = matcher.Match(piece);
            }
            catch (RegexMatchTimeoutException)
            {
                // A template that times out is skipped rather than failing the translation.
                continue;
            }
            if (!match.Success)
            {
                continue;
            }
            // Group 0 is the whole match and is skipped; each capture is translated recursively or
            // kept raw.
            var args = match.Groups.Cast<Group>().Skip(1)
                // Nested pairs stay translatable per fragment.
                .Select(g => LightHookArgument(g.Value) ?? g.Value)
                .Cast<object>().ToArray();
            // The first matching template wins, so the order of LightHookSubPhrases decides
            // ambiguous pieces.
            return UiTexts.Format(LightHookArgKey(key), args);
        }
        return null;
    }

    /// <summary>
    /// With a bound panel its localizer translates the arguments; otherwise the static fragment
    /// translation is used.
    /// </summary>
    private string LightHookIssueText(string code, string message)
        => TemplateSharedText.Resolve(
            code,
            message,
            _lhkPanel is { } panel ? panel.LocalizeArgument : LightHookArgumentText);

    /// Short form for the viewport legend: only the text before the first
    /// colon or full stop is kept.
    private string LightHookIssueHead(string code, string message)
    {
        var full = LightHookIssueText(code, message);
        // "Too short: 3 mm" becomes "Too short"; a cut at index 0 keeps the full text rather than
        // an empty one.
        var cut = full.IndexOfAny(['：', ':', '。']);
        return cut > 0 ? full[..cut] : full;
    }

    private static string LightHookPathLabel(LightHookModel model, int progress)
    {
        // Phase text for the given progress, with the action label appended when the pose has a
        // labelled item.
        var pose = LightHookParameterResolver.PathPose(model, progress);
        var phase = LightHookArgumentText(pose.Phase);
        var item = pose.Item;
        if (item is not null
            && !string.IsNullOrEmpty(item.Label))
        {
            return UiTexts.Format("LightHook.View.PhaseAction", phase, LightHookArgumentText(item.Label));
        }
        return phase;
    }

    private static string LightHookFirstSeen(LightHookIssueContext context)
    {
        // A non-finite progress or a missing phase yields an empty string instead of a sentence.
        if (!double.IsFinite(context.Progress) || string.IsNullOrEmpty(context.Phase))
        {
            return "";
        }
        var step = UiTexts.Format(
            "LightHook.Arg.issue.first",
            LightHookParameterResolver.R(context.Progress, 0),
            LightHookArgumentText(context.Phase));
        // When AfterMaybe is set, the "maybe" clause follows the first-seen step after the clause
        // separator.
        return context.AfterMaybe
            ? step + UiTexts["LightHook.Arg.ClauseSeparator"]
                + UiTexts["LightHook.Arg.issue.firstMaybe"]
            : step;
    }

    private static string LhkInt(int value)
        => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Outside an edit these report fixed defaults: mode "use", reference level 2, references
    /// shown, not translucent and no region.
    /// </summary>
    public string LightHookViewMode => _lhkEdit is null ? "use" : _lhkViewMode;

    public int LightHookProgress => _lhkProgress;

    public int LightHookReferenceLevel => _lhkEdit is null ? 2 : _lhkReference;

    public bool IsLightHookReferenceShown => _lhkEdit is null || _lhkReference > 0;

    public bool IsLightHookTranslucent => _lhkEdit is not null && _lhkTranslucent;

    public string LightHookSection => _lhkSection;

    public string? LightHookRegion => _lhkEdit is null ? null : _lhkRegion;

    /// `Edit Parameters` remains the writing entry; this is a local observation
    /// copy of the part at the same location, never the host's target.
    private CadPartSetTemplateInstance? LightHookObservedInstance(CadDocument document)
    {
        // Copied into a local so the lambda below reads one consistent value.
        var edit = _lhkEdit;
        // The fallback applies only while editing: with an edit but no matching part set in the
        // document, _lhkResult is returned.
        return edit is null
            ? null
            : CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)
                ?.Instance ?? _lhkResult;
    }

    /// <summary>
    /// A diagnostic model takes precedence; otherwise only a result already in the resolver cache
    /// is used.
    /// </summary>
    private LightHookModel? LightHookDisplayedModel(CadPartSetTemplateInstance? instance)
        => _lhkDiagnostic?.Model
            ?? (instance is null ? null : LightHookParameterResolver.TryCached(instance.Parameters));

    private string? LightHookDisplayedStyle(CadPartSetTemplateInstance? shown)
        => _lhkDiagnostic?.Model.Style
            ?? (shown is null ? null : LightHookParameterResolver.E(shown.Parameters, "style"));

    public void SetLightHookViewMode(string mode)
    {
        // No-op outside an edit, when the mode is unchanged, or for a mode not in
        // LightHookViewModes.
        if (_lhkEdit is null || _lhkViewMode == mode || !LightHookViewModes.Contains(mode))
        {
            return;
        }
        if (mode == "path")
        {
            // Entering the path view restarts the path at 0.
            _lhkProgress = 0;
        }
        _lhkViewMode = mode;
        OnPropertyChanged(nameof(LightHookViewMode));
        OnPropertyChanged(nameof(LightHookProgress));
        RefreshLightHookObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// The slider pushes a path state, so persistent point marks only exist in
    /// the path view.
    public void SetLightHookProgress(int progress)
    {
        if (_lhkEdit is null)
        {
            return;
        }
        // Out-of-range values are pinned, so 150 becomes 100 and −5 becomes 0; moving the slider
        // always forces path mode.
        var clamped = Math.Clamp(progress, 0, 100);
        // Returns early only when already in path mode at the same value; from another mode, the
        // same value still switches views.
        if (_lhkViewMode == "path" && _lhkProgress == clamped)
        {
            return;
        }
        _lhkProgress = clamped;
        _lhkViewMode = "path";
        OnPropertyChanged(nameof(LightHookProgress));
        OnPropertyChanged(nameof(LightHookViewMode));
        RefreshLightHookObservation();
        RefreshLightHookPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetLightHookSection(string section)
    {
        // Only "hook" and "hole" are accepted.
        if (_lhkEdit is null || section is not ("hook" or "hole"))
        {
            return;
        }
        var shown = LightHookObservedInstance(_session.PreviewDocument);
        // The hole section is offered only when the displayed style is S02.
        if (section == "hole" && LightHookDisplayedStyle(shown) != "S02")
        {
            return;
        }
        // Change is computed before assignment; when nothing changed, the fields are rewritten
        // with equal values and no notifications fire.
        var changed = _lhkSection != section || _lhkViewMode != "section";
        _lhkSection = section;
        _lhkViewMode = "section";
        if (!changed)
        {
            return;
        }
        OnPropertyChanged(nameof(LightHookSection));
        OnPropertyChanged(nameof(LightHookViewMode));
        RefreshLightHookObservation();
        RefreshLightHookPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CycleLightHookReference()
    {
        if (_lhkEdit is null)
        {
            return;
        }
        // Cycles 2 → 1 → 0 → 2; any unexpected value restarts at 2.
        _lhkReference = _lhkReference switch { 1 => 0, 2 => 1, _ => 2 };
        OnPropertyChanged(nameof(LightHookReferenceLevel));
        OnPropertyChanged(nameof(IsLightHookReferenceShown));
        RefreshLightHookObservation();
        RefreshViewportDimensions();
    }

    public void SetLightHookTranslucent(bool on)
    {
        if (_lhkEdit is null || _lhkTranslucent == on)
        {
            return;
        }
        _lhkTranslucent = on;
        OnPropertyChanged(nameof(IsLightHookTranslucent));
        // Translucency changes only the rendering, so the panel and dimensions are not refreshed.
        RefreshLightHookObservation();
        SchedulePreviewRefresh(true);
    }

    /// Region -> settings tab and group. `null` means the region is not a
    /// setting at all and is not selectable.
    private static (string Group, string Section)? LightHookRegionGroup(string? region)
        => region switch
        {
            "tape" => ("hook", "tape"),
            "hole" => ("hook", "hole"),
            "hook" => ("hook", "hook"),
            "frame" => ("hook", "frame"),
            _ => null,
        };

    /// <summary>
    /// A plate maps to "hole" for S02 and to "tape" otherwise; unknown tags give null and are not
    /// selectable.
    /// </summary>
    private static string? LightHookRegionOf(string tag, string style)
        => tag switch
        {
            "plate" => style == "S02" ? "hole" : "tape",
            "hook" or "fillet" or "gusset" => "hook",
            "frame" => "frame",
            _ => null,
        };

    /// A click in the viewport picks the *coordinate*, because that is what
    /// meets the eye; the parameter follows it. Geometry is still never an
    /// edit target.
    public void SelectLightHookRegion(string? region)
    {
        // A null or unknown region returns before `_lhkRegion` changes, so the previous selection
        // stays.
        if (_lhkEdit is null || _lhkPanel is not { } vm
            || LightHookRegionGroup(region) is not (var group, var section))
        {
            return;
        }
        _lhkRegion = region;
        OnPropertyChanged(nameof(LightHookRegion));
        // Visible tabs are preferred; when none are visible, all tabs are searched.
        var tab = (vm.VisibleTabs.Count > 0 ? vm.VisibleTabs : vm.Tabs)
            .FirstOrDefault(t => t.Id == group);
        if (tab is not null && !ReferenceEquals(vm.SelectedTab, tab))
        {
            vm.SelectedTab = tab;
        }
        // If no tab matched the group, the search runs in whatever tab is already selected.
        var block = vm.SelectedTab?.Groups.FirstOrDefault(g => g.Id == section);
        if (block is not null)
        {
            block.IsExpanded = true;
            if (block.BlockId is { } id)
            {
                vm.RevealBlock(id);
            }
        }
        // The markers follow: they gather around the same group that was
        // just opened.
        RefreshLightHookPanel();
        // The status is passed as a delegate, so the text is produced when the panel evaluates it;
        // the default branch is reached only by "tape", since the guard admits only four regions.
        vm.SetLocalizedStatus(() => CadTexts.Format(
            "LightHook.Host.RegionPicked",
            CadTexts[region switch
            {
                "hole" => "LightHook.Region.hole",
                "hook" => "LightHook.Region.hook",
                "frame" => "LightHook.Region.frame",
                _ => "LightHook.Region.tape",
            }]));
    }
}
