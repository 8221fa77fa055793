/*
 * Keeps the BagClip editing view state (view mode, process progress, reference level,
 * translucency), turns BagClip models into flat preview figures, and localizes argument, issue,
 * label and phase text. Every public setter does nothing unless an edit is open (_bgcEdit
 * non-null), then stores the new value, raises property-changed for each affected property and
 * calls the observation, preview and viewport refresh helpers. Displayed model, outputs and style
 * come from the current diagnostic when one exists, and otherwise from the observed instance.
 * Argument text is translated recursively: a role name, then an exact fragment, then a list split
 * on a known separator, then a regex fragment.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
namespace Brinelor.Desktop.App.ViewModels
{
    /// <summary>
    /// BagClip 模板的查看状态：视图模式（使用/拆分/路线）、过程 0–100、
    /// 参考级别、透明度与路线时间线。
    /// </summary>
    public sealed partial class CadEditorViewModel : ObservableObject
    {

        /// <summary>
        /// Settings panel; when null, field labels fall back to template UI text and issue
        /// arguments are localized through BagClipArgumentText.
        /// </summary>
        private TemplateSettingsViewModel? _bgcPanel;
        /// <summary>
        /// Fallback that BagClipObservedInstance returns when no part set in the document carries
        /// the edited instance id.
        /// </summary>
        private CadPartSetTemplateInstance? _bgcResult;

        /// <summary>
        /// Stored translucency; IsBagClipTranslucent reports it only while an edit is open.
        /// </summary>
        private bool _bgcTranslucent;

        /// <summary>Cross-section of the parts at the middle of the segment.</summary>
        private static Geometry BagClipSlideFigure(BagClipModel model, out Geometry accent)
        {
            // The section plane sits halfway along the segment, e.g. a segment of (10, 30) gives
            // 20.
            double plane = (model.Segment.Item1 + model.Segment.Item2) / 2;
            var solids = new List<Vector2[]>();
            foreach (var part in model.Parts)
            {
                // An x-axis part contributes its whole outline when its A0..A1 range contains the
                // plane; parts with any axis other than 'x' or 'z' are skipped.
                if (part.Axis == 'x' && part.A0 <= plane && part.A1 >= plane)
                {
                    solids.Add(BgcRing(part.Outline));
                }
                else if (part.Axis == 'z')
                {
                    // A z-axis part is tested by the X extent of its outline and contributes a
                    // rectangle spanning its outline's Y range and A0..A1.
                    double lo = part.Outline.Min(q => q.X);
                    if (lo <= plane && part.Outline.Max(q => q.X) >= plane)
                    {
                        solids.Add(BgcRect(part.Outline.Min(q => q.Y), part.A0,
                            part.Outline.Max(q => q.Y), part.A1));
                    }
                }
            }
            var window = new List<Vector2[]>();
            // The window is added only when the bag is used and has positive thickness; it is 4
            // wider than the band.
            if (model.Bag.Use && model.Bag.T > 0)
            {
                window.Add(BgcRect(0, 0, model.BandWidth + 4, model.Bag.T));
            }
            // Solids are unioned first so overlapping parts give one outline, with the window
            // passed as the second list.
            return BgcFigure(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(solids), window, out accent);
        }

        /// <summary>The elastic profile, with the deformed profile outlined when the opening needs it.</summary>
        private static Geometry BagClipElasticFigure(BagClipModel model, out Geometry accent)
        {
            var solids = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union([BgcRing(model.Profile)]);
            var holes = new List<Vector2[]>();
            BagClipOpen? open = model.Open;
            // A null Open, or a need at or below the tolerance, leaves the profile without a
            // deformed outline.
            if (open is { Need: > SplitCollarAxisRotationTolerance })
            {
                // The reserve grows with body length but never drops below 0.15, e.g. a length of
                // 90 gives 0.3, while 30 gives 0.1 and so 0.15.
                double reserve = Math.Max(0.15, model.BodyLength / 300);
                holes.AddRange(BgcOutline(BgcRing(
                    BagClipParameterResolver.DeformedProfile(model, open.Need)), reserve));
            }
            return BgcFigure(solids, holes, out accent);
        }

        /// <summary>One bar per sample; hits, maybes and presses go to the accent.</summary>
        private static Geometry BagClipTimelineFigure(BagClipPath path, out Geometry accent)
        {
            var trail = new List<Vector2[]>();
            var marker = new List<Vector2[]>();
            // Sample i becomes a bar from x = i to i + 0.85, leaving a 0.15 gap before the next
            // bar.
            for (int i = 0; i < path.Series.Count; i++)
            {
                string state = path.Series[i];
                // Bar height is 6 for "hit", 4.5 for "maybe" or "press", and 3 for any other
                // state.
                var lamp = BgcRect(i, 0, i + 0.85, state == "hit" ? 6 :
                    state == "maybe" || state == "press" ? 4.5 : 3);
                if (state == "hit" || state == "maybe" || state == "press")
                {
                    marker.Add(lamp);
                }
                else
                {
                    trail.Add(lamp);
                }
            }
            // When every sample is a marker, or the series is empty, a tiny rectangle keeps the
            // solid list passed to BgcFigure non-empty.
            if (trail.Count == 0)
            {
                trail.Add(BgcRect(0, 0, 0.01, 0.01));
            }
            return BgcFigure([.. trail], marker, out accent);
        }

        /// <summary>Localized name of a choice value; the value itself when no text exists.</summary>
        internal static string BagClipChoiceName(string field, string value) =>
            TemplateUiText.Resolve(
                TemplateUiText.ChoiceKey(
                    BagClipSettingsPresentation.Definition.AutomationPrefix,
                    field,
                    value),
                value);

        private string BagClipFieldLabel(string id)
        {
            // Field ids are reduced to their base id first, so label lookups in the panel and in
            // the text tables use that base.
            id = BagClipTemplateDefinition.BaseOf(id);
            // The panel's own label wins; without a panel or matching field, the template text is
            // resolved with the resolver's label as fallback.
            return _bgcPanel?.Fields.TryGetValue(id, out var field) == true
                ? field.Label
                : TemplateUiText.Resolve(
                    TemplateUiText.FieldKey(
                        BagClipSettingsPresentation.Definition.AutomationPrefix,
                        id),
                    BagClipParameterResolver.Label(id));
        }

        internal static string BagClipRoleName(string role) =>
            UiTexts["BagClip.Role." + role];

        private static string BgcMm(double value) => BagClipParameterResolver.R(value, 2);

        private static string BgcMm3(double value) => BagClipParameterResolver.R(value, 3);

        /// <summary>
        /// Needs at least three entries, uses only the first three, and shows a dash otherwise.
        /// </summary>
        private static string BgcT3(IReadOnlyList<double> size) =>
            size.Count >= 3
                ? $"{BgcMm(size[0])} × {BgcMm(size[1])} × {BgcMm(size[2])} mm"
                : "—";

        /// <summary>Translates one argument piece: a role name, a known fragment,
        /// a list joined by a known separator, or a known pattern. Null when none
        /// applies.</summary>
        internal static string? BagClipArgument(string? piece)
        {
            // Null or empty gives null, so BagClipArgumentText falls back to the raw piece.
            if (string.IsNullOrEmpty(piece))
            {
                return null;
            }
            // A piece matching a role's display name is shown as that role's localized name.
            var role = BagClipTemplateDefinition.AllRoles.FirstOrDefault(r =>
                BagClipTemplateDefinition.RoleName(r) == piece);
            if (role is not null)
            {
                return BagClipRoleName(role);
            }
            // Fragments without a pattern are exact matches and are tried before any split or
            // regex.
            foreach (var (key, original, pattern) in BagClipFragments.Value)
            {
                if (pattern is null && original == piece)
                {
                    return UiTexts["BagClip.Arg." + key];
                }
            }
            (string Separator, string Key)[] joins =
            [
                ("、", "StorageLabel.Rules.NameSeparator"),
                ("；", "BagClip.Arg.ClauseSeparator"),
            ];
            // "、" is tried before "；". The split is accepted only when every item translates or is
            // a plain quantity; otherwise the next separator is tried, and the recursion handles
            // nested lists.
            foreach (var (separator, key) in joins)
            {
                // Split only on separators outside parentheses.
                var items = BagClipTopLevelSplit(piece, separator);
                // Null means unbalanced parentheses, and a length of 1 means no top-level
                // separator, so both skip this separator.
                if (items is { Length: > 1 })
                {
                    var parts = items.Select(item =>
                        BagClipArgument(item) ??
                            (BagClipPlain(item) ? item : null)).ToArray();
                    if (parts.All(i => i is not null))
                    {
                        return string.Join(UiTexts[key], parts!);
                    }
                }
            }
            // Patterned fragments are tried in order, and the first successful match wins.
            foreach (var (key, _, pattern) in BagClipFragments.Value)
            {
                if (pattern is null)
                {
                    continue;
                }
                Match match;
                try
                {
                    match = pattern.Match(piece);
                }
                catch (RegexMatchTimeoutException)
                {
                    // A pattern that times out is skipped instead of failing the whole
                    // translation.
                    continue;
                }
                if (match.Success)
                {
                    // Group 0 is the whole match, so only capture groups become arguments, each
                    // translated recursively or kept raw.
                    var args = match.Groups.Cast<Group>()
                        .Skip(1)
                        .Select(g => (object?)(BagClipArgument(g.Value) ?? g.Value))
                        .ToArray();
                    return UiTexts.Format("BagClip.Arg." + key, args);
                }
            }
            // Nothing matched, so the caller decides the fallback.
            return null;
        }

        /// <summary>A plain quantity such as `Ø1.2 mm`, `12.345 mm`, `120%`
        /// or `−2.5 μm`.</summary>
        private static bool BagClipPlain(string piece) => Regex.IsMatch(
            piece,
            @"^[Ø−\-+]?\d+(\.\d+)?( ?(mm|μm|%))?$",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

        /// <summary>Splits on a separator outside parentheses only. Returns null
        /// when the parentheses do not balance.</summary>
        private static string[]? BagClipTopLevelSplit(string piece, string separator)
        {
            var items = new List<string>();
            int depth = 0;
            int start = 0;
            for (int i = 0; i < piece.Length; i++)
            {
                char c = piece[i];
                // ASCII and full-width parentheses both count toward the depth.
                if (c is '(' or '（')
                {
                    depth++;
                }
                else if (c is ')' or '）')
                {
                    // A closing parenthesis before any opening one makes the text unbalanced.
                    if (--depth < 0)
                    {
                        return null;
                    }
                }
                else if (depth == 0 &&
                    string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
                {
                    items.Add(piece[start..i]);
                    start = i + separator.Length;
                    // Skips the rest of a multi-character separator; the minus one offsets the
                    // loop's own increment.
                    i += separator.Length - 1;
                }
            }
            // An unclosed parenthesis also gives null, so no split is attempted.
            if (depth != 0)
            {
                return null;
            }
            // The remainder is always added, so a trailing separator yields an empty last item.
            items.Add(piece[start..]);
            return [.. items];
        }

        /// <summary>The translated piece, or the piece itself.</summary>
        private static string BagClipArgumentText(string piece) =>
            BagClipArgument(piece) ?? piece;

        /// <summary>Translates one issue. A trailing `.N` suffix of the code is
        /// dropped before the lookup.</summary>
        private string BagClipIssueText(string code, string message) =>
            TemplateSharedText.Resolve(
                code == null ? null : Regex.Replace(code, @"\.\d+$", ""),
                message,
                _bgcPanel is { } panel ? panel.LocalizeArgument : BagClipArgumentText);

        /// <summary>
        /// The issue text is translated first, then reduced to its sentence head.
        /// </summary>
        private string BagClipIssueHead(string code, string message) =>
            ToothbrushRackSentenceHead(BagClipIssueText(code, message));

        /// <summary>The place of a field, by its base field.</summary>
        private string BagClipFieldPlace(TemplateSettingsViewModel vm, string field) =>
            TemplateFieldPlace(vm, field is not null
                ? BagClipTemplateDefinition.BaseOf(field)
                : null);

        /// <summary>
        /// The phase is chosen from style and progress, then its name goes through argument
        /// translation.
        /// </summary>
        private static string BagClipPhaseLabel(string style, double progress) =>
            BagClipArgumentText(BagClipParameterResolver.PhaseName(
                style, BagClipModel.PhaseOf(style, progress)));

        /// <summary>
        /// Reports "use" whenever no edit is open, regardless of the stored mode.
        /// </summary>
        public string BagClipViewMode => _bgcEdit is null ? "use" : _bgcViewMode;

        /// <summary>Process progress, 0–100.</summary>
        public int BagClipProgress => _bgcProgress;

        /// <summary>The reference level, cycling 1, 10 and 0; 1 when no edit is open.</summary>
        public int BagClipReferenceLevel => _bgcEdit is null ? 1 : _bgcReference;

        /// <summary>Whether the reference is shown.</summary>
        public bool IsBagClipReferenceShown => _bgcEdit is null || _bgcReference > 0;

        /// <summary>Whether the preview is drawn translucent while editing.</summary>
        public bool IsBagClipTranslucent => _bgcEdit is not null && _bgcTranslucent;

        private CadPartSetTemplateInstance? BagClipObservedInstance(CadDocument document)
        {
            // Copied to a local so the lambda below reads one consistent value.
            var edit = _bgcEdit;
            if (edit is null)
            {
                return null;
            }
            // The instance is matched by id in the given document; when it is absent, _bgcResult
            // is used.
            return CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)
                ?.Instance ?? _bgcResult;
        }

        /// <summary>The diagnostic's model when present, otherwise the cached one.</summary>
        private BagClipModel? BagClipDisplayedModel(CadPartSetTemplateInstance? instance) =>
            _bgcDiagnostic?.Model ?? (instance is null
                ? null
                : BagClipParameterResolver.TryCached(instance.Parameters));

        /// <summary>The outputs built from the diagnostic when present, otherwise
        /// the instance's own outputs.</summary>
        private IReadOnlyList<CadPartSetTemplateOutput>? BagClipDisplayedOutputs(
            CadPartSetTemplateInstance instance) =>
            _bgcDiagnostic is { } d
                ? TemplateDisplayedOutputs(
                    instance, d.Model.Members, d.Meshes, d.Poses,
                    role => d.Model.Members.Count == 1
                        ? _bgcName! : _bgcName! + " · " + BagClipRoleName(role))
                : instance.Outputs;

        /// <summary>
        /// True only when a diagnostic exists and its members differ from those of the instance.
        /// </summary>
        private bool BagClipDraftReplacesMembers(CadPartSetTemplateInstance instance) =>
            _bgcDiagnostic is { Model: var model }
            && !TemplateDraftSameMembers(model.Members, instance);

        /// <summary>Roles of the displayed outputs, or of the known items when no
        /// instance is observed.</summary>
        private IReadOnlyList<string> BagClipShownRoles()
        {
            // Without an observed instance, roles come from the keys of the known item ids.
            var observed = BagClipObservedInstance(_session.PreviewDocument);
            return observed is null
                ? [.. _bgcItemIds!.Keys]
                : [.. BagClipDisplayedOutputs(observed)!.Select(o => o.Role)];
        }

        /// <summary>
        /// The diagnostic model's style wins over the instance's "style" parameter.
        /// </summary>
        private string BagClipDisplayedStyle(CadPartSetTemplateInstance? shown) =>
            _bgcDiagnostic?.Model.Style ??
            (shown is null ? null : BagClipParameterResolver.E(shown.Parameters, "style"));

        public void SetBagClipViewMode(string? mode)
        {
            // Ignores calls without an open edit, calls that repeat the current mode, and modes
            // outside BagClipViewModes.
            if (_bgcEdit is null || _bgcViewMode == mode || !BagClipViewModes.Contains(mode))
            {
                return;
            }
            // Entering path mode always restarts the process from 0.
            if (mode == "path")
            {
                _bgcProgress = 0;
            }
            _bgcViewMode = mode!;
            OnPropertyChanged(nameof(BagClipViewMode));
            OnPropertyChanged(nameof(BagClipProgress));
            // Progress is notified as well because path mode may have reset it.
            RefreshBagClipObservation();
            SchedulePreviewRefresh(true);
            RefreshViewportDimensions();
        }

        public void SetBagClipProgress(int progress, bool process = true)
        {
            if (_bgcEdit is null)
            {
                return;
            }
            // Out-of-range input is clamped, e.g. 150 becomes 100 and -5 becomes 0.
            int clamped = Math.Clamp(progress, 0, 100);
            // Returns early only when already in path mode at that value; the same value in
            // another mode still switches to path.
            if ((_bgcViewMode == "path" && _bgcProgress == clamped))
            {
                return;
            }
            _bgcProgress = clamped;
            // With process false, the progress is stored while the current view mode is kept.
            if (process)
            {
                _bgcViewMode = "path";
            }
            OnPropertyChanged(nameof(BagClipProgress));
            OnPropertyChanged(nameof(BagClipViewMode));
            RefreshBagClipObservation();
            // Only the progress setter refreshes the panel.
            RefreshBagClipPanel();
            SchedulePreviewRefresh(true);
            RefreshViewportDimensions();
        }

        /// <summary>Cycles the reference level through 1, 10 and 0.</summary>
        public void CycleBagClipReference()
        {
            if (_bgcEdit is null)
            {
                return;
            }
            // 1 goes to 10, 10 to 0, and any other value, 0 included, back to 1.
            _bgcReference = _bgcReference switch { 1 => 10, 10 => 0, _ => 1 };
            OnPropertyChanged(nameof(BagClipReferenceLevel));
            OnPropertyChanged(nameof(IsBagClipReferenceShown));
            RefreshBagClipObservation();
            RefreshViewportDimensions();
        }

        public void SetBagClipTranslucent(bool on)
        {
            // Repeating the current value does nothing, so no refresh runs.
            if (_bgcEdit is null || _bgcTranslucent == on)
            {
                return;
            }
            _bgcTranslucent = on;
            OnPropertyChanged(nameof(IsBagClipTranslucent));
            RefreshBagClipObservation();
            SchedulePreviewRefresh(true);
        }

        private void SelectBagClipMemberAt(Guid objectId)
        {
            if (_bgcEdit is null)
            {
                return;
            }
            // The preview document is searched first, then the main document.
            Guid? itemId = _session.PreviewDocument.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId
                ?? _session.Document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
            // A clicked object with no item id matters only when the draft replaces members, and
            // is then matched by its output item id.
            if (itemId is null)
            {
                var observed = BagClipObservedInstance(_session.PreviewDocument);
                if (observed is null || !BagClipDraftReplacesMembers(observed))
                {
                    return;
                }
                // A staged mode replaces the element's members with fresh new
                // item IDs while the ghost behind it is still the discarded
                // setup; a click on the replacement would otherwise find no
                // member under its own ID.
                if (BagClipDisplayedOutputs(observed)?
                        .FirstOrDefault(o => o.ItemId == objectId)?.Role is { } liveMember)
                {
                    FocusBagClipRole(liveMember);
                }
                return;
            }
            // Reverse lookup from item id to role; with no match the default pair gives a null
            // key.
            string? role = _bgcItemIds!.FirstOrDefault(p => p.Value == itemId.Value).Key;
            if (role is not null)
            {
                FocusBagClipRole(role);
            }
        }

        private void NormalizeBagClipView(CadPartSetTemplateInstance? shown)
        {
            if (shown is not null)
            {
                // Outputs come from the diagnostic when present, so roles follow the draft.
                string[]? shownRoles = BagClipDisplayedOutputs(shown)?
                    .Select(o => o.Role).ToArray();
                // A focus role missing from the shown roles moves to the first shown role.
                if (shownRoles is { Length: > 0 } && !shownRoles.Contains(_bgcFocusRole))
                {
                    _bgcFocusRole = shownRoles[0];
                    OnPropertyChanged(nameof(BagClipFocusRole));
                    RefreshViewportDimensions();
                }
            }
            // Keys are copied to an array because entries are removed during the loop.
            foreach (string role in _bgcSectionCache.Keys.ToArray())
            {
                CadPartSetTemplateOutput? output = shown?.Output(role);
                // A section is kept only if its role still has an output and its cache key begins
                // with that output's mesh fingerprint.
                if (output is null || !_bgcSectionCache[role].Item1.StartsWith(output.MeshFingerprint, StringComparison.Ordinal))
                {
                    _bgcSectionCache.Remove(role);
                }
            }
            // Elastic figures are always rebuilt after normalization.
            _bgcElasticCache.Clear();
            SchedulePreviewRefresh(true);
        }

        /// <summary>Returns the view to its defaults.</summary>
        private void ResetBagClipView()
        {
            // Defaults: "use" mode, progress 0, reference level 1, opaque.
            _bgcViewMode = "use";
            _bgcProgress = 0;
            _bgcReference = 1;
            _bgcTranslucent = false;
            _bgcSectionCache.Clear();
            _bgcElasticCache.Clear();
            OnPropertyChanged(nameof(BagClipViewMode));
            OnPropertyChanged(nameof(BagClipProgress));
            OnPropertyChanged(nameof(BagClipReferenceLevel));
            OnPropertyChanged(nameof(IsBagClipReferenceShown));
            OnPropertyChanged(nameof(IsBagClipTranslucent));
        }

        /// <summary>
        /// Style "S03" has its own text only for the "use" and "explode" modes.
        /// </summary>
        private string BagClipViewName(string mode, string? style) =>
            CadTexts[style == "S03" && (mode is "use" or "explode")
                ? "BagClip.View." + mode + ".S03"
                : "BagClip.View." + mode];
    }
}
