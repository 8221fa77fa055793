/*
 * Drives the toothbrush rack template's preview: which view mode is shown (use, section, pull,
 * clean, print), the pull or clean progress, the reference level and translucency, plus text
 * helpers that turn rack diagnostics into localized labels. Each public setter does nothing unless
 * a rack edit is active (_tbrEdit). Otherwise it updates its backing field, raises change
 * notifications, refreshes the observation and then re-renders the preview or viewport. Model,
 * style and outputs come from the diagnostic draft (_tbrDiagnostic) when there is one, else from
 * the stored instance. ToothbrushRackArgument recursively translates argument fragments for issue
 * messages, and ToothbrushRackSentenceHead cuts a message down to its first clause.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.ToothbrushRack;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Percentage from 0 to 100, clamped in SetToothbrushRackProgress and reset to 0 whenever pull
    /// or clean mode is entered.
    /// </summary>
    private int _tbrProgress;
    private bool _tbrTranslucent;

    /// <summary>
    /// Preset progress stops for pull and clean; SetToothbrushRackProgress itself accepts any value
    /// in 0–100, not only these.
    /// </summary>
    public static IReadOnlyList<int> ToothbrushRackPullSteps { get; } = [0, 20, 40, 60, 80, 100];
    public static IReadOnlyList<int> ToothbrushRackCleanSteps { get; } = [0, 25, 50, 75, 100];
    /// <summary>
    /// Only style "S03" adds the clean mode; every other style gets use, section, pull and print.
    /// </summary>
    private static IReadOnlyList<string> ToothbrushRackViewModes(string? style) =>
        style switch
        {
            "S03" => ["use", "section", "pull", "clean", "print"],
            _ => ["use", "section", "pull", "print"]
        };
    /// <summary>
    /// Null when there is neither a diagnostic draft nor a shown instance; callers then treat every
    /// mode except "use" as unavailable.
    /// </summary>
    private string? ToothbrushRackDisplayedStyle(CadPartSetTemplateInstance? shown) =>
        _tbrDiagnostic?.Model.Style ??
        (shown is null ? null : ToothbrushRackParameterResolver.E(shown.Parameters, "style"));
    /// <summary>
    /// Without an active edit these getters report fixed defaults: mode "use", reference level 35
    /// and shown, not translucent.
    /// </summary>
    public string ToothbrushRackViewMode => _tbrEdit is null ? "use" : _tbrViewMode;
    public int ToothbrushRackProgress => _tbrProgress;
    public int ToothbrushRackReferenceLevel => _tbrEdit is null ? 35 : _tbrReference;
    public bool IsToothbrushRackReferenceShown => _tbrEdit is null || _tbrReference > 0;
    public bool IsToothbrushRackTranslucent => _tbrEdit is not null && _tbrTranslucent;
    /// <summary>
    /// Looks the edited instance up by InstanceId in the given document and falls back to
    /// _tbrResult when the document lacks it.
    /// </summary>
    private CadPartSetTemplateInstance? ToothbrushRackObservedInstance(CadDocument document)
    {
        if (_tbrEdit is not { } edit) return null;
        return CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(location => location.Instance.InstanceId == edit.InstanceId)?.Instance
            ?? _tbrResult;
    }

    private ToothbrushRackModel? ToothbrushRackDisplayedModel(CadPartSetTemplateInstance? instance) =>
        _tbrDiagnostic?.Model ??
        (instance is null ? null : ToothbrushRackParameterResolver.TryCached(instance.Parameters));

    /// <summary>
    /// With a diagnostic, outputs are rebuilt from the draft's members, meshes and poses; a
    /// single-member draft is labelled _tbrName alone, otherwise "_tbrName · role".
    /// </summary>
    private IReadOnlyList<CadPartSetTemplateOutput> ToothbrushRackDisplayedOutputs(CadPartSetTemplateInstance instance) =>
        _tbrDiagnostic is { } diagnostic
            ? TemplateDisplayedOutputs(
                instance,
                diagnostic.Model.Members,
                diagnostic.Meshes,
                diagnostic.Poses,
                role => diagnostic.Model.Members.Count == 1 ? _tbrName : $"{_tbrName} · {ToothbrushRackRoleName(role)}")
            : instance.Outputs;

    /// <summary>
    /// False whenever there is no diagnostic, so the stored members are kept.
    /// </summary>
    private bool ToothbrushRackDraftReplacesMembers(CadPartSetTemplateInstance instance) =>
        _tbrDiagnostic is { } diagnostic && !TemplateDraftSameMembers(diagnostic.Model.Members, instance);

    private IReadOnlyList<string> ToothbrushRackShownRoles()
    {
        if (ToothbrushRackObservedInstance(_session.PreviewDocument) is not { } instance)
        {
            // No observable instance, so the roles already tracked in _tbrItemIds stand in.
            return _tbrItemIds.Keys.ToArray();
        }

        List<string> roles = [];
        roles.AddRange(ToothbrushRackDisplayedOutputs(instance).Select(output => output.Role));
        return roles;
    }

    /// <summary>
    /// "use" is always accepted. Any other mode must be listed for the displayed style, so "clean"
    /// is refused unless the style is S03, and every non-use mode is refused when the style is
    /// unknown.
    /// </summary>
    public void SetToothbrushRackViewMode(string mode)
    {
        if (_tbrEdit is null || _tbrViewMode == mode)
        {
            return;
        }
        var instance = ToothbrushRackObservedInstance(_session.PreviewDocument);
        if (mode != "use" && (ToothbrushRackDisplayedStyle(instance) is not { } style || !ToothbrushRackViewModes(style).Contains(mode)))
        {
            return;
        }

        // Entering pull or clean always starts from progress 0.
        if (mode is "pull" or "clean")
        {
            _tbrProgress = 0;
        }
        _tbrViewMode = mode;
        OnPropertyChanged(nameof(ToothbrushRackViewMode));
        OnPropertyChanged(nameof(ToothbrushRackProgress));
        RefreshToothbrushRackObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Clamps first, so 130 becomes 100 and -5 becomes 0. Outside pull or clean it switches to
    /// pull, without checking the style's mode list.
    /// </summary>
    public void SetToothbrushRackProgress(int progress)
    {
        if (_tbrEdit is null)
        {
            return;
        }
        var value = Math.Clamp(progress, 0, 100);
        var mode = _tbrViewMode is "pull" or "clean" ? _tbrViewMode : "pull";
        if (_tbrViewMode == mode && _tbrProgress == value)
        {
            return;
        }
        _tbrProgress = value;
        _tbrViewMode = mode;
        OnPropertyChanged(nameof(ToothbrushRackProgress));
        OnPropertyChanged(nameof(ToothbrushRackViewMode));
        RefreshToothbrushRackObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CycleToothbrushRackReference()
    {
        if (_tbrEdit is null)
        {
            return;
        }
        // Cycles 35 → 70 → 0 → 35, and any other value restarts at 35; level 0 makes
        // IsToothbrushRackReferenceShown false. Unlike the other setters it schedules no preview
        // refresh.
        _tbrReference = _tbrReference switch { 35 => 70, 70 => 0, _ => 35 };
        OnPropertyChanged(nameof(ToothbrushRackReferenceLevel));
        OnPropertyChanged(nameof(IsToothbrushRackReferenceShown));
        RefreshToothbrushRackObservation();
        RefreshViewportDimensions();
    }

    public void SetToothbrushRackTranslucent(bool on)
    {
        if (_tbrEdit is null || _tbrTranslucent == on)
        {
            return;
        }
        _tbrTranslucent = on;
        OnPropertyChanged(nameof(IsToothbrushRackTranslucent));
        RefreshToothbrushRackObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Cuts every part except the drip tray at the position's section X and unions the cuts into
    /// the body. The accent holds the brush cross-sections at that slot plus their outlines at 60%
    /// and 100% of the pull pose.
    /// </summary>
    private static Geometry? ToothbrushRackPullFigure(ToothbrushRackModel model, string position, out Geometry accent)
    {
        var xs = ToothbrushRackGenerator.SectionX(model, position);
        var body = NameplatePlanarGeometry.Union(model.Parts.Where(p => p.Role != "dripTray")
            .SelectMany(p => ToothbrushRackCoverGeometry.Section(model, p, xs)));
        List<Vector2[]> accentSet = [];
        var point = model.PointOf(position);
        // The accent is built only when the position has a point, its slot is in use, and its pull
        // state is neither "off" nor "unknown"; otherwise the accent set stays empty.
        if (point is not null && model.Slots.TryGetValue(position, out var slot) && slot.Use && model.Pull.TryGetValue(position, out var pull) && pull.State is not ("off" or "unknown"))
        {
            // Keeps a brush ring if any vertex's negated X lies within one slot diameter of the
            // point's Y.
            var brushes = ToothbrushRackCoverGeometry.BrushSection(model, xs).Where(r => r.Any(v => Math.Abs(-v.X - point.Y) <= slot.Need.Diameter)).ToArray();
            accentSet.AddRange(brushes);
            foreach (var p in new[] { 60, 100 })
            {
                var m = model.PullPose(position, p).Move;
                // The pose move shifts X by −Y and Y by +Z; outline width is H/80 but at least
                // 0.2, e.g. H = 40 gives 0.5.
                foreach (var set in brushes) accentSet.AddRange(TbrOutline(set.Select(v => TbrV(v.X - m.Y, v.Y + m.Z)).ToArray(), Math.Max(.2, model.H / 80)));
            }
        }
        return TbrFigure(body, accentSet, out accent);
    }

    internal static string ToothbrushRackChoiceName(string field, string value) =>
        TemplateUiText.Resolve(TemplateUiText.ChoiceKey(ToothbrushRackSettingsPresentation.Definition.AutomationPrefix, field, value), value);

    /// <summary>
    /// Normalizes the id to its base first; the panel's label wins, else the text key is resolved
    /// with the resolver's label as fallback.
    /// </summary>
    private string ToothbrushRackFieldLabel(string id)
    {
        id = ToothbrushRackTemplateDefinition.BaseOf(id);
        return _tbrPanel?.Fields.TryGetValue(id, out var field) == true
            ? field.Label
            : TemplateUiText.Resolve(TemplateUiText.FieldKey(ToothbrushRackSettingsPresentation.Definition.AutomationPrefix, id), ToothbrushRackParameterResolver.Label(id));
    }

    internal static string ToothbrushRackRoleName(string role) => UiTexts[$"ToothbrushRack.Role.{role}"];
    /// <summary>
    /// Millimetres to two decimals; TbrMl divides cubic millimetres by 1000 to get millilitres, and
    /// TbrT3 prints a dash for fewer than three sizes.
    /// </summary>
    private static string TbrMm(double value) => ToothbrushRackParameterResolver.R(value, 2);
    private static string TbrMl(double mm3) => ToothbrushRackParameterResolver.R(mm3 / 1000, 3);
    private static string TbrT3(IReadOnlyList<double> size) => size.Count >= 3 ? $"{TbrMm(size[0])} × {TbrMm(size[1])} × {TbrMm(size[2])} mm" : "—";

    /// <summary>
    /// Null unless the slot is in use, a layout exists and the cell width is finite. A rectangular
    /// handle with fixed orientation gives gaps G and L. For example orient 'y' with A=20, B=10,
    /// cell width 30 and depth 50 gives G=20 and L=30, with C left NaN.
    /// </summary>
    private static (bool Rect, string Orient, double A, double B, double D, double G, double L, double C)? ToothbrushRackCellFit(ToothbrushRackModel model, ToothbrushRackSlot slot, ToothbrushRackPoint point)
    {
        if (slot is not { Use: true } || model.Layout is not { } layout || !double.IsFinite(point.CellWidth))
        {
            return null;
        }
        var depth = layout.NetDepth;
        var diameter = slot.Need.Diameter;
        if (slot.Handle.Rect is { } rect && slot.Orient is 'x' or 'y')
        {
            var vertical = slot.Orient == 'y';
            return (true, UiTexts[$"ToothbrushRack.Orient.{slot.Orient}"], rect.A, rect.B, diameter,
                point.CellWidth - (vertical ? rect.B : rect.A), depth - (vertical ? rect.A : rect.B), double.NaN);
        }
        // Round case: C = min(cell width, depth) − diameter, e.g. 30, 25 and 18 give 7; a
        // non-finite diameter yields null.
        return double.IsFinite(diameter)
            ? (false, "", double.NaN, double.NaN, diameter, double.NaN, double.NaN, Math.Min(point.CellWidth, depth) - diameter)
            : null;
    }

    /// <summary>
    /// Null without a rectangular handle; an unfixed orientation is worded differently for the
    /// "holes" form and for cells.
    /// </summary>
    private static string? ToothbrushRackOrientText(ToothbrushRackModel model, ToothbrushRackSlot slot) =>
        slot.Handle.Rect is { } rect
            ? slot.Orient is 'x' or 'y'
                ? UiTexts.Format("ToothbrushRack.Hole.OrientFixed", TbrMm(rect.A), UiTexts[$"ToothbrushRack.Orient.{slot.Orient}"])
                : model.Form == "holes"
                    ? UiTexts.Format("ToothbrushRack.Hole.OrientRotHoles", TbrMm(slot.Need.Diameter))
                    : UiTexts["ToothbrushRack.Hole.OrientRotCells"]
            : null;
    /// <summary>
    /// Tries role names, then exact literal fragments, then a top-level split on "、" and then "；",
    /// then regex fragments whose captured groups are translated recursively. Returns null when
    /// nothing applies.
    /// </summary>
    internal static string? ToothbrushRackArgument(string? piece)
    {
        if (string.IsNullOrEmpty(piece))
        {
            return null;
        }
        if (new[] { "body", "rack", "dripTray" }.FirstOrDefault(role => ToothbrushRackTemplateDefinition.RoleName(role) == piece) is { } role)
        {
            return ToothbrushRackRoleName(role);
        }
        foreach (var fragment in ToothbrushRackFragments.Value)
        {
            var (key, literal, regex) = fragment;
            if (regex is null && literal == piece)
            {
                return UiTexts[$"ToothbrushRack.Arg.{key}"];
            }
        }
        foreach (var (separator, clause) in new[] { ("、", "StorageLabel.Rules.NameSeparator"), ("；", "ToothbrushRack.Arg.ClauseSeparator") })
        {
            var items = ToothbrushRackTopLevelSplit(piece, separator);
            if (items is { Length: > 1 })
            {
                // Every item must translate or be plain, otherwise this separator is abandoned and
                // the next one is tried.
                var translated = items.Select(item => ToothbrushRackArgument(item) ?? (ToothbrushRackPlain(item) ? item : null)).ToArray();
                if (translated.All(item => item is not null))
                {
                    return string.Join(UiTexts[clause], translated);
                }
            }
        }
        foreach (var fragment in ToothbrushRackFragments.Value)
        {
            var (key, _, regex) = fragment;
            if (regex is null)
            {
                continue;
            }
            Match match;
            // A regex that times out is skipped rather than failing the whole translation.
            try { match = regex.Match(piece); } catch (RegexMatchTimeoutException) { continue; }
            if (match.Success)
            {
                var values = match.Groups.Cast<Group>().Skip(1).Select(g => (object)(ToothbrushRackArgument(g.Value) ?? g.Value)).ToArray();
                return UiTexts.Format($"ToothbrushRack.Arg.{key}", values);
            }
        }
        return null;
    }

    /// <summary>
    /// Plain pieces are T1–T6 or a number with optional Ø, minus or plus sign and "mm", e.g. "Ø12.5
    /// mm".
    /// </summary>
    private static bool ToothbrushRackPlain(string piece) =>
        Regex.IsMatch(piece, @"^(T[1-6]|[Ø−\-+]?\d+(\.\d+)?( ?mm)?)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Splits only outside ASCII or full-width brackets, so "a、b(c、d)" gives ["a", "b(c、d)"].
    /// Unbalanced brackets give null, and a piece without the separator gives a single item.
    /// </summary>
    private static string[]? ToothbrushRackTopLevelSplit(string piece, string separator)
    {
        List<string> values = [];
        int depth = 0, start = 0;
        for (var i = 0; i < piece.Length; i++)
        {
            var c = piece[i];
            if (c is '(' or '（')
            {
                ++depth;
            }
            else if (c is ')' or '）')
            {
                if (--depth < 0)
                {
                    return null;
                }
            }
            else if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
            {
                values.Add(piece[start..i]);
                start = i + separator.Length;
                // Skips the rest of a multi-character separator; the loop increment covers the
                // last character.
                i += separator.Length - 1;
            }
        }
        if (depth != 0)
        {
            return null;
        }
        values.Add(piece[start..]);
        return values.ToArray();
    }
    private static string ToothbrushRackArgumentText(string? piece) => ToothbrushRackArgument(piece) ?? piece!;
    private string ToothbrushRackIssueText(string? code, string message)
    {
        // Drops a trailing ".digits" suffix so numbered variants of a code share one text key;
        // arguments are localized by the panel when one exists.
        var key = code is null ? null : Regex.Replace(code, @"\.\d+$", "");
        return TemplateSharedText.Resolve(key, message, _tbrPanel is null ? ToothbrushRackArgumentText : _tbrPanel.LocalizeArgument);
    }
    private string ToothbrushRackIssueHead(string? code, string message) =>
        ToothbrushRackSentenceHead(ToothbrushRackIssueText(code, message));

    /// <summary>
    /// Stops at the first top-level ';', '。', '；', or a '.' followed by whitespace or the end, so
    /// "12.5" is not cut. For example "Too deep (12 mm). Reduce." becomes "Too deep (12 mm)", and
    /// the trailing bracket group is then dropped, leaving "Too deep".
    /// </summary>
    internal static string ToothbrushRackSentenceHead(string text)
    {
        var depth = 0;
        var stop = text.Length;
        for (var i = 0; i < text.Length && stop == text.Length; i++)
        {
            var c = text[i];
            if (c is '(' or '（')
            {
                ++depth;
            }
            else if (c is ')' or '）')
            {
                // Floored at 0 so a stray closing bracket cannot hide later stops.
                depth = Math.Max(0, depth - 1);
            }
            else if (depth == 0 && (c is ';' or '。' or '；' || (c == '.' && (i + 1 == text.Length || char.IsWhiteSpace(text[i + 1])))))
            {
                stop = i;
            }
        }

        var head = text[..stop].TrimEnd();
        if (head.Length > 0 && head[^1] is ')' or '）')
        {
            depth = 0;
            for (var right = head.Length - 1; right >= 0; right--)
            {
                var c = head[right];
                if (c is ')' or '）')
                {
                    ++depth;
                }
                else if (c is '(' or '（' && --depth == 0)
                {
                    // A head that is one whole bracket group is kept as it is rather than emptied.
                    if (right > 0)
                    {
                        head = head[..right].TrimEnd();
                    }
                    break;
                }
            }
        }
        // An empty head falls back to the full text.
        return head.Length == 0 ? text : head;
    }

    private string ToothbrushRackFieldPlace(TemplateSettingsViewModel vm, string? field, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (field is null)
        {
            return TemplateFieldPlace(vm, null);
        }
        field = ToothbrushRackTemplateDefinition.BaseOf(field);
        var place = TemplateFieldPlace(vm, field);
        // Fields that are not brush fields keep the plain place; brush fields are prefixed with a
        // position label taken from the key.
        if (ToothbrushRackTemplateDefinition.SplitBrushId(field) is not (var key, _))
        {
            return place;
        }
        var label = key == "cm"
            ? CadTexts["ToothbrushRack.Position.Common"]
            : ToothbrushRackParameterResolver.PositionLabel(values, key[4..]);
        return CadTexts.Format("ToothbrushRack.Position.Place", label, place);
    }

    private static string ToothbrushRackPullLabel(ToothbrushRackModel model, string id, double progress) =>
        ToothbrushRackArgumentText(ToothbrushRackParameterResolver.PullLabel(model, id, progress));
    private static string ToothbrushRackCleanLabel(ToothbrushRackModel model, double progress) =>
        ToothbrushRackArgumentText(ToothbrushRackParameterResolver.CleanLabel(model, progress));
}
