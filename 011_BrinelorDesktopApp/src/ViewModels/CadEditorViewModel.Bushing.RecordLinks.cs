/*
 * Builds the bushing "path-readout" settings block from an evaluation and the current progress
 * percentage, and links, unlinks and revises the evidence records kept among the bushing parameter
 * values. The refresh method fills text lines, step chips, view-mode actions and a reused progress
 * slider, then calls BushingPathFigure to draw a layered figure in one shared frame. The record
 * methods read the current values, check the edit session and record history, and derive facts
 * from a cached or last evaluation. They set `_bshNote` and then pass the resolver's result to
 * ApplyBushingSet or SetBushingValues. BushingRecordBase caches a session's committed parameters
 * for revisions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// When non-empty, the first eight hex characters of its "N" form are passed to RecordLink; an
    /// empty Guid passes "".
    /// </summary>
    private Guid _bshItemId;
    /// <summary>
    /// Created once and reused on later refreshes, so the same slider instance stays in the block.
    /// </summary>
    private DeskPlateProgress? _bshPathProgress;
    /// <summary>
    /// The edit session paired with its committed parameters, which are null when the session was
    /// not applied. It is reused only while `_bshEdit` is the same object by reference.
    /// </summary>
    private (TemplateEditSession<CadPartSetTemplateInstance>, IReadOnlyDictionary<string, TemplateParameterValue>?)? _bshRecordBase;

    // Process 블록 = 경로(부시 폭의 하중)에서 읽히는 구조. 이 블록은 그 경로의 순서이고, 드래그는 0→100% 구간을 지배클래스 단계 단위로
    // 따라가며, 한 단계의 기둥 한 줄은 그 단계의 여유만큼 안쪽으로 선다. 아래는 그 단계와 단계 사이의 지배 관계가 다른 순서로 일어나는
    // 장면, 즉 출처 배열의 앞과 뒤에서 지배하는 클래스의 윗선이 맞바뀌는 제약이다.
    private void RefreshBushingProcessBlock(TemplateSettingsViewModel vm, BushingEvaluation source)
    {
        // The block is cleared and filled, then handed back under the same "path-readout" key at
        // the end.
        var block = BshBlock("path-readout");
        BshClear(block, true);
        // Copies, so adding lines and notices never changes the shared status lists.
        var lines = new List<DeskPlateLine>(_bshBlockStatus);
        var issues = new List<DeskPlateNotice>(_bshBlockIssues);
        // A null source adds no warning; a non-null source that isn't drawable gets the
        // NotGenerated warning in the else branch.
        if (source is not null && source.Drawable)
        {
            var rows = source.Path;
            lines.Add(new DeskPlateLine(BshT("Design.Bushing.Path.Whole"), BushingPathWhole(source), "Design.Bushing.Process.Summary") { WrapLabel = true });
            lines.Add(new DeskPlateLine(
                BshF("Design.Bushing.Path.NowLabel", _bshProgress),
                BushingArgumentText(BushingTimeline.Text(rows, _bshProgress)),
                "Design.Bushing.Process.Now")
            { WrapLabel = true });
            if (rows.Count > 0)
            {
                // 이 시점에서 지배권을 쥔 요소를 먼저 읽는다. "다음 어디서 좁아지는가"만으로는
                // 부채를 이미 진 뒤인지, 이제 지는 중인지 읽을 수가 없다.
                var k = 0;
                // The post-increment k++ gives each relation line its own key suffix 0, 1, 2 and
                // so on.
                foreach (var (label, detail) in BushingRelationsNow(rows, _bshProgress))
                    lines.Add(new DeskPlateLine(BshF("Design.Bushing.Path.RelationLabel", label), detail, "Design.Bushing.Process.Relation." + k++.ToString(CultureInfo.InvariantCulture)) { WrapLabel = true });
                // Labels number rows from 1, while keys use the zero-based index.
                for (var i = 0; i < rows.Count; i++)
                    lines.Add(new DeskPlateLine(BshF("Design.Bushing.Path.RowLabel", i + 1, BushingArgumentText(rows[i].Name)), BushingRowValue(rows[i]), "Design.Bushing.Process.Row." + i.ToString(CultureInfo.InvariantCulture)) { WrapLabel = true });

                var narrow = BushingNarrowText(rows);
                if (narrow.Length > 0) lines.Add(new DeskPlateLine(BshT("Design.Bushing.Path.Narrow"), narrow, "Design.Bushing.Process.Narrow") { WrapLabel = true });

                var position = BushingTimeline.At(rows, _bshProgress);
                // One chip per stop. A chip is marked active only in "path" view when the current
                // position's step equals the chip's step. Clicking it sets progress to that stop's
                // percentage.
                block.Chips = [.. BushingStepStops(rows).Select(((int Step, int Pct) stop) => new DeskPlateChip(BushingArgumentText(rows[stop.Step].Name), stop.Pct.ToString(CultureInfo.InvariantCulture) + "%", "Design.Bushing.Process.Step." + stop.Step.ToString(CultureInfo.InvariantCulture), new RelayCommand(() => SetBushingProgress(stop.Pct)), _bshViewMode == "path" && position.StepIndex == stop.Step))];

                BushingPathFigure(rows, block);
                // When there is narrow text, the caption starts with the narrow clause plus a
                // separator, then the fixed figure caption.
                block.FigureCaption = (narrow.Length > 0 ? BshF("Design.Bushing.Path.NarrowCaption", narrow) + BshT("Design.Bushing.Arg.ClauseSeparator") : "") + BshT("Design.Bushing.Path.FigureCaption");
            }
            else issues.Add(new DeskPlateNotice(PpNoticeKind.Info, BshT("Design.Bushing.Path.NoSteps"), "Design.Bushing.Process.NoSteps"));

            // The button for the active view mode gets the "soft" style and the other gets
            // "ghost".
            block.Actions =
            [
                new DeskPlateAction(BshT("Design.Bushing.Path.ShowPath"), new RelayCommand(() => SetBushingViewMode("path")), "Design.Bushing.Process.ShowPath", _bshViewMode == "path" ? "soft" : "ghost"),
                new DeskPlateAction(BshT("Design.Bushing.Path.ShowApart"), new RelayCommand(() => SetBushingViewMode("apart")), "Design.Bushing.Process.ShowApart", _bshViewMode == "apart" ? "soft" : "ghost"),
            ];

            // 탭을 옮겨도 진행도를 보존하도록 인스턴스를 유지한다(자식 컨트롤의 마우스 캡처가 끊기지 않게).
            var slider = _bshPathProgress ??= new DeskPlateProgress("Design.Bushing.Process.Slider", SetBushingProgress);
            // Show runs on every refresh, so a reused slider still gets the current value and
            // label.
            slider.Show(_bshProgress, BshF("Design.Bushing.Path.ProgressLabel", _bshProgress));
            block.Progress = slider;
        }
        else
        {
            block.Progress = null;
            if (source is not null) issues.Add(new DeskPlateNotice(PpNoticeKind.Warning, BshT("Design.Bushing.Path.NotGenerated"), "Design.Bushing.Process.NotGenerated"));
        }
        // 이 도구는 화면에 값을 보여주는 도구이지 저장한 값을 불러오는 도구가 아니다. 예전에는 이 차이를 "자동 이동" 섹션의
        // 도움말에 묻어 두었는데, 도움말은 기본으로 숨겨지므로 알려 줄 사람에게 일이 넘어갔다(T-893). 숨겨지지 않는 자리로 옮긴다.
        issues.Add(new DeskPlateNotice(PpNoticeKind.Info, BshT("Design.Bushing.Path.Separate"), "Design.Bushing.Process.Separate"));
        var baseNotice = _bshBlockNotice;
        // The base notice goes after every other notice.
        if (baseNotice is not null) issues.Add(baseNotice);
        block.Lines = lines;
        block.Notices = issues;
        vm.SetBlock("path-readout", block);
    }

    /// <summary>좁아진 자리 위에 세운 표지. 삼각형이어야 "자리의 폭"이 바뀌었다는 말로 읽힌다.</summary>
    private static Vector2[] BushingNarrowMark(double x, double y) =>
        [StcV(x - 0.9, y + 1.1), StcV(x + 0.9, y + 1.1), StcV(x, y + 0.2)];

    // 도형 블록의 배경과 DrawGeometry의 지오메트리 폭이 같은 안 좌표계에 놓이도록,
    // 가로 100폭, 세로는 0(하중 경로 위선)과 제약 배열의 맨 아래를 포함한다.
    private void BushingPathFigure(IReadOnlyList<BushingPathRow> rows, DeskPlateBlockViewModel block)
    {
        // Four layers indexed by BushingClassLayer. Layer 0 becomes Figure, 1 becomes
        // FigureNotice, 2 FigureWarning and 3 FigureDanger.
        var layers = Enumerable.Range(0, 4).Select(_ => new List<Vector2[]>()).ToArray();
        void Draw(BushingDisplaySegment segment, double y)
        {
            var layer = BushingClassLayer(segment.Class);
            // Timelines are requested 200 wide, so halving maps them onto the 0–100 figure width;
            // for example X1 = 200 gives 100.
            var x0 = segment.X0 * 0.5;
            var x1 = segment.X1 * 0.5;
            // Layer-0 segments are a thin bar from 1.04 to 1.56 inside the 2.6-high row. Other
            // layers fill the full row and add a triangle mark on top when the segment is Widened.
            if (layer == 0) layers[0].Add(StcRect(x0, y + 1.04, x1, y + 1.56));
            else
            {
                layers[layer].Add(StcRect(x0, y, x1, y + 2.6));
                if (segment.Widened) layers[layer].Add(BushingNarrowMark((x0 + x1) / 2, y + 2.6));
            }
        }
        var muted = new List<Vector2[]>();
        // At least 1, so the divisions below never divide by zero.
        var n = Math.Max(1, rows.Count);
        // Row i sits at y = -(i+1)*3.8, so the last row lands on apartBase; with n = 3, rows sit
        // at -3.8, -7.6 and -11.4.
        var apartBase = -n * 3.8;
        const double apartBootom = 2.28;
        for (var i = 0; i < rows.Count; i++)
        {
            var y = -(i + 1) * 3.8;
            // Every second row, starting with row 0, gets a shaded band padded by 0.4 above and
            // below.
            if (i % 2 == 0) muted.Add(StcRect(0, y - 0.4, 100, y + 2.6 + 0.4));
            // Step dividers sit at i/n of the width and run from the bottom row up to apartBootom;
            // n = 4 puts them at 25, 50 and 75.
            if (i > 0) layers[0].Add(StcRect(100.0 * i / n - 0.08, apartBase, 100.0 * i / n + 0.08, apartBootom));
        }
        // Each display segment is drawn in the row of its own step index.
        foreach (var seg in BushingTimeline.DisplayTimeline(rows, 200, 3)) Draw(seg, -(seg.StepIndex + 1) * 3.8);
        var position = BushingTimeline.At(rows, _bshProgress);
        // The "now" strip sits 2.66 below the lowest row, and its thin baseline spans the full
        // width.
        var now = apartBase - (2.6 + 0.06);
        var nowBase = now - 2.6;
        layers[0].Add(StcRect(0, nowBase + 1.04, 100, nowBase + 1.56));
        // Only segments with a layer above 0 are drawn in the strip, on top of the baseline.
        if (position.Row is not null)
            foreach (var seg in BushingTimeline.DisplaySegments(position.Row.Runs, 0, 200, position.StepIndex, 3).Where(s => BushingClassLayer(s.Class) > 0)) Draw(seg, nowBase);
        // The frame runs from -1 to 101 wide and from below the now strip to above apartBootom.
        // Every layer is passed the same cx, cy so they stay aligned.
        var plane = StcFrame([StcRect(-1, nowBase - 0.6, 101, apartBootom + 0.6)]);
        var (cx, cy) = plane;
        double nowX = _bshProgress;
        // Step progress ranges over 0–1, so ×100 puts the strip marker on the same 0–100 scale as
        // the overall marker at _bshProgress.
        var pct = position.Row is null ? 0.0 : position.StepProgress * 100d;
        block.Figure = FigureGeometry([.. layers[0]], cx, cy);
        block.FigureMuted = FigureGeometry(muted, cx, cy);
        block.FigureAccent = FigureGeometry([StcRect(nowX - 0.2, apartBase - 0.4, nowX + 0.2, apartBootom + 0.4), StcRect(pct - 0.25, nowBase - 0.4, pct + 0.25, now + 0.4)], cx, cy);
        // Empty layers give null, not an empty geometry.
        block.FigureDanger = layers[3].Count > 0 ? FigureGeometry(layers[3], cx, cy) : null;
        block.FigureWarning = layers[2].Count > 0 ? FigureGeometry(layers[2], cx, cy) : null;
        block.FigureNotice = layers[1].Count > 0 ? FigureGeometry(layers[1], cx, cy) : null;
    }

}

public sealed partial class CadEditorViewModel
{
    // 기준 기록이 물린 상태면 형제 keys의 입력 다섯 값을 화면으로 읽지 않고 여기서 가져온다.
    // resolver는 host에 의존할 수 없으니, 사람이 누른 화면 값과 기준으로 물린 값을 합칠 값은
    // 이 자리에서 받아 건네준다.
    private IReadOnlyDictionary<string, TemplateParameterValue>? BushingRecordBase()
    {
        var e = _bshEdit;
        if (e is null) return null;
        // Returns the cached value only for the same session instance. A session whose parameters
        // were null is also served from the cache.
        if (_bshRecordBase is var (source, held) && ReferenceEquals(source, e)) return held;
        // Only an applied session contributes committed parameters; otherwise the base is null.
        var baseValues = e.IsApplied ? e.Committed?.Parameters : null;
        _bshRecordBase = (e, baseValues);
        return baseValues;
    }

    /// <summary>
    /// A local time stamp with an invariant-culture format, passed to the link, unlink and revise
    /// calls.
    /// </summary>
    private static string BushingRecordStamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>평가 모델에서 근거 기록(Bushing.md 7.2a)의 두 사실을 뽑는다. 끝까지 가지 못한 모델은 둘 다 만들 수 없는 사실이다.</summary>
    internal static BushingRecordFacts BushingFactsOf(BushingEvaluation? model) =>
        model is not { Drawable: true } ? BushingRecordFacts.None : new BushingRecordFacts(model.Signature.Length > 0 ? model.Signature : null, model.Ok);

    private static string BushingRecordName(string kind) => BushingCatalogText("recname." + kind, BushingTemplateDefinition.RecordName(kind));

    internal void LinkBushingRecord(string kind)
    {
        var e = _bshEdit;
        // Unknown kinds, or a missing session or panel, return silently with no status message.
        if (e is null || _bshPanel is not { } vm || !BushingTemplateDefinition.RecordKinds.Contains(kind)) return;
        var name = BushingRecordName(kind);
        // Pending input or an awaited step is reported as NoGeometry before any history check.
        if (BushingPendingInput(e) is not null || _bshAwait is not null)
        {
            Report("Design.Bushing.Record.NoGeometry");
            return;
        }
        var values = BushingValues();
        if (BushingParameterResolver.RecordHistory(values, kind) is null)
        {
            Report("Design.Bushing.Record.HistoryBroken");
            return;
        }
        // A null cached evaluation means the result isn't ready yet, so it reports Pending instead
        // of linking.
        var model = BushingCachedEvaluation(values);
        if (model is null) { Report("Design.Bushing.Record.Pending"); return; }
        var facts = BushingFactsOf(model);
        // 계산된 형식이 이미 붙은 기록과 같은 모양이면 다시 기록으로 묶지 않는다(Bushing.md 7.3.2.9).
        if (BushingParameterResolver.RecordState(values, facts, kind).State == "record") { Report("Design.Bushing.Record.AlreadyCurrent"); return; }
        // Read before linking, so the note can tell a first link from a relink.
        var relink = BushingParameterResolver.RecordLinked(values, kind);
        // Only the "ck" kind gets the status line as its summary; other kinds pass "".
        var set = BushingParameterResolver.RecordLink(values, facts, kind, BushingRecordStamp(), _bshItemId != Guid.Empty ? _bshItemId.ToString("N")[..8] : "", summary: kind == "ck" ? model.Status.Line() : "");
        if (set is null) { Report("Design.Bushing.Record.NoGeometry"); return; }
        // The version comes from the "kind.v" text value, or "" when it is missing or not text.
        var version = (set[kind + ".v"] as TemplateTextValue)?.Value ?? "";
        // The note is a delegate, so the text is built from BshF each time it is read.
        _bshNote = relink ? () => BshF("Design.Bushing.Record.ReLinked", name, version) : () => BshF("Design.Bushing.Record.Linked", name, version);
        ApplyBushingSet(set, "evidence");

        // The local function captures vm and name, so each early return reports with the record's
        // display name.
        void Report(string key) => vm.SetLocalizedStatus(new Func<string>(() => BshF(key, name)));
    }

    internal void UnlinkBushingRecord(string kind)
    {
        var e = _bshEdit;
        if (e is null || _bshPanel is not { } vm || !BushingTemplateDefinition.RecordKinds.Contains(kind)) return;
        var values = BushingValues();
        // Unlinking a record that isn't linked does nothing and shows no message.
        if (!BushingParameterResolver.RecordLinked(values, kind)) return;
        if (BushingParameterResolver.RecordHistory(values, kind) is null)
        {
            vm.SetLocalizedStatus(new Func<string>(() => BshF("Design.Bushing.Record.HistoryBroken", BushingRecordName(kind))));
            return;
        }
        // Falls back to the last evaluation when no cached one exists for the current values.
        var facts = BushingFactsOf(BushingCachedEvaluation(values) ?? _bshLastEvaluation);
        var set = BushingParameterResolver.RecordUnlink(values, facts, kind, BushingRecordStamp());
        if (set is null) return;
        var name = BushingRecordName(kind);
        _bshNote = () => BshF("Design.Bushing.Record.Unlinked", name);
        ApplyBushingSet(set, "evidence");
    }

    // 형식은 묶인 대상이고 이 화면은 그 처방으로 가는 자리다(Bushing.md 7.2.12).
    // 다른 묶음의 버전을 여기서 고치면 두 검증이 서로 지운다.
    private void ReviseBushingRecordContentCore(string field)
    {
        if (_bshEdit is null || _bshPanel is not { } vm) return;
        // Finds the record kind whose "kind.field" version names match the field; the first match
        // in RecordKinds wins.
        var kind = BushingTemplateDefinition.RecordKinds.FirstOrDefault(k => BushingTemplateDefinition.RecordVersionFields(k).Any(f => field == k + "." + f));
        if (kind is null) return;
        var values = BushingValues();
        if (!BushingParameterResolver.RecordLinked(values, kind) || !values.TryGetValue(field, out var newValue)) return;
        // 이 칸까지만 같이 계산하는 이유(Bushing.md 7.2.11)
        var before = BushingInputBeforeClick(values);
        // The copy gets the pre-click value back, so facts are computed on the input before the
        // edit. The new value goes to RecordRevise as a separate change.
        var input = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        if (before.TryGetValue(field, out var oldValue)) input[field] = oldValue;
        var facts = BushingFactsOf(BushingCachedEvaluation(input) ?? _bshLastEvaluation);
        // The edited field itself is dropped from the result, so only the dependent values are
        // written.
        var chanees = BushingParameterResolver.RecordRevise(input, BushingRecordBase(), facts,
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [field] = newValue }, BushingRecordStamp()).Where(p => p.Key != field)
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (chanees.Count == 0) return;
        SetBushingValues(chanees);
        var name = BushingRecordName(kind);
        // The "from" version is read from the pre-click input and the "to" version from the
        // changes, or "" when no "kind.v" change came back.
        var from = BushingParameterResolver.RecordVersion(input, kind).ToString(CultureInfo.InvariantCulture);
        var to = (chanees.GetValueOrDefault(kind + ".v") as TemplateTextValue)?.Value ?? "";
        _bshNote = () => BshF("Design.Bushing.Record.Revised", name, from, to);
    }

    /// <summary>캔버스 밖의 화면(그래픽 트리 셰브론)이 점선을 읽는 단일 판정. 갈린 부채는 점선이 아니다(Bushing.md 7.3.4).</summary>
    internal static BushingEvidence BushingRecordStateOf(IReadOnlyDictionary<string, TemplateParameterValue> values, BushingEvaluation? source, string kind) =>
        BushingParameterResolver.RecordState(values, BushingFactsOf(source), kind);
}
