/*
 * Builds two panel blocks for the bearing-housing template: a process-device picker stored under
 * "proc-readout" and a path readout stored under "path-readout". The path readout holds text
 * lines, step chips, view toggles, a progress slider and a layered figure. An evaluation's Path
 * rows are fed through the timeline helpers (Summary, Text, At, NarrowRuns, Coverage) into
 * localized strings made with BrhT and BrhF, and into figure geometry made with StcRect and
 * FigureGeometry. The rebuilds share the fields below with _brhProgress, _brhViewMode and
 * _brhEdit. RefreshBearingHousingLiveBlocks rebuilds the path block only while this panel is the
 * active template panel and an edit session is open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Transformations;
using Telrabex.Vulkan;
using TorviNia.AiClient;
using TorviNia.Core.Ai;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Services;
using TorviNia.Importing;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The evaluation the live refresh draws from first; when it is null, the refresh falls back to
    /// the displayed model of the instance observed in the session document.
    /// </summary>
    private TorviNia.Geometry.Templates.BearingHousing.BearingHousingEvaluation? _brhBlockSource;
    /// <summary>
    /// Appended as the very last notice of the path block on every rebuild, so the latest edit's
    /// problem stays below the fixed rule notices.
    /// </summary>
    private DeskPlateNotice? _brhBlockNotice;
    /// <summary>
    /// Created on the first drawable rebuild and reused afterwards, so each rebuild shows the same
    /// slider object with a new value instead of replacing it.
    /// </summary>
    private DeskPlateProgress? _brhPathProgress;
    /// <summary>
    /// Both BearingHousingBars and BearingHousingNarrowText pass this width, with 3 and true, to
    /// NarrowRuns, so the figure's narrow flags and the narrow text list the same runs; change all
    /// calls together.
    /// </summary>
    internal const double BookmarkTrackPixels = 216;

    /// <summary>
    /// Builds the process-device block: the chosen device, one chip per available
    /// reference device, a clear action while a device is set, and the rule notice.
    /// Picking and clearing are only enabled while the draft has no errors.
    /// </summary>
    private void RefreshBearingHousingProcessBlock(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        TorviNia.Geometry.Templates.BearingHousing.BearingHousingEvaluation? source)
    {
        // The block is fetched and stored under the same key; this block is cleared with false,
        // the path block with true.
        var block = BrhBlock("proc-readout");
        BrhClear(block, false);
        var profiles = BearingHousingProcessProfiles();
        // A whitespace-only id reads as Unset in the label below, because of Trim, but still
        // counts as set for the clear action, because that check uses the untrimmed length.
        var device = TorviNia.Core.Templates.BearingHousingParameterResolver.T(values, "proc.dev");
        // An id that matches no current profile is still shown, through the Unlisted text with the
        // raw id, so a device picked earlier does not vanish from the readout.
        var deviceLabel = device.Trim().Length switch
        {
            0 => BrhT("Design.BearingHousing.Proc.Unset"),
            _ => profiles.FirstOrDefault(p => p.SourceId == device) is { } p
                ? p.SourceDisplayName ?? p.Name
                : BrhF("Design.BearingHousing.Proc.Unlisted", device),
        };
        block.Lines = new[]
        {
            new DeskPlateLine(BrhT("Design.BearingHousing.Proc.Device"), deviceLabel,
                "Design.BearingHousing.Proc.Device") { WrapLabel = true },
        };
        // This is true only when an edit session exists and its DraftErrors list is non-null and
        // empty; a missing session or error list gives false, and then no chip or action gets a
        // command.
        var editable = _brhEdit?.DraftErrors is { Count: 0 };
        // One chip per profile, marked selected when its SourceId equals the stored id. The listed
        // profiles all have a non-empty SourceId, so the ?? fallbacks are not reached for them.
        block.Chips = profiles.Select(p => new DeskPlateChip(
            p.SourceDisplayName ?? p.Name,
            p.DimensionText,
            "Design.BearingHousing.Proc.Pick." + BearingHousingSafeId(p.SourceId ?? p.StableKey),
            editable ? new RelayCommand(() => SetBearingHousingProcessDevice(p.SourceId ?? "")) : null,
            p.SourceId == device)).ToList();
        // The clear action appears only while the stored id is non-empty, and clearing writes an
        // empty string through the same setter the chips use.
        block.Actions = device.Length > 0
            ? new[] { new DeskPlateAction(
                BrhT("Design.BearingHousing.Proc.Clear"),
                editable ? new RelayCommand(() => SetBearingHousingProcessDevice("")) : null,
                "Design.BearingHousing.Proc.Clear", "ghost", BrhT("Design.BearingHousing.Panel.DraftFirst")) }
            : Array.Empty<DeskPlateAction>();
        block.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info, BrhT("Design.BearingHousing.Proc.Rule"),
                "Design.BearingHousing.Proc.Rule"),
        };
        vm.SetBlock("proc-readout", block);
    }

    /// <summary>
    /// Keeps available PrinterProfile options that have a SourceId, and drops every id that occurs
    /// more than once under ordinal comparison. For ids A, B, A only B is kept, so each chip maps
    /// to exactly one option.
    /// </summary>
    private IReadOnlyList<CadReferenceWorkspaceOption> BearingHousingProcessProfiles()
    {
        var profiles = new List<CadReferenceWorkspaceOption>();
        profiles.AddRange(ReferenceWorkspaceOptions
            .Where(o => o.Mode == CadReferenceWorkspaceMode.PrinterProfile
                && o.IsAvailable
                && !string.IsNullOrEmpty(o.SourceId))
            .GroupBy(o => o.SourceId!, StringComparer.Ordinal)
            .Where(g => g.Count() == 1)
            .Select(g => g.First()));
        return profiles;
    }

    /// <summary>
    /// Replaces each character that is not an ASCII letter or digit with '-', keeping the length;
    /// "x.y z" becomes "x-y-z". Different ids can therefore map to the same chip id.
    /// </summary>
    private static string BearingHousingSafeId(string text) =>
        new(text.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());

    internal void SetBearingHousingProcessDevice(string sourceId)
    {
        // Writes only "proc.dev", under the tag "device"; a null id is stored as an empty string.
        ApplyBearingHousingSet(new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal) { ["proc.dev"] = new TorviNia.Core.Templates.TemplateTextValue(sourceId ?? "") }, "device");
    }

    /// <summary>
    /// The brief for the given progress: the head line, the whole-path tail, the path
    /// text, and whether the current step or the whole path is critical.
    /// </summary>
    internal static BearingHousingBriefText BearingHousingBrief(
        TorviNia.Geometry.Templates.BearingHousing.BearingHousingEvaluation model, int progress)
    {
        // For a model that cannot be drawn, both the head and the path text use the NotGenerated
        // text, the tail is empty and nothing is critical.
        if (!model.Drawable)
        {
            var motionless = BrhT("Design.BearingHousing.Path.NotGenerated");
            return new BearingHousingBriefText(BrhF("Design.BearingHousing.Path.ProgressHead", progress, motionless), "", motionless, false);
        }
        var over = BearingHousingArgumentText(TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.Text(model.Path, progress));
        // With no steps, the head and the path text both use the timeline text for the progress,
        // with an empty tail and no danger flag.
        if (model.Path.Count == 0)
            return new BearingHousingBriefText(BrhF("Design.BearingHousing.Path.ProgressHead", progress, over), "", over, false);
        var here = TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.At(model.Path, progress);
        var whole = BrhF("Design.BearingHousing.Path.WholeValue",
            BearingHousingArgumentText(TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.Summary(model.Path)));
        // Critical when the class at the current step's own progress is Pen, or when the worst
        // class over the whole path is Pen. A Pen anywhere therefore marks every progress value as
        // critical.
        var danger = here.Row.At(here.StepProgress).Class == TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathClass.Pen
            || TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.Worst(model.Path) == TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathClass.Pen;
        return new BearingHousingBriefText(BrhF("Design.BearingHousing.Path.ProgressHead", progress, over), whole,
            over + BrhT("Design.BearingHousing.Arg.ClauseSeparator") + whole, danger);
    }

    /// <summary>
    /// The step's name up to its first full-width opening parenthesis.
    /// </summary>
    private static string BearingHousingStepHead(string name)
    {
        // The test is cut > 0, so a name that starts with the parenthesis is kept whole;
        // "Mill（rough）" gives "Mill".
        var cut = name.IndexOf('（', StringComparison.Ordinal);
        return cut > 0 ? name[..cut] : name;
    }

    /// <summary>
    /// The whole percent at which each step starts: the ceiling of <c>100*i/n</c>,
    /// advanced until the timeline has reached that step.
    /// </summary>
    internal static IReadOnlyList<(int Step, int Percent)> BearingHousingStepStops(
        IReadOnlyList<TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathRow> rows)
    {
        var n = rows.Count;
        var stops = new List<(int Step, int Percent)>();
        for (var i = 0; i < n; i++)
        {
            // Subtracting 1e-9 keeps exact values from rounding up through floating error. For n =
            // 3 the results are 0, 34 and 67, since ceil(33.33) is 34 and ceil(66.67) is 67; no
            // rows gives an empty list.
            var percent = (int)Math.Ceiling(100.0 * i / n - 1e-9);
            // The percent is raised until At reports step i or later, and it is capped at 100, so
            // a step the timeline never reaches gets 100.
            while (percent < 100 && TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.At(rows, percent).StepIndex < i)
                percent++;
            stops.Add((i, percent));
        }
        return stops;
    }

    /// <summary>
    /// The figure layer a class is drawn on: 3 danger, 2 warning, 1 notice, 0 plain.
    /// </summary>
    internal static int BearingHousingClassLayer(TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathClass c) => c switch
    {
        TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathClass.Pen => 3,
        TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathClass.Near
            or TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathClass.Press => 2,
        TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathClass.Part
            or TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathClass.Touch => 1,
        _ => 0,
    };

    /// <summary>
    /// Each row takes an equal 1/n share of one 0..1 axis, and a run's local Start and End are
    /// placed inside that share. With 4 rows, row 2's run from 0.5 to 1 becomes 0.625 to 0.75.
    /// </summary>
    internal static IReadOnlyList<BearingHousingBar> BearingHousingBars(IReadOnlyList<TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathRow> rows)
    {
        // n is at least 1 so the division is defined. With no rows the loop adds nothing and the
        // list is empty.
        var n = Math.Max(1, rows.Count);
        // The narrow set is keyed on (StepIndex, Start, End). A bar is flagged only where
        // NarrowRuns reports the row's position as the step index and exactly the same start and
        // end values.
        var isNarrow = TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.NarrowRuns(rows, BookmarkTrackPixels, 3, true)
            .Select(q => (q.StepIndex, q.Start, q.End)).ToHashSet();
        var bars = new List<BearingHousingBar>();
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            foreach (var run in rows[rowIndex].Runs)
            {
                var layer = BearingHousingClassLayer(run.Class);
                bars.Add(new BearingHousingBar(
                    rows[rowIndex].Key, rowIndex, layer,
                    (rowIndex + run.Start) / n, (rowIndex + run.End) / n,
                    run.Class, isNarrow.Contains((rowIndex, run.Start, run.End))));
            }
        }
        return bars;
    }

    /// <summary>
    /// Widens a narrow span to a minimum visible width around its centre; a wide span,
    /// or one that is not narrow, is returned unchanged.
    /// </summary>
    internal static (double X0, double X1) BearingHousingBarSpan(double x0, double x1, bool narrow)
    {
        // For narrow spans under 1000/720 units, the span is centred on its midpoint. A narrow
        // span 50 to 50.4 has its centre at 50.2 and becomes about 49.506 to 50.894.
        const double minimumShare = 1000.0 / 720;
        return !narrow || x1 - x0 >= minimumShare
            ? (x0, x1)
            : ((x0 + x1) / 2 - minimumShare / 2, (x0 + x1) / 2 + minimumShare / 2);
    }

    private static string BrhPercent(double fraction) =>
        TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(fraction * 100, 4);

    /// <summary>
    /// Up to six narrow runs with their local and global extents, and a count of the rest.
    /// </summary>
    internal static string BearingHousingNarrowText(IReadOnlyList<TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathRow> rows)
    {
        // Each listed run shows its local Start and End and its GlobalStart and GlobalEnd, all as
        // percents. When more than six are narrow, the NarrowMore text receives the total count,
        // not the remainder.
        var narrow = TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.NarrowRuns(rows, BookmarkTrackPixels, 3, true);
        if (narrow.Count == 0)
            return "";
        var parts = string.Join(BrhT("Design.BearingHousing.Arg.ClauseSeparator"), narrow.Take(6).Select(q =>
            BrhF("Design.BearingHousing.Path.NarrowItem",
                BearingHousingArgumentText(BearingHousingStepHead(q.StepName)),
                BearingHousingArgumentText(TorviNia.Geometry.Templates.BearingHousing.BearingHousingPath.ClassName(q.Class)),
                BrhPercent(q.Start), BrhPercent(q.End),
                BrhPercent(q.GlobalStart), BrhPercent(q.GlobalEnd))));
        return narrow.Count > 6
            ? parts + BrhF("Design.BearingHousing.Path.NarrowMore", narrow.Count)
            : parts;
    }

    /// <summary>
    /// The note on narrow runs: phrased through the localized phrase table, except for
    /// Chinese, where the timeline's own text is used.
    /// </summary>
    internal static string BearingHousingNarrowNote(IReadOnlyList<TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathRow> rows)
    {
        // Any code starting with "zh" in any case, such as "zh-Hans", takes the timeline's own
        // overload. Other languages pass the phrase formatter and shortened step names.
        if (!UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.NarrowNote(rows, BearingHousingPhraseFormat, name => BearingHousingArgumentText(BearingHousingStepHead(name)), BearingHousingArgumentText);
        return TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.NarrowNote(rows);
    }

    /// <summary>
    /// One phrase from its key and arguments, resolved through the phrase table; the
    /// unformatted text is returned when the arguments do not fit it.
    /// </summary>
    private static string BearingHousingPhraseFormat(string key, object[] args)
    {
        // The key is mapped to a resource key and looked up in the phrase table; when the table
        // has no entry, the raw key is the default passed to BearingHousingResolve.
        var resourceKey = TorviNia.Core.Templates.BearingHousingParameterResolver.ResourceKey(key);
        var fallback = BearingHousingResolve(resourceKey, BearingHousingPhraseTable.Value.GetValueOrDefault(resourceKey) ?? key);
        try
        {
            // With no arguments the text is returned unformatted, so literal braces survive. A
            // text whose placeholders do not fit the arguments throws FormatException and is
            // returned as it stands.
            return args.Length == 0 ? fallback : string.Format(CultureInfo.InvariantCulture, fallback, args);
        }
        catch (FormatException)
        {
            return fallback;
        }
    }

    private static string BearingHousingRowRuns(TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathRow row)
    {
        // Lists at most six runs with their percent spans and class names. More runs add the
        // RunMore text with the row's total run count; the row's worst class, coverage and
        // distance lead the value.
        var shown = string.Join(BrhT("Design.BearingHousing.Arg.ClauseSeparator"), row.Runs.Take(6).Select(q =>
            BrhF("Design.BearingHousing.Path.Run", BrhPercent(q.Start), BrhPercent(q.End),
                BearingHousingArgumentText(TorviNia.Geometry.Templates.BearingHousing.BearingHousingPath.ClassName(q.Class)))));
        if (row.Runs.Count > 6)
            shown += BrhF("Design.BearingHousing.Path.RunMore", row.Runs.Count);
        return BrhF("Design.BearingHousing.Path.RowValue",
            BearingHousingArgumentText(TorviNia.Geometry.Templates.BearingHousing.BearingHousingPath.ClassName(row.Worst)),
            TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(row.Coverage, 2), TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(row.Distance, 2), shown);
    }

    /// <summary>
    /// Rebuilds the process block in place while the bearing-housing panel is the active
    /// template panel and an edit session is open.
    /// </summary>
    private void RefreshBearingHousingLiveBlocks()
    {
        // Nothing is rebuilt unless the stored panel exists, is the same object as the current
        // TemplateSettings, and an edit session is open.
        var vm = _brhPanel;
        if (vm == null || !ReferenceEquals(vm, this.TemplateSettings) || _brhEdit == null)
            return;
        // Only the path block is rebuilt here, through the two-argument overload; the device block
        // is left as it is.
        RefreshBearingHousingProcessBlock(vm, _brhBlockSource ?? BearingHousingDisplayedModel(BearingHousingObservedInstance(_session.Document)));
    }

    /// <summary>
    /// Rebuilds the bearing housing's process display: the whole path and the current
    /// position as lines, each step's runs, the narrow runs, the step stops, the figure,
    /// the view toggles and the progress slider.
    /// </summary>
    private void RefreshBearingHousingProcessBlock(
        TemplateSettingsViewModel vm, TorviNia.Geometry.Templates.BearingHousing.BearingHousingEvaluation? source)
    {
        var block = BrhBlock("path-readout");
        BrhClear(block, true);
        // Copies of the shared status lines and issues are made, so the additions below do not
        // grow those lists across rebuilds.
        var lines = new List<DeskPlateLine>(_brhBlockStatus);
        var issues = new List<DeskPlateNotice>(_brhBlockIssues);
        if (source is { Drawable: true } drawable)
        {
            var rows = drawable.Path;
            lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Path.Whole"),
                BearingHousingArgumentText(TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.Summary(rows)),
                "Design.BearingHousing.Process.Summary") { WrapLabel = true });
            // The current position line uses _brhProgress, the same percent that drives the
            // slider, the chips' selection and the figure's marker.
            lines.Add(new DeskPlateLine(BrhF("Design.BearingHousing.Path.NowLabel", _brhProgress),
                BearingHousingArgumentText(TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.Text(rows, _brhProgress)),
                "Design.BearingHousing.Process.Now") { WrapLabel = true });
            if (rows.Count > 0)
            {
                var coverage = TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.Coverage(rows);
                // A coverage value below 1 picks the partial text; 1 or more picks the full text.
                lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Path.Coverage"),
                    BrhF(coverage < 1 ? "Design.BearingHousing.Path.CoveragePart" : "Design.BearingHousing.Path.CoverageFull", TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks.Fmt(coverage, 2)),
                    "Design.BearingHousing.Process.Coverage"));
                // Row labels count from 1, while the line ids use the zero-based index.
                for (var i = 0; i < rows.Count; i++)
                    lines.Add(new DeskPlateLine(BrhF("Design.BearingHousing.Path.RowLabel", i + 1, BearingHousingArgumentText(rows[i].Name)),
                        BearingHousingRowRuns(rows[i]),
                        "Design.BearingHousing.Process.Row." + i.ToString(CultureInfo.InvariantCulture)) { WrapLabel = true });
                var narrowText = BearingHousingNarrowText(rows);
                if (narrowText.Length > 0)
                    lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Path.Narrow"), narrowText,
                        "Design.BearingHousing.Process.Narrow") { WrapLabel = true });
                var position = TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.At(rows, _brhProgress);
                var stopChips = new List<DeskPlateChip>();
                // Each chip jumps progress to its step's start percent. It is marked selected only
                // in "path" view and only when the current position lies in that step.
                stopChips.AddRange(BearingHousingStepStops(rows).Select(a => new DeskPlateChip(
                    BearingHousingArgumentText(BearingHousingStepHead(rows[a.Step].Name)),
                    a.Percent.ToString(CultureInfo.InvariantCulture) + "%",
                    "Design.BearingHousing.Process.Step." + a.Step.ToString(CultureInfo.InvariantCulture),
                    new RelayCommand(() => SetBearingHousingProgress(a.Percent)),
                    _brhViewMode == "path" && position.StepIndex == a.Step)));
                block.Chips = stopChips;
                BearingHousingPathFigure(rows, block);
                var narrowNote = BearingHousingNarrowNote(rows);
                // The narrow note, when there is one, comes before the fixed caption, joined by
                // the clause separator.
                block.FigureCaption = (narrowNote.Length > 0
                        ? narrowNote + BrhT("Design.BearingHousing.Arg.ClauseSeparator") : "") +
                    BrhT("Design.BearingHousing.Path.FigureCaption");
            }
            else
            {
                // A drawable path with no steps gets no chips and no figure, but the view toggles
                // and the slider are still added below.
                issues.Add(new DeskPlateNotice(PpNoticeKind.Info, BrhT("Design.BearingHousing.Path.NoSteps"),
                    "Design.BearingHousing.Process.NoSteps"));
            }
            // The toggle matching the current view mode gets the "soft" style and the other one
            // gets "ghost".
            block.Actions = new[]
            {
                new DeskPlateAction(BrhT("Design.BearingHousing.Path.ShowPath"),
                    new RelayCommand(() => SetBearingHousingViewMode("path")),
                    "Design.BearingHousing.Process.ShowPath",
                    _brhViewMode == "path" ? "soft" : "ghost", ""),
                new DeskPlateAction(BrhT("Design.BearingHousing.Path.ShowApart"),
                    new RelayCommand(() => SetBearingHousingViewMode("apart")),
                    "Design.BearingHousing.Process.ShowApart",
                    _brhViewMode == "apart" ? "soft" : "ghost", ""),
            };
            var scrubber = _brhPathProgress ??= new DeskPlateProgress(
                "Design.BearingHousing.Process.Slider", v => SetBearingHousingProgress(v));
            scrubber.Show(_brhProgress, BrhF("Design.BearingHousing.Path.ProgressLabel", _brhProgress));
            block.Progress = scrubber;
        }
        else
        {
            // without a drawable path there is nothing for the slider to scrub
            block.Progress = null;
            // A null source adds no warning; only a source that exists but cannot be drawn reports
            // NotGenerated.
            if (source != null)
                issues.Add(new DeskPlateNotice(PpNoticeKind.Warning, BrhT("Design.BearingHousing.Path.NotGenerated"),
                    "Design.BearingHousing.Process.NotGenerated"));
        }
        // The rule and separation notices are added on every rebuild, after any path-specific
        // issue and before the edit notice.
        issues.Add(new DeskPlateNotice(PpNoticeKind.Info, BrhT("Design.BearingHousing.Path.Rule"),
            "Design.BearingHousing.Path.Rule"));
        issues.Add(new DeskPlateNotice(PpNoticeKind.Info, BrhT("Design.BearingHousing.Path.Separate"),
            "Design.BearingHousing.Process.Separate"));
        // the last edit's problem, if any, is shown with this block
        var notice = _brhBlockNotice;
        if (notice != null)
            issues.Add(notice);
        block.Lines = lines; block.Notices = issues;
        vm.SetBlock("path-readout", block);
    }

    /// <summary>
    /// A small downward-pointing triangle marking a narrow run centred at <paramref name="x"/>
    /// just above <paramref name="y"/>.
    /// </summary>
    private static System.Numerics.Vector2[] BearingHousingNarrowMark(double x, double y) =>
        new[] { StcV(x - 0.9, y + 1.1), StcV(x + 0.9, y + 1.1), StcV(x, y + 0.2) };

    /// <summary>
    /// Draws the path on an x axis of 0..100. Rows are stacked downward 3.8 units apart, and each
    /// bar is 2.6 high. A zoomed strip of the current step sits below the rows, and the geometry is
    /// sorted into four layers by class severity.
    /// </summary>
    private void BearingHousingPathFigure(
        IReadOnlyList<TorviNia.Geometry.Templates.BearingHousing.BearingHousingPathRow> rows, DeskPlateBlockViewModel block)
    {
        // Indexed by BearingHousingClassLayer, so index 0 holds plain runs and grid lines and
        // indices 1 to 3 hold notice, warning and danger shapes.
        var layers = new List<System.Numerics.Vector2[]>[] { new(), new(), new(), new() };
        var muted = new List<System.Numerics.Vector2[]>();
        var n = Math.Max(1, rows.Count);
        // This equals the y of the last row. With 3 rows it is -11.4, and the step ticks run from
        // there up to the tick height 2.28.
        var captionY = -n * 3.8;
        var tick = 2.28;
        for (var i = 0; i < rows.Count; i++)
        {
            // Row 0 starts at y -3.8 and its bar top is at -1.2; each further row is 3.8 lower.
            var y = -(i + 1) * 3.8;
            // Every other row gets a muted band reaching 0.4 beyond the bar on both sides.
            if (i % 2 == 0)
                muted.Add(StcRect(0, y - 0.4, 100, y + 2.6 + 0.4));
            // Step boundaries at 100*i/n are drawn as ticks 0.16 wide; no tick is drawn at 0.
            if (i > 0)
                layers[0].Add(StcRect(100.0 * i / n - 0.08, captionY, 100.0 * i / n + 0.08, tick));
        }
        foreach (var bar in BearingHousingBars(rows))
        {
            var y = -(bar.Index + 1) * 3.8;
            // Plain runs are drawn as a thin line through the middle of the bar band, from 1.04 to
            // 1.56, and are never widened.
            if (bar.Layer == 0)
            {
                layers[0].Add(StcRect(bar.T0 * 100, y + 1.04, bar.T1 * 100, y + 1.56));
                continue;
            }

            var span = BearingHousingBarSpan(bar.T0 * 100, bar.T1 * 100, bar.Narrow);
            layers[bar.Layer].Add(StcRect(span.X0, y, span.X1, y + 2.6));
            // A narrow run also gets a triangle whose tip sits 0.2 above the bar top and whose
            // base is 1.1 above it.
            if (bar.Narrow)
                layers[bar.Layer].Add(BearingHousingNarrowMark((span.X0 + span.X1) / 2, y + 2.6));
        }
        var position = TorviNia.Geometry.Templates.BearingHousing.BearingHousingTimeline.At(rows, _brhProgress);
        // The strip lies 2.66 below the last row; completeY is its bottom and currentY its top.
        var currentY = captionY - 2.66;
        var completeY = currentY - 2.6;
        // A thin baseline runs across the whole strip, so the strip stays visible even when the
        // current step has only plain runs.
        layers[0].Add(StcRect(0, completeY + 1.04, 100, completeY + 1.56));
        if (position.Row is { } current)
            foreach (var run in current.Runs)
            {
                var layer = BearingHousingClassLayer(run.Class);
                if (layer == 0)
                    continue;
                // In the strip a step's local run spans fill 0..100. Every run is treated as
                // narrow, so any run shorter than the minimum width is widened.
                var span = BearingHousingBarSpan(run.Start * 100, run.End * 100, true);
                layers[layer].Add(StcRect(span.X0, completeY, span.X1, completeY + 2.6));
            }
        // The frame rectangle covers -1 to 101 and spans from just below the strip to just above
        // the ticks. All geometries use its origin and scale, so the layers line up.
        var (frameOrigin, frameScale) = StcFrame(new[] { StcRect(-1, completeY - 0.6, 101, tick + 0.6) });
        // The step marker sits at the position's progress within its step, or at 0 when there is
        // no current row.
        var stepX = position.Row is null ? 0 : position.StepProgress * 100;
        block.Figure = FigureGeometry(layers[0].ToArray(), frameOrigin, frameScale);
        block.FigureMuted = FigureGeometry(muted, frameOrigin, frameScale);
        // The accent holds two markers: one at the overall progress, spanning from the ticks down
        // to the last row, and one at the step progress over the strip.
        block.FigureAccent = FigureGeometry(new[]
        {
            StcRect(_brhProgress - 0.2, captionY - 0.4, _brhProgress + 0.2, tick + 0.4),
            StcRect(stepX - 0.25, completeY - 0.4, stepX + 0.25, currentY + 0.4),
        }, frameOrigin, frameScale);
        // Colour layers with no shapes are set to null instead of an empty geometry.
        block.FigureDanger = layers[3].Count > 0 ? FigureGeometry(layers[3], frameOrigin, frameScale) : null;
        block.FigureWarning = layers[2].Count > 0 ? FigureGeometry(layers[2], frameOrigin, frameScale) : null;
        block.FigureNotice = layers[1].Count > 0 ? FigureGeometry(layers[1], frameOrigin, frameScale) : null;
    }
}
