/*
 * Builds the bushing card's read-outs and controls inside the shared CAD editor: pose condition
 * lines, the process-device block, path summaries and the radial view of the bore delta.
 * Evaluations come in as BushingEvaluation and leave as DeskPlateLine, chip and action rows or as
 * formatted strings, while the path helpers rely on BushingTimeline to map an integer progress
 * percentage onto path steps. The radial input shares state with the diametral
 * "bore.diameterDelta" field: _bshRadialRaw keeps its unsaved text, and a committed radial value
 * is doubled into that field. A view switch made while the delta holds a draft or error is flipped
 * back asynchronously before the panel refreshes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.Bushing;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Brinelor.Desktop.App.ViewModels;

// Product-template editing lane of the shared CAD editor: the Nylon Bushing / Split Collar card.
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Step of the radial input. Because radial is half the diametral delta, one step of 0.005
    /// moves the diametral value by 0.01.
    /// </summary>
    internal const double BushingRadialDeltaStep = 0.005;
    /// <summary>
    /// Unsaved radial text. It survives a rebuild of the input and is cleared once a value is
    /// committed or discarded.
    /// </summary>
    string? _bshRadialRaw;
    /// <summary>
    /// Lazily built radial input, reused until the UI language changes.
    /// </summary>
    DeskPlateNumber? _bshRadialNumber;
    /// <summary>
    /// Language code the cached radial input was built under. A mismatch forces a rebuild so its
    /// label follows the current language.
    /// </summary>
    string? _bshRadialLanguage;

    /// <summary>
    /// Gives five labelled lines (matrix, direction, process device, J01 and fit fingerprint) for a
    /// drawable evaluation whose solid has at least one vertex, and an empty list otherwise. The
    /// context is built from the recommended transform and the current profiles, with an empty
    /// array when none are loaded.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> BushingPoseConditionLines(BushingEvaluation source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Drawable && source.Solid is { Mesh.Vertices.Length: > 0 } solid)
        {
            var transform = BushingOutput.Transform(source.Spec, BushingOutputMode.Recommended);
            var context = BushingOutputContext.Build(source.Spec, solid, transform, BushingOutputDevice(),
                _bshProfiles ?? [], _bshFitSource.Status);
            // A nine-entry matrix is read row-major as 3×3 and each entry is rounded to 4 places.
            // Adding 0d turns a rounded -0 into +0, so -0.00001 prints as 0 and not -0. Without
            // nine entries, the transform's Why text is shown in its place.
            var matrix = context.Transform.Matrix is { Count: 9 } matrixValues
                ? "[" + string.Join(", ", Enumerable.Range(0, 3).Select(row =>
                    "[" + string.Join(", ", Enumerable.Range(0, 3).Select(column =>
                        BushingParameterResolver.JsNumber(Math.Round(matrixValues[row * 3 + column], 4) + 0d))) + "]")) + "]"
                : BushingArgumentText(context.Transform.Why);
            // Only the first 12 characters of the fingerprint are shown, and a shorter fingerprint
            // is kept whole. With no fingerprint, its note is shown instead.
            var fingerprint = context.FitFingerprint is null
                ? BushingArgumentText(context.FitFingerprintNote)
                : context.FitFingerprint[..Math.Min(12, context.FitFingerprint.Length)];
            return
            [
                new DeskPlateLine(BshT("Design.Bushing.Pose.Matrix"), matrix, "Design.Bushing.Pose.Matrix") { WrapLabel = true },
                new DeskPlateLine(BshT("Design.Bushing.Pose.Direction"),
                    BshF("Design.Bushing.Pose.DirectionValue", BushingArgumentText(BushingTemplateDefinition.DirectionName(context.Direction))), "Design.Bushing.Pose.Direction") { WrapLabel = true },
                new DeskPlateLine(BshT("Design.Bushing.Pose.ProcessDevice"),
                    BshF("Design.Bushing.Pose.ProcessDeviceValue", context.Condition.Device ?? BshT("Design.Bushing.Output.ProcessUnconfirmed"), BushingArgumentText(context.Condition.DeviceSource)), "Design.Bushing.Pose.ProcessDevice") { WrapLabel = true },
                new DeskPlateLine(BshT("Design.Bushing.Pose.J01"),
                    BshF("Design.Bushing.Pose.J01Value", BushingArgumentText(BushingOutputContext.J01Label(context.J01)), BushingArgumentText(context.ComparedScope)), "Design.Bushing.Pose.J01") { WrapLabel = true },
                new DeskPlateLine(BshT("Design.Bushing.Pose.FitFingerprint"), fingerprint, "Design.Bushing.Pose.FitFingerprint") { WrapLabel = true }
            ];
        }
        return [];
    }

    /// <summary>
    /// Caches one reading per evaluation in _bshPoseReadings, so repeated calls for the same source
    /// skip the mesh work. A miss computes the advice for the mesh plus, for each defined pose, the
    /// envelope of the mesh placed under that pose's transform, keyed by pose id. Duplicate pose
    /// ids would make ToDictionary throw.
    /// </summary>
    BushingPoseReadingValue BushingPoseReading(BushingEvaluation source, CadMeshData mesh)
    {
        if (_bshPoseReadings.TryGetValue(source, out var existing))
            return existing;
        var istropic = BushingOutput.Advice(mesh);
        var poses = BushingTemplateDefinition.Poses.ToDictionary(p => p.Id, p => (IReadOnlyList<double>)BushingOutput.Place(mesh, BushingOutput.Transform(p.Id)).Envelope, StringComparer.Ordinal);
        var reading = new BushingPoseReadingValue(istropic, poses);
        _bshPoseReadings.AddOrUpdate(source, reading);
        return reading;
    }

    internal static string BushingPoseName(string poseId)
    {
        // "edit" is not a catalogue pose, so it gets its own text rather than a PoseDef lookup.
        return poseId == "edit"
            ? BshT("Design.Bushing.Pose.Edit")
            : BushingCatalogText("pose." + poseId, BushingTemplateDefinition.PoseDef(poseId).Name);
    }

    void RefreshBushingProcessBlock(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The block is cleared and then fully refilled, so lines, chips, actions and notices from
        // an earlier refresh never linger.
        var block = BshBlock("proc-readout");
        BshClear(block);
        var profiles = BushingProcessProfiles();
        var deviceRef = BushingParameterResolver.T(values, "process.device");
        // A blank or whitespace-only reference reads as unset. A reference that matches a listed
        // profile shows that profile's display name or name, and any other reference is shown raw
        // under the unlisted text.
        var deviceLabel = deviceRef.Trim().Length == 0
            ? BshT("Design.Bushing.Proc.Unset")
            : profiles.FirstOrDefault(p => p.SourceId == deviceRef) is { } resolved
                ? resolved.SourceDisplayName ?? resolved.Name
                : BshF("Design.Bushing.Proc.Unlisted", deviceRef);
        block.Lines = new[]
        {
            new DeskPlateLine(BshT("Design.Bushing.Proc.Device"), deviceLabel, "Design.Bushing.Proc.Device") { WrapLabel = true }
        };
        // Picking is enabled only while an edit session exists and it has no draft errors.
        // Otherwise chip and clear commands are null.
        var ready = _bshEdit?.DraftErrors is { Count: 0 };
        // One chip per listed profile. Its automation id is derived from the source id, or from
        // the stable key when there is none, and it is marked selected when its source id equals
        // the current reference.
        block.Chips = profiles.Select(p => new DeskPlateChip(
            p.SourceDisplayName ?? p.Name,
            p.DimensionText,
            "Design.Bushing.Proc.Pick." + BushingSafeId(p.SourceId ?? p.StableKey),
            ready ? new RelayCommand(() => SetBushingProcessDevice(p.SourceId ?? "")) : null,
            p.SourceId == deviceRef)).ToArray();
        // The clear action exists only when a device reference is present. Clearing writes an
        // empty string through the same setter as picking.
        block.Actions = deviceRef.Length == 0
            ? []
            : new[] { new DeskPlateAction(BshT("Design.Bushing.Proc.Clear"),
                ready ? new RelayCommand(() => SetBushingProcessDevice("")) : null,
                "Design.Bushing.Proc.Clear", "ghost",
                BshT("Design.Bushing.Panel.DraftFirst")) };
        block.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, BshT("Design.Bushing.Proc.Rule"), "Design.Bushing.Proc.Rule") };
        vm.SetBlock("proc-readout", block);
    }

    /// <summary>
    /// Keeps available printer-profile options that have a source id. Any source id shared by two
    /// or more options is dropped entirely, so a chip can never resolve to an ambiguous profile.
    /// For example, two options both with "p1" leave neither listed.
    /// </summary>
    IReadOnlyList<CadReferenceWorkspaceOption> BushingProcessProfiles()
    {
        var profiles = new List<CadReferenceWorkspaceOption>();
        profiles.AddRange(ReferenceWorkspaceOptions
            .Where(o => o.Mode == CadReferenceWorkspaceMode.PrinterProfile && o.IsAvailable && !string.IsNullOrEmpty(o.SourceId))
            .GroupBy(o => o.SourceId, StringComparer.Ordinal)
            .Where(g => g.Count() == 1)
            .Select(g => g.First()));
        return profiles;
    }

    /// <summary>
    /// Maps each character that is not an ASCII letter or digit to '-' and keeps the length, so "a
    /// b.1" becomes "a-b-1".
    /// </summary>
    static string BushingSafeId(string text) =>
        new(text.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());

    /// <summary>
    /// Routes a device change through ApplyBushingSet as a one-entry set tagged "device". A null id
    /// is stored as an empty string, which clears the device.
    /// </summary>
    internal void SetBushingProcessDevice(string sourceId) =>
        ApplyBushingSet(new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            { ["process.device"] = new TemplateTextValue(sourceId ?? "") }, "device");

    // The base-bore delta field carries a "Radial | Diametral" view switch. The switch is presentation
    // state only: the delta itself stays on the diametral axis.
    internal bool BushingRadialView => _bshPanel?.Fields.TryGetValue("fit.deltaView", out var v) == true
        && v.Parameter.SelectedOption == "rad";

    internal DeskPlateNumber? BushingRadialNumberInput => _bshRadialNumber;

    // The same input instance is reused as long as the UI language is unchanged.
    DeskPlateNumber BushingRadialNumber(double delta)
    {
        if (_bshRadialNumber is null || _bshRadialLanguage != UiTexts.LanguageCode)
        {
            var spec = BushingTemplateDefinition.Field("bore.diameterDelta");
            _bshRadialNumber = new DeskPlateNumber(BushingSettingsPresentation.Definition.AutomationPrefix + ".bore.radialDelta",
                BshT("Design.Bushing.Bore.Radial"), spec.Unit, spec.Min / 2, spec.Max / 2, BushingRadialDeltaStep,
                4, SetBushingRadialDelta, BushingRadialDraft);
            _bshRadialNumber.RestoreDraft(_bshRadialRaw);
            _bshRadialLanguage = UiTexts.LanguageCode;
        }
        _bshRadialNumber.Show(double.IsFinite(delta) ? delta / 2 : null);
        return _bshRadialNumber;
    }

    /// <summary>
    /// Commits a radial value by doubling it into the diametral field, so 0.015 becomes 0.03.
    /// Nothing happens without a panel, an edit session and that field.
    /// </summary>
    void SetBushingRadialDelta(double radial)
    {
        if (_bshPanel is not { } vm || _bshEdit is null || !vm.Fields.TryGetValue("bore.diameterDelta", out var field))
            return;
        var delta = 2 * radial;
        // The committed value supersedes any unsaved radial text.
        _bshRadialRaw = null;
        // The same value is not reapplied, so the field is not reformatted needlessly.
        if (field.Parameter.NumericValue != delta)
            field.Parameter.NumericValue = delta;
    }

    /// <summary>
    /// Radial text edits are reported as drafts of "bore.diameterDelta", because that field is the
    /// only stored value. The flag is true whenever raw text is present.
    /// </summary>
    void BushingRadialDraft(string? raw, string? error)
    {
        _bshRadialRaw = raw;
        BushingDraftChanged(this, ("bore.diameterDelta", raw is not null, error));
    }

    /// <summary>
    /// Discarding the diametral draft also drops the radial one, since both views edit the same
    /// value.
    /// </summary>
    void DiscardBushingFieldDraft(TemplateSettingsViewModel vm, string field)
    {
        vm.DiscardDraft(field);
        if (field == "bore.diameterDelta")
            DiscardBushingRadialDraft();
    }

    // Drops only the radial view's raw text; other fields' drafts are left untouched.
    void DiscardBushingRadialDraft()
    {
        _bshRadialRaw = null;
        _bshRadialNumber?.DiscardDraft();
    }

    /// <summary>
    /// A view switch is refused while the delta has a draft error or a deferred draft. The newly
    /// selected option is flipped back, and the status names the pending text, taken from the
    /// radial draft, then the diametral draft, then empty.
    /// </summary>
    void BushingDeltaViewChanged()
    {
        if (_bshPanel is not { } vm || _bshEdit is null)
            return;
        if (_bshEdit.DraftErrors.ContainsKey("bore.diameterDelta") || _bshDeferredDrafts.ContainsKey("bore.diameterDelta"))
        {
            var fail = vm.Fields["fit.deltaView"].Parameter.SelectedOption;
            var view = fail == "rad" ? "dia" : "rad";
            var raw = _bshRadialRaw ?? vm.Fields["bore.diameterDelta"].RawDraftText ?? "";
            // Fired without awaiting, because the restore must run after the current selection
            // event completes.
            _ = RestoreBushingDeltaViewAsync(view);
            vm.SetLocalizedStatus(() => BshF("Design.Bushing.Bore.ViewPending", raw));
            return;
        }
        vm.RefreshResolution();
        RefreshBushingPanel();
    }

    async Task RestoreBushingDeltaViewAsync(string view)
    {
        // ComboBox is still physically inside its own SelectionChanged when the binding value is written back
        // ("Selection changes are not allowed during a selection changed event."); a UI-thread continuation
        // means it no longer is.
        await Task.Yield();
        if (_bshPanel is not { } vm)
            return;
        // The flag is raised only around the programmatic write and reset in finally, even if the
        // setter throws.
        _bshUpdating = true;
        try
        {
            vm.Fields["fit.deltaView"].Parameter.SelectedOption = view;
        }
        finally
        {
            _bshUpdating = false;
        }
        vm.RefreshResolution();
        RefreshBushingPanel();
    }

    /// <summary>
    /// Folds every step's worst class from Sep upward through BushingPath.Max into a whole-path
    /// class. The result also names up to two problem steps, and an empty path gives its own text.
    /// </summary>
    internal static string BushingPathWhole(BushingEvaluation model)
    {
        var rows = model.Path;
        if (rows.Count == 0)
            return BshT("Design.Bushing.Path.WholeNone");
        var worst = rows.Aggregate(BushingPathClass.Sep, (m, r) => BushingPath.Max(m, r.Worst));
        // Steps count as bad when their worst class is a definite interference (Pen) or unconfirmed
        // (Unres), or when their coverage is below full. At most the first two bad step names are listed.
        var bad = rows.Where(r => r.Worst is BushingPathClass.Pen
            or BushingPathClass.Unres || r.Coverage < 1).Select(r => BushingArgumentText(r.Name)).Take(2).ToArray();
        var w = BushingArgumentText(BushingPath.ClassName(worst));
        return bad.Length == 0
            ? BshF("Design.Bushing.Path.WholeValue", rows.Count, w)
            : BshF("Design.Bushing.Path.WholeValueSteps", rows.Count, w, string.Join(BshT("Design.Bushing.Arg.ListSeparator"), bad));
    }

    internal static BushingBriefText BushingBrief(BushingEvaluation model, int progress)
    {
        // Without drawable geometry, the head pairs the progress with the not-generated text, the
        // whole-path body is empty and the interference flag is false.
        if (!model.Drawable)
        {
            var msg = BshT("Design.Bushing.Path.NotGenerated");
            return new BushingBriefText(BshF("Design.Bushing.Path.ProgressHead", progress, msg), "", msg, false);
        }
        var step = BushingArgumentText(BushingTimeline.Text(model.Path, progress));
        if (model.Path.Count == 0)
            return new BushingBriefText(BshF("Design.Bushing.Path.ProgressHead", progress, step), "", step, false);
        var at = BushingTimeline.At(model.Path, progress);
        var whole = BshF("Design.Bushing.Path.WholeBody", BushingPathWhole(model));
        // Flags interference if the point under the current progress is Pen, or if any step's
        // worst class is Pen anywhere on the path.
        var pen = at.Row.At(at.StepProgress).Class == BushingPathClass.Pen
            || model.Path.Any(r => r.Worst == BushingPathClass.Pen);
        return new BushingBriefText(BshF("Design.Bushing.Path.ProgressHead", progress, step), whole,
            step + BshT("Design.Bushing.Arg.ClauseSeparator") + whole, pen);
    }

    internal static IReadOnlyList<(int Index, int Pct)> BushingStepStops(
        IReadOnlyList<BushingPathRow> rows)
    {
        // Each step i of n gets the first percentage at or after 100·i/n whose timeline step index
        // has reached i, capped at 100. For n = 4 and i = 1 the search starts at 25, provided the
        // tolerance is under 1, and for n = 3 and i = 1 it starts at 34. An empty row list yields
        // no stops.
        var n = rows.Count;
        var stops = new List<(int, int)>();
        for (var i = 0; i < n; i++)
        {
            var pct = (int)Math.Ceiling(100.0 * i / n - SplitCollarAxisRotationTolerance);
            while (pct < 100 && BushingTimeline.At(rows, pct).StepIndex < i) pct++;
            stops.Add((i, pct));
        }
        return stops;
    }

    /// <summary>
    /// Rank for display layering: higher means more severe. Classes not listed fall to 0
    /// (016 ranks, the BearingHousingClassLayer form; Unres sits with Press).
    /// </summary>
    internal static int BushingClassLayer(BushingPathClass c) => c switch
    {
        BushingPathClass.Pen => 3,
        BushingPathClass.Unres or BushingPathClass.Press or BushingPathClass.Near => 2,
        BushingPathClass.Part or BushingPathClass.Touch => 1,
        _ => 0
    };

    /// <summary>
    /// Converts a fraction to a percentage before formatting, so 0.25 is formatted as 25.
    /// </summary>
    static string BshPercent(double fraction) =>
        BushingGeometryText.Fmt(fraction * 100, 4);

    internal static string BushingNarrowText(IReadOnlyList<BushingPathRow> rows)
    {
        // Only the first six runs are written out. When there are more, a note carrying the total
        // run count is appended.
        var all = BushingTimeline.NarrowRuns(rows, 200, 3);
        var shown = all.Take(6);
        var text = string.Join(BshT("Design.Bushing.Arg.ClauseSeparator"), shown.Select(q =>
            BshF("Design.Bushing.Path.NarrowItem", BushingArgumentText(q.StepName),
                BushingArgumentText(BushingPath.ClassName(q.Class)), BshPercent(q.Start), BshPercent(q.End),
                BshPercent(q.GlobalStart), BshPercent(q.GlobalEnd))));
        return all.Count <= 6 ? text : text + BshF("Design.Bushing.Path.NarrowMore", all.Count);
    }

    static string BushingRowRuns(BushingPathRow row)
    {
        // Each row lists at most six runs, and a longer list gets a trailing note with its total
        // count.
        var text = string.Join(BshT("Design.Bushing.Arg.ClauseSeparator"), row.Runs.Take(6).Select(q =>
            BshF("Design.Bushing.Path.Run", BshPercent(q.Start), BshPercent(q.End),
                BushingArgumentText(BushingPath.ClassName(q.Class)))));
        if (row.Runs.Count > 6)
            text += BshF("Design.Bushing.Path.RunMore", row.Runs.Count);
        return text;
    }

    static string BushingRowValue(BushingPathRow row)
    {
        // Names the parts behind a Pen class only when that entry holds at least one name.
        // Otherwise the slot is an empty string, so the format still receives every argument.
        var who = row.Who.TryGetValue(BushingPathClass.Pen, out var w) && w.Count > 0
            ? BshF("Design.Bushing.Path.PenWho", string.Join(BshT("Design.Bushing.Arg.ListSeparator"), w.Select(BushingArgumentText)))
            : "";
        return BshF("Design.Bushing.Path.RowValueFull",
            BushingArgumentText(BushingPath.ClassName(row.Worst)), who,
            BushingGeometryText.Fmt(row.Travel, 3),
            BushingArgumentText(row.CheckedText), BushingArgumentText(row.StartText), BushingArgumentText(row.DirectionText), BushingArgumentText(row.EndText),
            BushingArgumentText(row.MethodText), BushingRowRuns(row));
    }

    /// <summary>
    /// Pairs each relation active at the progress with its class name. An unresolved relation shows
    /// the unresolved text instead of its class.
    /// </summary>
    internal static IReadOnlyList<(string Name, string State)> BushingRelationsNow(
        IReadOnlyList<BushingPathRow> rows, int progress) =>
        BushingTimeline.RelationsAt(rows, progress)
            .Select(x => (BushingArgumentText(x.Relation.Name),
                x.Relation.Unresolved ? BshT("Design.Bushing.Path.RelationUnresolved") : BushingArgumentText(BushingPath.ClassName(x.Class)))).ToArray();

    // Re-renders the process block without rebuilding the whole panel.
    void RefreshBushingLiveBlocks()
    {
        // Skips the refresh unless this card's panel is the one currently shown and an edit
        // session is active. The block source falls back to the displayed model of the observed
        // instance when no source is held.
        if (_bshPanel is not { } vm || !ReferenceEquals(vm, TemplateSettings) || _bshEdit is null)
            return;
        RefreshBushingProcessBlock(vm, _bshBlockSource ?? BushingDisplayedModel(BushingObservedInstance(_session.Document)));
    }
}
