/*
 * Turns the split-collar bore, fastener-spec and process-path model into editor state and display
 * text. Writes go through ApplySplitCollarSet as parameter dictionaries, and the bore delta can be
 * entered as a diameter or as a radial value. A cached radial number input shares the diameter
 * field's draft key, so typing in either view leaves one pending draft. When a view switch would
 * convert an unresolved draft, the old view is restored after the binding pass. The path helpers
 * read one row list for the summary, progress text, slider stops and 200-pixel strip segments, so
 * all of them describe the same timeline.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.App.Services;
using PriraFen.Modeling;
using TorviNia.AiClient;
using TorviNia.Core.Geometry;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Layout;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.SplitCollar;
using TorviNia.Importing;
using AvaRect = Avalonia.Rect;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
        private TemplateSettingsViewModel? _sclPanel;
        /// <summary>
        /// Set only while RestoreSplitCollarDeltaViewAsync pushes the old view back, and reset in a
        /// finally block even if the setter throws.
        /// </summary>
        private bool _sclUpdating;
        internal const double SplitCollarRadialDeltaStep = 0.025;
        /// <summary>
        /// Raw text typed into the radial input, kept so it survives a rebuild of that input. It is
        /// cleared once a radial value is accepted or the draft is discarded.
        /// </summary>
        private string? _sclRadialRaw;
        private DeskPlateNumber? _sclRadialNumber;
        /// <summary>
        /// Language code in use when _sclRadialNumber was built; a different current code forces a
        /// rebuild so the label is in the current language.
        /// </summary>
        private string? _sclRadialLanguage;

        private IReadOnlyList<CadReferenceWorkspaceOption> SplitCollarProcessProfiles()
        {
            // Keeps only available printer-profile options with a non-empty SourceId. A SourceId
            // held by two or more options is dropped completely rather than keeping the first one,
            // so every returned id maps to exactly one option.
            List<CadReferenceWorkspaceOption> options = [];
            options.AddRange(ReferenceWorkspaceOptions
                .Where(o => o.Mode == CadReferenceWorkspaceMode.PrinterProfile && o.IsAvailable && o.SourceId is { Length: > 0 })
                .GroupBy(o => o.SourceId, StringComparer.Ordinal)
                .Where(g => g.Count() == 1)
                .Select(g => g.First()));
            return [.. options];
        }

        /// <summary>
        /// Replaces each character that is not an ASCII letter or digit with '-' and keeps the
        /// length, so "M3 nut" becomes "M3-nut".
        /// </summary>
        private static string SplitCollarSafeId(string text)
            => new([.. text.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-')]);

        /// <summary>
        /// A null sourceId is stored as an empty text value, and the change is applied with the
        /// "device" tag.
        /// </summary>
        internal void SetSplitCollarProcessDevice(string sourceId)
            => ApplySplitCollarSet(new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal)
            { ["process.device"] = new TorviNia.Core.Templates.TemplateTextValue(sourceId ?? "") }, "device");

        /// <summary>
        /// Handles a switch between the diameter and radial delta views. It either refreshes the
        /// panel or, when a draft is still unresolved, puts the previous view back.
        /// </summary>
        private void SplitCollarDeltaViewChanged()
        {
            if (_sclPanel is null || _sclEdit is null) return;

            // A freshly typed value still sits in the unresolved draft buffer.
            // Switch the view back instead of converting that candidate.
            if (_sclEdit.DraftErrors.ContainsKey("bore.diameterDelta")
                || _sclDeferredDrafts.ContainsKey("bore.diameterDelta"))
            {
                // By now the parameter already holds the new view. Its opposite is therefore the
                // view to restore, and any option other than "rad" restores to "rad".
                var current = _sclPanel.Fields["fit.deltaView"].Parameter.SelectedOption;
                // The radial draft text takes priority over the diameter field's draft text for
                // the status message.
                var raw = _sclRadialRaw ?? _sclPanel.Fields["bore.diameterDelta"].RawDraftText ?? "";
                var restore = current == "rad" ? "dia" : "rad";
                // Not awaited, because the restore has to run after the current binding pass has
                // finished.
                _ = RestoreSplitCollarDeltaViewAsync(restore);
                _sclPanel.SetLocalizedStatus(() => SclF("Design.SplitCollar.Bore.ViewPending", raw));
                return;
            }
            _sclPanel.RefreshResolution();
            RefreshSplitCollarPanel();
        }

        private async Task RestoreSplitCollarDeltaViewAsync(string view)
        {
            // The combo box restores SelectedItem AFTER the
            // ItemsSource collection-change notification, so restoring inline
            // is discarded and the parameter keeps the value switched TO.
            // Yield past the binding pass before pushing the old view back.
            await Task.Yield();
            if (_sclPanel is null) return;
            _sclUpdating = true;
            try { _sclPanel.Fields["fit.deltaView"].Parameter.SelectedOption = view; }
            finally { _sclUpdating = false; }
            _sclPanel.RefreshResolution();
            RefreshSplitCollarPanel();
            // Renotifying the readout chips makes them show the restored view again instead of the
            // one that was clicked.
            SplitCollarRenotifyChips(SclBlock("bore-readout").Chips);
        }

        internal DeskPlateNumber? SplitCollarRadialNumberInput => _sclRadialNumber;

        private DeskPlateNumber SplitCollarRadialNumber(double delta)
        {
            // The input is rebuilt only on first use or after a language change, and otherwise
            // reused so its draft state stays in place.
            if (_sclRadialNumber is null || _sclRadialLanguage != UiTexts.LanguageCode)
            {
                var dia = TorviNia.Core.Templates.SplitCollarTemplateDefinition.Field("bore.diameterDelta");
                // The radial range is half the diameter field's range, and
                // SplitCollarRadialDeltaStep is the increment. Accepted values go to
                // SetSplitCollarRadialDelta and drafts go to SplitCollarRadialDraft.
                _sclRadialNumber = new DeskPlateNumber(Brinelor.Desktop.App.Services.SplitCollarSettingsPresentation.Definition.AutomationPrefix + ".bore.radialDelta",
                    SclT("Design.SplitCollar.Bore.RadialInput"),
                    dia.Unit, dia.Min / 2.0, dia.Max / 2.0, SplitCollarRadialDeltaStep, 4, SetSplitCollarRadialDelta, SplitCollarRadialDraft);
                // A rebuilt input gets back any text the user had typed before the rebuild.
                _sclRadialNumber.RestoreDraft(_sclRadialRaw);
                _sclRadialLanguage = UiTexts.LanguageCode;
            }
            // Shows half the diameter delta, so 0.1 appears as 0.05, and shows an empty value when
            // the delta is NaN or infinite.
            _sclRadialNumber.Show(double.IsFinite(delta) ? delta / 2.0 : null);
            return _sclRadialNumber;
        }

        private void SetSplitCollarRadialDelta(double radial)
        {
            if (_sclPanel is null || _sclEdit is null || !_sclPanel.Fields.TryGetValue("bore.diameterDelta", out var diaField)) return;
            // A radial value of 0.05 becomes a diameter delta of 0.1. The parameter is written
            // only when that value differs exactly from the stored one.
            var dia = 2.0 * radial;
            _sclRadialRaw = null;
            if (diaField.Parameter.NumericValue != dia)
                diaField.Parameter.NumericValue = dia;
        }

        private void SplitCollarRadialDraft(string? raw, string? error)
        {
            _sclRadialRaw = raw;
            // Radial drafts are reported under the diameter key. The draft checks in
            // SplitCollarDeltaViewChanged and SetSplitCollarSpecSource therefore see them the same
            // way as drafts typed in the diameter view.
            SplitCollarDraftChanged(this, ("bore.diameterDelta", raw is not null, error));
        }

        private void DiscardSplitCollarFieldDraft(TemplateSettingsViewModel vm, string field)
        {
            vm.DiscardDraft(field);
            // Only the bore delta has a second, radial input, and both of its draft copies must be
            // cleared together.
            if (field != "bore.diameterDelta") return;
            _sclRadialRaw = null;
            _sclRadialNumber?.DiscardDraft();
        }

        // Compare before assigning: re-publishing the current view must not
        // raise PropertyChanged; the readout chips are renotified instead.
        internal void PickSplitCollarDeltaView(string view)
        {
            // Returns without effect when the panel has not been built or has no delta-view field.
            if (_sclPanel is null || !_sclPanel.Fields.TryGetValue("fit.deltaView", out var field)) return;
            if (field.Parameter.SelectedOption != view) field.Parameter.SelectedOption = view;
            else SplitCollarRenotifyChips(SclBlock("bore-readout").Chips);
        }

        // Re-emit the chips' selection notifications without changing them.
        private static void SplitCollarRenotifyChips(IEnumerable<DeskPlateChip> chips)
        {
            foreach (var chip in chips) { var was = chip.IsSelected; chip.IsSelected = !was; chip.IsSelected = was; }
        }

        /// <summary>
        /// For example, part "screw" with kind "unrec" gives
        /// "Design.SplitCollar.Spec.Src.screw.unrec".
        /// </summary>
        private static string SplitCollarSpecSourceChipId(string part, string kind) => $"Design.SplitCollar.Spec.Src.{part}.{kind}";

        internal void SetSplitCollarSpecSource(string part, string kind)
        {
            // Only "screw" and "nut" with a known source kind are accepted; any other request
            // leaves the values untouched.
            if (_sclEdit is null || _sclPanel is null
                || (part != "screw" && part != "nut")
                || !SplitCollarTemplateDefinition.SpecSourceKinds.Contains(kind)) return;
            var readoutChips = SclBlock("spec-readout").Chips;
            var pending = SplitCollarPendingInput(_sclEdit);
            // While another input has a pending draft, the change is refused. The chips are
            // renotified so they snap back to the stored source, and the pending input is located.
            if (pending is not null) { SplitCollarRenotifyChips(readoutChips); SplitCollarLocate(pending); return; }
            var spec = SplitCollarTemplateDefinition.ReadSpec(SplitCollarValues());
            var current = part == "screw" ? spec.Screw : spec.Nut;
            // An empty stored source kind counts as "unrec", so clicking "unrec" on a part with no
            // kind changes nothing.
            if ((current.SourceKind is { Length: > 0 } sk ? sk : "unrec") == kind) { SplitCollarRenotifyChips(readoutChips); return; } // silent no-op
            // Record the source kind and, when no kind is set yet, the part's own kind.
            var set = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal)
            { [$"fastener.spec.{part}.sourceKind"] = new TorviNia.Core.Templates.TemplateTextValue(kind) };
            if (current.Kind is not { Length: > 0 }) set[$"fastener.spec.{part}.kind"] = new TorviNia.Core.Templates.TemplateTextValue(part);
            ApplySplitCollarSet(set, "spec");
        }

        /// <summary>
        /// Chooses one of four texts. A partial part that is not in the face lists what it extends
        /// over, with its area rounded to 4. A partial part in the face shows the reason. A full
        /// part shows its area, and for the head also the pi factor.
        /// </summary>
        private static string SplitCollarBearingPartText(SplitCollarBearingPart part, bool head)
            => !part.Full
                ? (!part.InFace
                    ? SclF("Design.SplitCollar.Fast.PartOver", string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"), part.Over.Select(SplitCollarArgumentText)), TorviNia.Core.Templates.SplitCollarParameterResolver.R(part.Area, 4))
                    : SclF("Design.SplitCollar.Fast.PartNone", SplitCollarArgumentText(part.Why)))
                : !head
                    ? SclF("Design.SplitCollar.Fast.PartFull", TorviNia.Core.Templates.SplitCollarParameterResolver.R(part.Area, 4))
                    : SclF("Design.SplitCollar.Fast.PartFullPi", TorviNia.Core.Templates.SplitCollarParameterResolver.R(part.Area, 4), TorviNia.Core.Templates.SplitCollarParameterResolver.R(part.PiFactor, 4));

        /// <summary>
        /// Undrawable models and models without a path both give an empty list, which the path
        /// texts treat as having no steps.
        /// </summary>
        internal static IReadOnlyList<SplitCollarPathRow> SplitCollarPathRows(SplitCollarEvaluation model)
            => model.Drawable ? model.Path?.Rows ?? [] : [];

        private static string SclClassName(SplitCollarRelationClass c) => SplitCollarArgumentText(SplitCollarRelationClasses.Name(c));

        internal static string SplitCollarPathWhole(SplitCollarEvaluation model)
        {
            var rows = SplitCollarPathRows(model);
            if (rows.Count == 0) return SclT("Design.SplitCollar.Path.WholeNone");
            // Rows marked Off are counted but are left out of the worst-class fold and the step
            // list.
            var runs = rows.Where(r => !r.Off).ToList();
            // The fold starts from Sep. If every row is Off, the worst class stays Sep.
            var worst = runs.Aggregate(SplitCollarRelationClass.Sep, (m, r) => SplitCollarRelationClasses.Worse(m, r.Worst));
            // Names at most the first two non-Off steps whose worst class is a touch, a thread or
            // a penetration.
            var steps = runs.Where(r => r.Worst is SplitCollarRelationClass.Touch or SplitCollarRelationClass.ThreadPart or SplitCollarRelationClass.Thread or SplitCollarRelationClass.Pen).Select(r => SplitCollarArgumentText(r.Name)).Take(2).ToArray();
            var why = steps.Length > 0 ? SclF("Design.SplitCollar.Path.WorstSteps", SclClassName(worst), string.Join(SclT("Design.SplitCollar.View.ListSep"), steps)) : SclClassName(worst);
            var off = rows.Count - runs.Count;
            // With 5 rows of which 1 is Off, the text is WholeValueOff with 5, 1 and 4. Without
            // Off rows, the shorter WholeValue form is used.
            return off > 0 ? SclF("Design.SplitCollar.Path.WholeValueOff", rows.Count, off, runs.Count, why) : SclF("Design.SplitCollar.Path.WholeValue", rows.Count, runs.Count, why);
        }

        // The progress text and the whole-path text read the same timeline.
        internal static SplitCollarBriefText SplitCollarBrief(SplitCollarEvaluation model, int progress)
        {
            if (!model.Drawable)
            {
                var notGenerated = SclT("Design.SplitCollar.Path.NotGenerated");
                // For an undrawable model, the whole-path part is empty and inBody is false.
                return new SplitCollarBriefText(SclF("Design.SplitCollar.Path.ProgressHead", progress, notGenerated), "", notGenerated, false);
            }
            var rows = SplitCollarPathRows(model);
            if (rows.Count == 0)
            {
                // NotRun means no path was produced. NoSteps means a path exists but has no rows.
                var none = SclT(model.Path is null ? "Design.SplitCollar.Path.NotRun" : "Design.SplitCollar.Path.NoSteps");
                return new SplitCollarBriefText(SclF("Design.SplitCollar.Path.ProgressHead", progress, none), "", none, false);
            }
            var now = SplitCollarArgumentText(SplitCollarTimeline.Text(rows, progress));
            var at = SplitCollarTimeline.At(rows, progress);
            var whole = SclF("Design.SplitCollar.Path.WholeBody", SplitCollarPathWhole(model));
            // && binds before ||. The flag is set when the current non-Off row is in penetration
            // at this progress, or when any row's worst class is Pen.
            var inBody = at.Row is { Off: false } row && SplitCollarTimeline.RowAt(row, at.StepProgress).Class == SplitCollarRelationClass.Pen || rows.Any(r => r.Worst == SplitCollarRelationClass.Pen);
            return new SplitCollarBriefText(SclF("Design.SplitCollar.Path.ProgressHead", progress, now), whole, now + SclT("Design.SplitCollar.View.ClauseSep") + whole, inBody);
        }

        // Each step's stop on the 100-step slider: the smallest progress whose
        // step index reaches i.
        internal static IReadOnlyList<(int From, int Stop)> SplitCollarStepStops(IReadOnlyList<SplitCollarPathRow> rows)
        {
            int n = rows.Count;
            var stops = new List<(int, int)>();
            for (int i = 0; i < n; i++)
            {
                // Starts at the evenly spaced position and then moves forward until the timeline
                // reports step i. With n = 4 and i = 1, Ceiling(25 − tolerance) stays 25 for any
                // tolerance between 0 and 1. The search stops at 100, and an empty row list gives
                // no stops.
                int st = (int)Math.Ceiling(100.0 * i / n - SplitCollarAxisRotationTolerance);
                while (st < 100 && SplitCollarTimeline.At(rows, st).StepIndex < i) st++;
                stops.Add((i, st));
            }
            return stops;
        }

        /// <summary>
        /// Ranks classes for drawing order: penetration on top, then touch and thread, then near.
        /// Sep and any class not listed get 0, and Off goes below them at −1.
        /// </summary>
        internal static int SplitCollarClassLayer(SplitCollarRelationClass c) => c switch
        {
            SplitCollarRelationClass.Pen => 3,
            SplitCollarRelationClass.Touch or SplitCollarRelationClass.ThreadPart or SplitCollarRelationClass.Thread => 2,
            SplitCollarRelationClass.Near => 1,
            SplitCollarRelationClass.Off => -1,
            _ => 0
        };

        // Runs narrower than 3 pixels are widened to 3 pixels around their
        // middle and marked; gap and no-use runs keep their width.
        private static SplitCollarDisplaySegment SclSegment(int step, double x0, double x1, SplitCollarRelationClass cls, double start, double end)
            => x1 - x0 >= 3.0 || cls is SplitCollarRelationClass.Sep or SplitCollarRelationClass.Off
                ? new SplitCollarDisplaySegment(step, x0, x1, cls, false, start, end)
                : ((x0 + x1) / 2.0) is var mid ? new SplitCollarDisplaySegment(step, mid - 1.5, mid + 1.5, cls, true, start, end) : default;

        internal static IReadOnlyList<SplitCollarDisplaySegment> SplitCollarTimelineSegments(IReadOnlyList<SplitCollarPathRow> rows)
        {
            // Each step gets 200/n pixels, and run bounds are fractions of their own step. With 4
            // steps, the run from 0.5 to 1 of step 1 spans 75 to 100 pixels. The Max guard keeps n
            // from being zero.
            int n = Math.Max(1, rows.Count);
            const double width = 200.0;
            var segments = new List<SplitCollarDisplaySegment>();
            for (int i = 0; i < rows.Count; i++)
                foreach (var r in SplitCollarTimeline.RowRuns(rows[i]))
                    segments.Add(SclSegment(i, width * (i + r.From) / n, width * (i + r.To) / n, r.Class, r.From, r.To));
            return segments;
        }

        // The step's own runs stretched across the full 200 pixel width.
        internal static IReadOnlyList<SplitCollarDisplaySegment> SplitCollarZoomSegments(SplitCollarPathRow row, int step)
        {
            var list = new List<SplitCollarDisplaySegment>();
            // The same 3-pixel widening applies, so narrow runs are still visible when zoomed.
            list.AddRange(SplitCollarTimeline.RowRuns(row).Select(r => SclSegment(step, 200.0 * r.From, 200.0 * r.To, r.Class, r.From, r.To)));
            return [.. list];
        }

        /// <summary>
        /// A fraction of 0.125 is scaled to 12.5 before it is formatted with Fmt at 4.
        /// </summary>
        private static string SclPercent(double fraction) => SplitCollarGeometryText.Fmt(fraction * 100.0, 4);

        // Runs narrower than 3 pixels on the 200 pixel strip, with 4 percent decimals.
        internal static string SplitCollarNarrowText(IReadOnlyList<SplitCollarPathRow> rows)
        {
            var narrow = SplitCollarTimeline.NarrowRuns(rows, 200.0, 3.0);
            if (narrow.Count == 0) return "";
            // At most 6 runs are listed. Each gives its span within its own step and its span
            // across the whole path.
            var text = string.Join(SclT("Design.SplitCollar.View.ClauseSep"), narrow.Take(6).Select(q => SclF("Design.SplitCollar.Path.NarrowItem", SplitCollarArgumentText(q.StepName), SclClassName(q.Class), SclPercent(q.Start), SclPercent(q.End), SclPercent(q.GlobalStart), SclPercent(q.GlobalEnd))));
            // When more than 6 runs exist, the total count is appended so the cut is visible.
            return narrow.Count <= 6 ? text : text + SclF("Design.SplitCollar.Path.NarrowMore", narrow.Count);
        }

        // A step's own runs in its own words — the same span as the timeline.
        private static string SplitCollarRowRuns(SplitCollarPathRow row)
        {
            var runs = SplitCollarTimeline.RowRuns(row);
            // Follows the same 6-item limit and overflow suffix as SplitCollarNarrowText.
            var text = string.Join(SclT("Design.SplitCollar.View.ClauseSep"), runs.Take(6).Select(q => SclF("Design.SplitCollar.Path.Run", SclPercent(q.From), SclPercent(q.To), SclClassName(q.Class))));
            return runs.Count <= 6 ? text : text + SclF("Design.SplitCollar.Path.RunMore", runs.Count);
        }

        // The translation direction one step applies, seen in front.
        internal static string SplitCollarRowDirection(SplitCollarPathRow row)
        {
            var o = row.Step.Offset;
            if (row.Off) return "—";
            // Any non-zero X offset shows as "○". Otherwise Y wins over Z, and the label has the
            // opposite sign of the offset, so an offset of (0, 2, 0) shows "−Y". An Off row or a
            // zero offset shows "—".
            if (Math.Abs(o.X) > 0.0) return "○";
            return o.Y > 0.0 ? "−Y" : o.Y < 0.0 ? "+Y" : o.Z > 0.0 ? "−Z" : o.Z < 0.0 ? "+Z" : "—";
        }

        // The value column leads with the step's worst contact.
        private static string SplitCollarRowValue(SplitCollarPathRow row)
        {
            // For an Off row, the row's own reason is used first, then the step's OffWhy, then
            // empty text.
            if (row.Off) return SclF("Design.SplitCollar.Path.RowOff", SplitCollarArgumentText(row.Why ?? row.Step.OffWhy ?? ""));
            // The incomplete-pass clause appears only when the row is incomplete and has a
            // non-empty reason.
            var pass = row.Incomplete && row.Why is { Length: > 0 } why ? SclF("Design.SplitCollar.Path.RowIncomplete", SplitCollarArgumentText(why)) : "";
            var pen = row.Who.TryGetValue(SplitCollarRelationClass.Pen, out var who) && who.Count > 0 ? SclF("Design.SplitCollar.Path.PenWho", string.Join(SclT("Design.SplitCollar.View.ListSep"), who.Select(SplitCollarArgumentText))) : "";
            // A gap that is NaN or infinite shows "—" instead of a number.
            var gap = double.IsFinite(row.Distance) ? SplitCollarGeometryText.Fmt(row.Distance, 3) : "—";
            // The method column falls back from MethodText to the row's reason, then to "—".
            var method = row.MethodText.Length > 0 ? SplitCollarArgumentText(row.MethodText) : row.Why is { Length: > 0 } why0 ? SplitCollarArgumentText(why0) : "—";
            return SclF("Design.SplitCollar.Path.RowValue", SclClassName(row.Worst), pass, pen, SplitCollarRowDirection(row), gap, row.Relations.Count, method, SplitCollarRowRuns(row));
        }
}
