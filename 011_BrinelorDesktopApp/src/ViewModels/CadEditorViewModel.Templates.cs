/*
 * Builds the split collar "path-readout" process block and manages the template's linked records.
 * RefreshSplitCollarLiveBlocks repaints the block from the evaluation already shown, or else from
 * a fresh one. RefreshSplitCollarProcessBlock then assembles lines, chips, actions, notices, the
 * slider and the figure, using SplitCollarRelationsNow for the relation lines and
 * SplitCollarPathFigure for the drawing, all keyed to _sclProgress and _sclViewMode. The record
 * methods (revise, link, unlink) pass the current values, evaluation facts and a timestamp to
 * SplitCollarParameterResolver and write back only the values it returns. Each successful record
 * change stores its message in _sclNote as a deferred localized lambda.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Created lazily on the first drawable repaint and then reused, so the same slider object
    /// survives every later repaint of the block.
    /// </summary>
    private DeskPlateProgress? _sclPathProgress;
    // The evaluation the process block currently shows.
    private SplitCollarEvaluation? _sclBlockSource;
    // Status raised outside the component, such as a failed build.
    private DeskPlateNotice? _sclBlockNotice;
    // The committed parameters of the edit session, cached per session.
    private (TemplateEditSession<CadPartSetTemplateInstance> Session,
        IReadOnlyDictionary<string, TemplateParameterValue>? Base)? _sclRecordBase;

    /// <summary>
    /// Finds the row under the whole-path progress, then gives each relation the class of the first
    /// run whose From–To range contains the step progress. Relations with no matching run count as
    /// separate. For example, at step progress 0.4 with runs 0–0.4 and 0.4–1, the earlier-listed
    /// run wins because the loop stops at the first match.
    /// </summary>
    internal static (IReadOnlyList<(string Name, string Class)> Rows, int Separate) SplitCollarRelationsNow(
        IReadOnlyList<SplitCollarPathRow> rows, int progress)
    {
        var position = SplitCollarTimeline.At(rows, progress);
        var row = position.Row;
        // Before the first step and on a resting step nothing is being compared.
        if (row is null || row.Off) return (Array.Empty<(string, string)>(), 0);
        var result = new List<(string Name, string Class)>();
        var separate = 0;
        foreach (var relation in row.Relations)
        {
            SplitCollarSweepRun? active = null;
            foreach (var run in relation.Runs)
            {
                // The 1e-12 slack lets a progress sitting exactly on a run boundary still match
                // despite floating-point rounding.
                if (position.StepProgress >= run.From - 1e-12
                    && position.StepProgress <= run.To + 1e-12) { active = run; break; }
            }
            // No covering run means the pair is treated as separate for this instant.
            var cls = active?.Class ?? SplitCollarRelationClass.Sep;
            // Separate pairs are counted rather than listed one by one.
            if (cls == SplitCollarRelationClass.Sep) { separate++; continue; }
            result.Add((SplitCollarArgumentText(relation.Pair), SclClassName(cls)));
        }
        return (result, separate);
    }

    /// Re-evaluates the running block's live lines from the current slider position.
    private void RefreshSplitCollarLiveBlocks()
    {
        // Only while the process block is what is on screen.
        var panel = _sclPanel;
        // Repaints only while the split collar panel is the active template settings and an edit
        // session exists; otherwise the block is not visible and nothing is done.
        if (panel is null || panel != TemplateSettings || _sclEdit is null) return;
        // The evaluation already on screen when there is one; otherwise the current
        // candidate is evaluated instead.
        RefreshSplitCollarProcessBlock(panel,
            _sclBlockSource ?? SplitCollarDisplayedModel(SplitCollarObservedInstance(_session.Document)));
    }

    /// Repaints the whole process block from a complete evaluation. Lines, figure, and chip
    /// markers always describe the same evaluation.
    private void RefreshSplitCollarProcessBlock(TemplateSettingsViewModel vm, SplitCollarEvaluation? source)
    {
        // The block is cleared before rebuilding so stale lines, chips or figure layers from a
        // previous evaluation cannot mix with the new one.
        var block = SclBlock("path-readout");
        SclClear(block, true, false, false);
        // Lines and notices start as copies of the standing status and issue lists, so adding
        // readout entries leaves those lists untouched.
        var lines = new List<DeskPlateLine>(_sclBlockStatus);
        var notices = new List<DeskPlateNotice>(_sclBlockIssues);
        // Only a drawable evaluation gets the path readout; a null or undrawable one falls to the
        // else branch with no slider.
        if (source is { Drawable: true })
        {
            var rows = SplitCollarPathRows(source);
            lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Path.Whole"), SplitCollarPathWhole(source),
                "Design.SplitCollar.Process.Summary") { WrapLabel = true });
            if (rows.Count > 0)
            {
                lines.Add(new DeskPlateLine(SclF("Design.SplitCollar.Path.NowLabel", _sclProgress),
                    SplitCollarArgumentText(SplitCollarTimeline.Text(rows, _sclProgress)),
                    "Design.SplitCollar.Process.Now") { WrapLabel = true });
                // One line per relation that is not separate, named by its two members; the
                // separate ones are summed into one line, shown only when nonzero.
                var (now, separate) = SplitCollarRelationsNow(rows, _sclProgress);
                // A running counter gives each relation line a distinct key, numbered in the order
                // SplitCollarRelationsNow returned them.
                var r = 0;
                foreach (var item in now)
                    lines.Add(new DeskPlateLine(SclF("Design.SplitCollar.Path.RelationLabel", item.Name), item.Class,
                        "Design.SplitCollar.Process.Relation." + r++) { WrapLabel = true });
                if (separate > 0)
                    lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Path.RelationSepLabel"),
                        SclF("Design.SplitCollar.Path.RelationSep", separate), "Design.SplitCollar.Process.RelationSep")
                    { WrapLabel = true });
                // Row labels count from 1 for display, while the keys keep the zero-based index.
                for (var i = 0; i < rows.Count; i++)
                    lines.Add(new DeskPlateLine(SclF("Design.SplitCollar.Path.RowLabel", i + 1, SplitCollarArgumentText(rows[i].Name)),
                        SplitCollarRowValue(rows[i]), "Design.SplitCollar.Process.Row." + i)
                    { WrapLabel = true });
                // Whether anything in the whole path had to be drawn wider than the
                // material.
                var narrow = SplitCollarNarrowText(rows);
                if (narrow.Length > 0)
                    lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Path.Narrow"), narrow,
                        "Design.SplitCollar.Process.Narrow") { WrapLabel = true });
                // The current position decides which chip is highlighted. A chip is marked only in
                // "path" view and when its stop's step index equals the step under the slider.
                var now_ = SplitCollarTimeline.At(rows, _sclProgress);
                // A chip per step stop; clicking it moves the slider to that stop.
                block.Chips =
                [
                    .. SplitCollarStepStops(rows).Select(s => new DeskPlateChip(
                        SplitCollarArgumentText(rows[s.From].Name),
                        s.Stop + "%", "Design.SplitCollar.Process.Step." + s.From,
                        new RelayCommand(() => { SetSplitCollarProgress(s.Stop); }),
                        _sclViewMode == "path" && now_.StepIndex == s.From)),
                ];
                SplitCollarPathFigure(rows, block);
                // When some span was widened, the caption starts with that text and the clause
                // separator before the general figure caption.
                block.FigureCaption = (narrow.Length > 0
                        ? SclF("Design.SplitCollar.Path.NarrowCaption", narrow) + SclT("Design.SplitCollar.View.ClauseSep") : "")
                    + SclT("Design.SplitCollar.Path.FigureCaption");
                // The slider is kept across repaints and moves the whole-path position.
                var progress = _sclPathProgress ??= new DeskPlateProgress(
                    "Design.SplitCollar.Process.Slider", SetSplitCollarProgress);
                // Pushes the current progress and its label into the kept slider before it is
                // attached to the block again.
                progress.Show(_sclProgress, SclF("Design.SplitCollar.Path.ProgressLabel", _sclProgress));
                block.Progress = progress;
            }
            else
            {
                // Without rows there is nothing to scrub, so the slider is removed. The warning
                // says the path was not run when Path is null, and that it has no steps otherwise.
                block.Progress = null;
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                    SclT(source.Path is null ? "Design.SplitCollar.Path.NotRun" : "Design.SplitCollar.Path.NoSteps"),
                    "Design.SplitCollar.Process.NoSteps"));
            }
            // Both view buttons are always offered; the one matching the current view mode gets
            // the "soft" style and the other "ghost".
            block.Actions = new[]
            {
                new DeskPlateAction(SclT("Design.SplitCollar.Path.ShowPath"), new RelayCommand(() => { SetSplitCollarViewMode("path"); }),
                    "Design.SplitCollar.Process.ShowPath", _sclViewMode == "path" ? "soft" : "ghost"),
                new DeskPlateAction(SclT("Design.SplitCollar.Path.ShowApart"), new RelayCommand(() => { SetSplitCollarViewMode("apart"); }),
                    "Design.SplitCollar.Process.ShowApart", _sclViewMode == "apart" ? "soft" : "ghost"),
            };
            // The ordering notice depends on whether the evaluation's chain is S02; every drawable
            // evaluation gets one or the other.
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                SclT(source.Chain.IsS02 ? "Design.SplitCollar.Path.OrderS02" : "Design.SplitCollar.Path.OrderS01"),
                "Design.SplitCollar.Process.Order"));
        }
        else
        {
            block.Progress = null;
            // An evaluation that exists but is not drawable gets a not-generated warning; with no
            // evaluation at all only the general notices below appear.
            if (source is not null)
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, SclT("Design.SplitCollar.Path.NotGenerated"), "Design.SplitCollar.Process.NotGenerated"));
        }
        // This informational notice is added in every case, drawable or not.
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            SclT("Design.SplitCollar.Path.Separate"), "Design.SplitCollar.Process.Separate"));
        // An externally raised status such as a failed build is appended last, after the
        // component's own notices.
        var failed = _sclBlockNotice;
        if (failed is not null) notices.Add(failed);
        block.Lines = lines;
        block.Notices = notices;
        // The finished block replaces whatever the panel held under the same "path-readout" key.
        vm.SetBlock("path-readout", block);
    }

    /// A small triangle marking a widened span at horizontal position `x`.
    private static Vector2[] SplitCollarNarrowMark(double x, double y) =>
    [
        StcV(x - 0.9, y + 1.1), StcV(x + 0.9, y + 1.1), StcV(x, y + 0.2),
    ];

    /// The whole path as one row per step, with a zoomed row of the current step above it.
    private void SplitCollarPathFigure(IReadOnlyList<SplitCollarPathRow> rows, DeskPlateBlockViewModel block)
    {
        // layers[0]=family unit, [1]=notice, [2]=warning, [3]=danger.
        var layers = new[] { new List<Vector2[]>(), new List<Vector2[]>(), new List<Vector2[]>(), new List<Vector2[]>() };
        // Class layers below zero are collected here as muted background bands, together with the
        // alternating step stripes.
        var bands = new List<Vector2[]>();
        void Draw(SplitCollarDisplaySegment segment, double y)
        {
            // Segment X values are halved before drawing. A negative layer becomes a mid-height
            // band, layer 0 a thin bar from 1.04 to 1.56, and higher layers a full 2.6-high box.
            var layer = SplitCollarClassLayer(segment.Class);
            var left = segment.X0 * 0.5;
            var right = segment.X1 * 0.5;
            if (layer < 0)
            {
                bands.Add(StcRect(left, y + 0.78, right, y + 1.82));
                return;
            }
            if (layer == 0) { layers[0].Add(StcRect(left, y + 1.04, right, y + 1.56)); return; }
            // A widened span also gets a marker on top of its square.
            var box = (left, y, right, y + 2.6);
            layers[layer].Add(StcRect(box.Item1, box.Item2, box.Item3, box.Item4));
            if (segment.Widened)
                layers[layer].Add(SplitCollarNarrowMark((left + right) / 2, y + 2.6));
        }
        // At least one step is assumed so the cut-line positions never divide by zero when there
        // are no rows.
        var stepCount = System.Math.Max(1, rows.Count);
        // Each step row takes 3.8 units going downward. With three rows they sit at y -3.8, -7.6
        // and -11.4, and cutTop is -11.4.
        var cutTop = -stepCount * 3.8;
        const double cutBottom = 2.28;
        for (var s = 0; s < rows.Count; s++) // the whole pitch cross-section, every step
        {
            var y = -(s + 1) * 3.8;
            // Every other step gets a background stripe that reaches 0.4 beyond its 2.6-high row
            // on both sides.
            if (s % 2 == 0) bands.Add(StcRect(0, y - 0.4, 100, y + 2.6 + 0.4));
            // Vertical cut lines separate the steps at 100·s/stepCount; with three steps they fall
            // at about 33.3 and 66.7 and span the whole cross-section.
            if (s > 0)
                layers[0].Add(StcRect(100.0 * s / stepCount - 0.08, cutTop, 100.0 * s / stepCount + 0.08, cutBottom));
        }
        foreach (var segment in SplitCollarTimelineSegments(rows))
            Draw(segment, -(segment.StepIndex + 1) * 3.8);
        var position = SplitCollarTimeline.At(rows, _sclProgress);
        // The zoom row sits below the last step row. With three rows, bottom is -14.06 and top is
        // -16.66.
        var bottom = cutTop - 2.66;
        var top = bottom - 2.6;
        layers[0].Add(StcRect(0, top + 1.04, 100, top + 1.56)); // the single inlet, shared by both magnifications
        if (position.Row is { } zoomRow)
            foreach (var segment in SplitCollarZoomSegments(zoomRow, position.StepIndex))
            {
                // Layer-0 segments are skipped in the zoom because the full-width inlet bar above
                // already draws that material.
                if (SplitCollarClassLayer(segment.Class) != 0) Draw(segment, top);
            }
        // The frame spans the whole figure plus a small pad on every side.
        const double padX = -1, padX2 = 101, padY = -0.6, padY2 = 0.6;
        // One frame covering x from -1 to 101 and the zoom top through cutBottom yields the shared
        // scale used by every layer below, so all layers stay aligned.
        var (sx, sy) = StcFrame([StcRect(padX, top + padY, padX2, cutBottom + padY2)]);
        // The zoom cursor uses the step-local progress as a percentage; before the first step it
        // sits at 0.
        var pointRaw = position.Row is null ? 0 : position.StepProgress * 100;
        block.Figure = FigureGeometry(layers[0], sx, sy);
        block.FigureMuted = FigureGeometry(bands, sx, sy);
        // Two cursors: one at the whole-path progress across all step rows, and one at the
        // step-local position across the zoom row.
        block.FigureAccent = FigureGeometry(
        [
            StcRect(_sclProgress - 0.2, cutTop - 0.4, _sclProgress + 0.2, cutBottom + 0.4),
            StcRect(pointRaw - 0.25, top - 0.4, pointRaw + 0.25, bottom + 0.4),
        ], sx, sy);
        // A class layer with no shapes is left null rather than given an empty geometry.
        block.FigureDanger = layers[3].Count > 0 ? FigureGeometry(layers[3], sx, sy) : null;
        block.FigureWarning = layers[2].Count > 0 ? FigureGeometry(layers[2], sx, sy) : null;
        block.FigureNotice = layers[1].Count > 0 ? FigureGeometry(layers[1], sx, sy) : null;
    }

    /// Revises a linked record after one of its version fields was edited, judging by the
    /// value the field had before the edit.
    private void ReviseSplitCollarRecordContentCore(string field)
    {
        if (_sclEdit is null || _sclPanel is null) return;
        // Finds the record kind whose version fields, written as "kind.field", include the edited
        // field; a field outside every record leaves the method with nothing to do.
        var kind = System.Linq.Enumerable.FirstOrDefault(
            TorviNia.Core.Templates.SplitCollarTemplateDefinition.RecordKinds,
            k => System.Linq.Enumerable.Any(
                TorviNia.Core.Templates.SplitCollarTemplateDefinition.RecordVersionFields(k),
                f => field == k + "." + f));
        if (kind is null) return;
        var values = SplitCollarValues();
        // Only a linked record that actually holds the edited field is revised.
        if (!TorviNia.Core.Templates.SplitCollarParameterResolver.RecordLinked(values, kind)
            || !values.TryGetValue(field, out var edited)) return;
        // The values as they stood before this edit.
        var new_ = SplitCollarInputBeforeClick(values);
        var before = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        if (new_.TryGetValue(field, out var prior)) before[field] = prior;
        // The prior state is judged against the evaluation of those before-values, falling back to
        // the last evaluation when none is cached.
        var priorExplain = SplitCollarCachedEvaluation(before, null) ?? _sclLastEvaluation;
        var rv = TorviNia.Core.Templates.SplitCollarParameterResolver.RecordRevise(
            before, SplitCollarRecordBase(), SplitCollarFactsOf(priorExplain),
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [field] = edited },
            SplitCollarRecordStamp());
        var changed = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        // The edited field is already set, so only the extra values the resolver derived are
        // written back.
        foreach (var pair in rv.Where(p => p.Key != field)) changed[pair.Key] = pair.Value;
        // If the resolver changed nothing besides the edited field, no values are set and no note
        // is made.
        if (changed.Count == 0) return;
        SetSplitCollarValues(changed);
        var name = SplitCollarRecordName(kind);
        // The old version comes from the before-values. The new one is the revised "kind.v" text,
        // or empty when it was not changed.
        var from = TorviNia.Core.Templates.SplitCollarParameterResolver.RecordVersion(before, kind)
            .ToString(CultureInfo.InvariantCulture);
        var to = (changed.GetValueOrDefault(kind + ".v") as TemplateTextValue)?.Value ?? "";
        // The note is stored as a lambda so its text is localized when it is shown, not now.
        _sclNote = () => SclF("Design.SplitCollar.Record.Revised", name, from, to);
    }

    /// The state of the named record against the given evaluation.
    internal static TorviNia.Core.Templates.SplitCollarEvidence SplitCollarRecordStateOf(
        IReadOnlyDictionary<string, TemplateParameterValue> values, SplitCollarEvaluation? source,
        string kind)
        => TorviNia.Core.Templates.SplitCollarParameterResolver
            .RecordState(values, SplitCollarFactsOf(source), kind);

    /// The committed parameters of the current edit session, or null when nothing is
    /// applied. Cached per session.
    private IReadOnlyDictionary<string, TemplateParameterValue>? SplitCollarRecordBase()
    {
        var session = _sclEdit;
        if (session is null) return null;
        // The cache is matched by session identity, so a new edit session always reloads, while a
        // null base is cached just like a real one.
        if (_sclRecordBase is { } b && ReferenceEquals(b.Session, session)) return b.Base;
        // Unapplied sessions have no committed base, and their null is cached too.
        var stored = session.IsApplied ? session.Committed?.Parameters : null;
        _sclRecordBase = (session, stored);
        return stored;
    }

    /// The date stamped onto record fields, in local time.
    private static string SplitCollarRecordStamp()
        => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// The facts of a drawable evaluation that the record resolver compares.
    internal static TorviNia.Core.Templates.SplitCollarRecordFacts SplitCollarFactsOf(
        SplitCollarEvaluation? model)
    {
        // A missing or undrawable evaluation has nothing to compare, so the empty fact set is
        // returned.
        if (model is null || !model.Drawable) return TorviNia.Core.Templates.SplitCollarRecordFacts.None;
        return new TorviNia.Core.Templates.SplitCollarRecordFacts(model.Signatures, model.Ok);
    }

    private static string SplitCollarRecordName(string kind) =>
        SplitCollarCatalogText("recname." + kind, TorviNia.Core.Templates.SplitCollarTemplateDefinition.RecordName(kind));

    /// Links the named record to the evaluation standing right now, refusing while an
    /// input or a build is still pending.
    internal void LinkSplitCollarRecord(string kind)
    {
        var session = _sclEdit;
        var vm = _sclPanel;
        if (session is null || vm is null
            || !TorviNia.Core.Templates.SplitCollarTemplateDefinition.RecordKinds.Contains(kind)) return;
        var name = SplitCollarRecordName(kind);
        void Aid(string key) => vm.SetLocalizedStatus(() => SclF(key, name));
        // Linking needs geometry that matches the current inputs, so it is refused while an input
        // is pending or a build is awaited.
        if (SplitCollarPendingInput(session) is not null || _sclAwait is not null)
        {
            Aid("Design.SplitCollar.Record.NoGeometry"); return;
        }
        var values = SplitCollarValues();
        if (TorviNia.Core.Templates.SplitCollarParameterResolver.RecordHistory(values, kind) is null)
        {
            Aid("Design.SplitCollar.Record.HistoryBroken"); return;
        }
        // Only an evaluation already cached for these exact values is used; there is no fallback
        // to the last evaluation here, unlike revise and unlink.
        var model = SplitCollarCachedEvaluation(values, null);
        if (model is null) { Aid("Design.SplitCollar.Record.Pending"); return; }
        var observed = SplitCollarFactsOf(model);
        // A record already in the "record" state for the current facts is not linked again.
        if (TorviNia.Core.Templates.SplitCollarParameterResolver.RecordState(values, observed, kind).State == "record")
        {
            Aid("Design.SplitCollar.Record.AlreadyCurrent"); return;
        }
        // Read before linking so the message can say relinked rather than linked.
        var wasLinked = TorviNia.Core.Templates.SplitCollarParameterResolver.RecordLinked(values, kind);
        // Each item id is shortened to the first 8 hex digits of its "N" form, and these are
        // joined with the localized list separator.
        var member = string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"), _sclItemIds.Values.Select(id => id.ToString("N")[..8]));
        // Only the "ck" record carries the chain status line and install result; other kinds pass
        // empty strings.
        var chain = kind == "ck" ? model.Status.Line() : "";
        var result = kind == "ck" ? model.InstallResult : "";
        var rv = TorviNia.Core.Templates.SplitCollarParameterResolver.RecordLink(
            values, observed, kind, SplitCollarRecordStamp(), member, null, null, chain, result);
        // A null result from the resolver is reported the same way as missing geometry.
        if (rv is null) { Aid("Design.SplitCollar.Record.NoGeometry"); return; }
        var version = (rv[kind + ".v"] as TemplateTextValue)?.Value ?? "";
        _sclNote = wasLinked ? () => SclF("Design.SplitCollar.Record.Relinked", name, version)
            : () => SclF("Design.SplitCollar.Record.Linked", name, version);
        ApplySplitCollarSet(rv, "evidence");
    }

    /// Removes a linked record from the template's values.
    internal void UnlinkSplitCollarRecord(string kind)
    {
        if (_sclEdit is null || _sclPanel is null
            || !TorviNia.Core.Templates.SplitCollarTemplateDefinition.RecordKinds.Contains(kind)) return;
        var values = SplitCollarValues();
        // Unlinking a record that is not linked does nothing and shows no status.
        if (!TorviNia.Core.Templates.SplitCollarParameterResolver.RecordLinked(values, kind)) return;
        if (TorviNia.Core.Templates.SplitCollarParameterResolver.RecordHistory(values, kind) is null)
        {
            _sclPanel.SetLocalizedStatus(() => SclF("Design.SplitCollar.Record.HistoryBroken", SplitCollarRecordName(kind)));
            return;
        }
        // The cached evaluation of the current values is preferred, with the last evaluation as
        // fallback, so the unlink can still record facts.
        var model2 = SplitCollarCachedEvaluation(values, null) ?? _sclLastEvaluation;
        var vals = TorviNia.Core.Templates.SplitCollarParameterResolver.RecordUnlink(
            values, SplitCollarFactsOf(model2), kind, SplitCollarRecordStamp(), null);
        if (vals is null) return;
        var name = SplitCollarRecordName(kind);
        _sclNote = () => SclF("Design.SplitCollar.Record.Unlinked", name);
        ApplySplitCollarSet(vals, "evidence");
    }
}
