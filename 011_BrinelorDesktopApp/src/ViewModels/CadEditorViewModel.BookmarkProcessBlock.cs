/*
 * Builds two bookmark-diagnostic blocks for the design panel from a BookmarkEvaluation. One is an
 * "art-view" block showing either layout or item-source lines with a figure; the other is a
 * "proc-readout" block listing process readings, path rows, per-row timelines and a progress
 * slider. Each refresh gets its block from BmkBlock, clears it, fills chips, lines, figure,
 * actions and notices, then passes it to vm.SetBlock under its key. The art-view refresh is
 * skipped when a cached key tuple is unchanged, while the process refresh rebuilds every time.
 * Chips and actions wrap RelayCommands that call SetBookmarkLayoutView, SetBookmarkProgress or
 * SetBookmarkViewMode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // ====================================================================
    // 书签诊断（设计 · 作用对象 · 书签）
    //
    // 把求值结果摆到设计面板上。字串只走 Design.Bookmark.* 资源键。
    // ====================================================================

    private TemplateSettingsViewModel? _bmkPanel;
    /// <summary>
    /// Created on the first drawable process refresh and reused afterwards, so later rebuilds keep
    /// the same progress control and only call Show on it.
    /// </summary>
    private DeskPlateProgress? _bmkPathProgress;
    /// <summary>
    /// Only its Message is read here, as part of the art-view cache key, so a changed notice text
    /// forces that block to rebuild.
    /// </summary>
    private DeskPlateNotice? _bmkBlockNotice;
    /// <summary>
    /// Last inputs used to build the art-view block; vm and source are compared by reference, so a
    /// new evaluation object rebuilds even if its content is equal.
    /// </summary>
    private (TemplateSettingsViewModel? vm, BookmarkEvaluation? source, string? view, string? notice, bool active) _bmkArtBlockKey;
    /// <summary>
    /// Path progress in percent; it is divided by 100.0 before it reaches PathAt, so 35 becomes
    /// 0.35, and it is also shown in the progress label.
    /// </summary>
    private int _bmkProgress;

    /// <summary>窄区的条带过窄时，以中点为心撑开到最小宽度；否则原样返回。</summary>
    internal static (double x0, double x1) BookmarkBarSpan(double x0, double x1, bool narrow)
        => narrow && x1 - x0 < 1.3888888888888888
            ? ((x0 + x1) / 2 - 0.6944444444444444, (x0 + x1) / 2 + 0.6944444444444444)
            : (x0, x1);

    /// <summary>窄区标记：以 (x, y) 为基准的小三角。</summary>
    private static System.Numerics.Vector2[] BookmarkNarrowMark(double x, double y) => new[]
    {
        StcV(x - 0.9, y + 1.1),
        StcV(x + 0.9, y + 1.1),
        StcV(x,       y + 0.2),
    };

    /// <summary>
    /// Rebuilds the "art-view" block only when the view, the active flag, the notice text, vm or
    /// source changed; an undrawable source removes the block instead.
    /// </summary>
    private void RefreshBookmarkArtViewBlock(TemplateSettingsViewModel vm, BookmarkEvaluation? source)
    {
        string layout = BookmarkLayoutNow(source);
        // Any layout other than "src", including "clip", is shown as the "lay" view, so this block
        // only ever has two views.
        string view = layout == "src" ? "src" : "lay";
        // Active only in trace mode and when the live layout equals this view; for example, layout
        // "clip" maps to view "lay" and leaves active false.
        bool active = _bmkViewMode == "trace" && layout == view;
        if (ReferenceEquals(vm, _bmkArtBlockKey.vm) && ReferenceEquals(source, _bmkArtBlockKey.source)
            && view == _bmkArtBlockKey.view && _bmkBlockNotice?.Message == _bmkArtBlockKey.notice
            && active == _bmkArtBlockKey.active)
            return;
        // The key is stored before the drawable check, so repeated calls with the same undrawable
        // source also return early.
        _bmkArtBlockKey = (vm, source, view, _bmkBlockNotice?.Message, active);
        // Requires a non-null source with Drawable true, a non-null Model and a non-null
        // Model.Field; otherwise the block is cleared by passing null.
        if (source is not { Drawable: true, Model.Field: { } })
        {
            vm.SetBlock("art-view", null);
            return;
        }
        var b = BmkBlock("art-view");
        BmkClear(b);
        // The two chips always appear in the order lay, src; each lambda captures its own v, and
        // only the chip equal to view is marked selected.
        b.Chips =
        [
            .. new[] { "lay", "src" }.Select(v => new DeskPlateChip(
                BookmarkLayoutName(v), "", "Design.Bookmark.Layout.Chip." + v,
                new RelayCommand(() => SetBookmarkLayoutView(v)), view == v)),
        ];
        var lines = new List<DeskPlateLine>();
        if (view == "src")
        {
            lines.AddRange(BookmarkItemSourceLines(source));
        }
        else
        {
            lines.Add(new(BmkT("Design.Bookmark.Layout.Compose"), BookmarkLayoutChoiceName(BookmarkSlipAlongAxis(source.Spec), source.Spec.Layout),
                "Design.Bookmark.Layout.Compose"));
            // The height line appears only when ActualHeight has a value; a missing ink width or
            // height is passed on as NaN.
            if (source.Model.Dims.ActualHeight is { } ah)
                lines.Add(new(BmkT("Design.Bookmark.Layout.ActualHeight"),
                    BmkF("Design.Bookmark.Layout.ActualHeightValue", BmkMm(ah), BmkMm(source.Model.Dims.InkWidth ?? double.NaN), BmkMm(source.Model.Dims.InkHeight ?? double.NaN)),
                    "Design.Bookmark.Layout.ActualHeight"));
        }
        b.Lines = lines;
        // The figure call also returns the accent, muted and warning styling through out
        // parameters, and these are copied onto the block.
        b.Figure = BookmarkLayoutFigure(source, view, out var accent, out var muted, out var warning);
        b.FigureAccent = accent;
        b.FigureMuted = muted;
        b.FigureWarning = warning;
        b.FigureCaption = BookmarkLayoutCaption(source, view);
        // The single action re-applies the current view and is styled "soft" when that view is
        // already active in the viewport, otherwise "ghost".
        b.Actions =
        [
            new DeskPlateAction(BmkT("Design.Bookmark.Layout.ShowInViewport"),
                new RelayCommand(() => SetBookmarkLayoutView(view)),
                "Design.Bookmark.Layout.ShowInViewport", active ? "soft" : "ghost"),
        ];
        // The fixed rule notice always comes first, followed by the shared read notices.
        b.Notices =
        [
            new(PpNoticeKind.Info, BmkT("Design.Bookmark.Layout.Rule"), "Design.Bookmark.Layout.Rule"),
            .. BookmarkReadNotices(),
        ];
        vm.SetBlock("art-view", b);
    }

    // ============================================================
    // 书签流程：诊断读数 + 路径进度
    // ============================================================

    /// <summary>一行路段读数：分类、涉及对象、PG 边距、原因，以及可测时的实测读数。</summary>
    private static string BookmarkRowText(BookmarkRowReading r)
    {
        // Witness readings are produced only for domain rows; an empty reading also drops the
        // reading separator at the end.
        var read = r.Domain ? BookmarkReadout.WitnessText(r.PenWitness, r.SepWitness) : "";
        // The "who" clause is added only when there are involved objects, joined with "、".
        var who = r.Who.Count > 0 ? BookmarkArgumentText(BookmarkRelationText.T("bmr.issue.who", string.Join("、", r.Who))) : "";
        return BookmarkArgumentText(BookmarkRelationClassifier.Name(r.Class)) + who + BookmarkArgumentText(BookmarkReadout.PgMargin(r)) +
            (string.IsNullOrEmpty(r.Why) ? "" : BookmarkArgumentText(BookmarkRelationText.T("bmr.read.why", r.Why))) +
            (read.Length > 0 ? BmkT("Design.Bookmark.Arg.ReadingSeparator") + BookmarkArgumentText(read) : "");
    }

    /// <summary>一行时间轴 = 最差分类 + 等级 + 前 6 段区间（多出的只计数）。</summary>
    private static string BookmarkRowRuns(BookmarkRelationRow row)
    {
        // At most six runs are formatted; point runs show one percentage and spans show two, for
        // example T0 0.25 and T1 0.4 give 25 and 40.
        var parts = row.Runs.Take(6).Select(r => r.Point
            ? BmkF("Design.Bookmark.Proc.RunPoint", BookmarkParameterResolver.G(r.T0 * 100), BookmarkArgumentText(BookmarkRelationClassifier.Name(r.Class)))
            : BmkF("Design.Bookmark.Proc.Run", BookmarkParameterResolver.G(r.T0 * 100), BookmarkParameterResolver.G(r.T1 * 100), BookmarkArgumentText(BookmarkRelationClassifier.Name(r.Class))));
        // With nine runs, six are listed and RunMore receives the total count of nine, not the
        // three that were left out.
        var line = string.Join(BmkT("Design.Bookmark.Arg.ClauseSeparator"), parts) + (row.Runs.Count > 6 ? BmkF("Design.Bookmark.Proc.RunMore", row.Runs.Count) : "");
        // An empty tier is shown as "—" so the row value always has all three slots filled.
        return BmkF("Design.Bookmark.Proc.RowValue", BookmarkArgumentText(BookmarkRelationClassifier.Name(row.Worst)), string.IsNullOrEmpty(row.Tier) ? "—" : BookmarkArgumentText(row.Tier), line);
    }

    /// <summary>
    /// Rebuilds the "proc-readout" block on every call; unlike the art view, it needs only Drawable
    /// and never compares with a cached key.
    /// </summary>
    private void RefreshBookmarkProcessBlock(TemplateSettingsViewModel vm, BookmarkEvaluation? source)
    {
        var b = BmkBlock("proc-readout");
        // The block is reset before anything is added, so no chips, lines, figure or actions from
        // an earlier source remain.
        BmkClear(b, true);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, BmkT("Design.Bookmark.Proc.Rule"), "Design.Bookmark.Proc.Rule"),
        };
        if (source is { Drawable: true })
        {
            var rel = source.Relations;
            var brief = BookmarkBrief(source, _bmkProgress);

            // ---- 过程行：摘要，有位置时再列起点 / 落座 / 行程，然后是当前进度。
            var lines = new List<DeskPlateLine>
            {
                new(BmkT("Design.Bookmark.Proc.Summary"), BookmarkArgumentText(source.ProcText()), "Design.Bookmark.Proc.Summary"),
            };
            // Start, seat and travel lines appear only when the relations carry a position; Travel
            // feeds both the start value and the travel line.
            if (rel?.Position is { } proc)
            {
                lines.Add(new(BmkT("Design.Bookmark.Proc.Start"), BmkF("Design.Bookmark.Proc.StartValue", BmkMm3(proc.Travel), BmkMm3(proc.StartGap)), "Design.Bookmark.Proc.Start"));
                lines.Add(new(BmkT("Design.Bookmark.Proc.Seat"), BmkF("Design.Bookmark.Proc.SeatValue", BmkMm3(proc.Depth)), "Design.Bookmark.Proc.Seat"));
                lines.Add(new(BmkT("Design.Bookmark.Proc.Travel"), BmkF("Design.Bookmark.Proc.TravelValue", BmkMm3(proc.Travel)), "Design.Bookmark.Proc.Travel"));
            }
            // The brief body is appended only when relations are missing or not yet evaluated.
            lines.Add(new(BmkT("Design.Bookmark.Proc.Now"), brief.Head + (rel is { Evaluated: true } ? "" : BmkT("Design.Bookmark.Arg.ClauseSeparator") + brief.Body), "Design.Bookmark.Proc.Now"));

            if (rel is not null)
            {
                // The path state at the current fraction decides which phase chip is highlighted
                // (only in "path" mode) and which rows follow.
                var st = BookmarkReadout.PathAt(rel, _bmkProgress / 100.0);
                // 「流程」标题下的胶囊：点按跳到该阶段的起点。
                b.Chips =
                [
                    .. BookmarkPathStops(rel).Select(s => new DeskPlateChip(
                        BookmarkPhaseName(s.Key), s.Percent.ToString(CultureInfo.InvariantCulture) + "%", "Design.Bookmark.Proc.Step." + s.Key,
                        new RelayCommand(() => SetBookmarkProgress(s.Percent)),
                        _bmkViewMode == "path" && BookmarkRelationKeys.ToKey(st.Phase) == s.Key)),
                ];
                // Rows in the Idle or Clear state are left out, so only rows with something to
                // report get a line.
                lines.AddRange(st.Rows.Where(r => r.State
                    is not BookmarkPathState.Idle and not BookmarkPathState.Clear)
                    .Select(r => new DeskPlateLine(BookmarkArgumentText(r.Name), BookmarkRowText(r), "Design.Bookmark.Proc.Row." + r.Id)));
                // Away items become one joined line, and the same condition adds a warning notice
                // further down.
                if (st.Away.Count > 0)
                    lines.Add(new(BmkT("Design.Bookmark.Proc.Away"), string.Join(BmkT("Design.Bookmark.Arg.ListSeparator"),
                        st.Away.Select(a => BookmarkArgumentText(BookmarkRelationText.T("bmr.read.awayItem", a)))), "Design.Bookmark.Proc.Away"));
                // The mover text is resolved from a resource key built from the current phase key,
                // with PhaseMover as the fallback value.
                if (rel.Position is not null)
                    lines.Add(new(BmkT("Design.Bookmark.Proc.Mover"),
                        BookmarkResolve(BookmarkParameterResolver.ResourceKey("mover." + BookmarkRelationKeys.ToKey(st.Phase)), BookmarkParameterResolver.PhaseMover(BookmarkRelationKeys.ToKey(st.Phase))),
                        "Design.Bookmark.Proc.Mover"));
                if (rel.Target is { } tgt)
                {
                    var cover = BookmarkReadout.CoverText(tgt);
                    lines.Add(new(BmkT("Design.Bookmark.Proc.Target"), BookmarkArgumentText(BookmarkReadout.TargetWord(tgt))
                        + (cover.Length > 0 ? BmkT("Design.Bookmark.Arg.ClauseSeparator") + BookmarkArgumentText(cover) : ""), "Design.Bookmark.Proc.Target"));
                }
                // ---- 路段时间轴（路段按序）----
                lines.AddRange(rel.Rows.Select(row => new DeskPlateLine(
                    BmkF("Design.Bookmark.Proc.RowLabel", BookmarkArgumentText(row.Name)), BookmarkRowRuns(row), "Design.Bookmark.Proc.Timeline." + row.Id)));
                // The narrow-region text is used both as its own line and as a prefix of the
                // figure caption.
                var narrow = BookmarkNarrowText(rel);
                if (narrow.Length > 0)
                    lines.Add(new(BmkT("Design.Bookmark.Proc.Narrow"), narrow, "Design.Bookmark.Proc.Narrow"));
                // Empty bases are dropped and duplicates are removed with ordinal comparison
                // before they are joined.
                var basis = rel.Rows.Select(r => r.Basis).Where(b => b.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
                if (basis is { Length: > 0 })
                    lines.Add(new(BmkT("Design.Bookmark.Proc.Basis"), string.Join(BmkT("Design.Bookmark.Arg.ClauseSeparator"), basis.Select(BookmarkArgumentText)), "Design.Bookmark.Proc.Basis"));

                // The figure and caption are set only when there are rows; otherwise the block
                // keeps the cleared figure.
                if (rel.Rows.Count > 0)
                {
                    BookmarkPathFigure(rel, b);
                    b.FigureCaption = (narrow.Length > 0 ? narrow + BmkT("Design.Bookmark.Arg.ClauseSeparator") : "") + BmkF("Design.Bookmark.Proc.FigureCaption", string.Join(BmkT("Design.Bookmark.Arg.ListSeparator"), rel.Rows.Select(r => BookmarkArgumentText(r.Name))));
                }
                if (st.Away.Count > 0)
                    notices.Add(new(PpNoticeKind.Warning, BmkT("Design.Bookmark.Proc.AwayHit"), "Design.Bookmark.Proc.AwayHit"));
            }

            b.Lines = lines;
            var actions = new List<DeskPlateAction>
            {
                new(BmkT("Design.Bookmark.Proc.ShowPath"),
                    new RelayCommand(() => SetBookmarkViewMode("path")),
                    "Design.Bookmark.Proc.ShowPath", _bmkViewMode == "path" ? "soft" : "ghost"),
                new(BmkT("Design.Bookmark.Proc.ShowSide"),
                    new RelayCommand(() => SetBookmarkViewMode("side")),
                    "Design.Bookmark.Proc.ShowSide", _bmkViewMode == "side" ? "soft" : "ghost"),
            };
            // The clip action is offered only for an S03 chain; it is styled "soft" when the trace
            // view is showing the clip layout.
            if (source.Model?.Chain is { IsS03: true })
                actions.Add(new(BmkT("Design.Bookmark.Proc.ShowClip"),
                    new RelayCommand(() => SetBookmarkLayoutView("clip")),
                    "Design.Bookmark.Proc.ShowClip", _bmkViewMode == "trace" && BookmarkLayoutNow(source) == "clip" ? "soft" : "ghost"));
            b.Actions = actions;
            // The `??=` creates the progress control once, wired to SetBookmarkProgress, and every
            // later call reuses it.
            var pg = _bmkPathProgress ??= new DeskPlateProgress("Design.Bookmark.Proc.Progress", SetBookmarkProgress);
            pg.Show(_bmkProgress, BmkF("Design.Bookmark.Proc.ProgressLabel", _bmkProgress));
            b.Progress = pg;
        }
        else
        {
            // Without a drawable source the progress bar is removed; the "None" notice is added
            // only for a non-null source, so a null source shows just the rule notice.
            b.Progress = null;
            if (source is not null)
                notices.Add(new(PpNoticeKind.Info, BmkT("Design.Bookmark.Proc.None"), "Design.Bookmark.Proc.None"));
        }
        // The reference-off notice is checked only once a panel exists, using the current bookmark
        // values.
        if (_bmkPanel is not null && !BookmarkParameterResolver.RefOn(BookmarkValues(), "pg"))
            notices.Add(new(PpNoticeKind.Info, BmkT("Design.Bookmark.Ref.Off"), "Design.Bookmark.Proc.RefOff"));
        // Local notices come before the shared read notices in the final list.
        b.Notices = [.. notices, .. BookmarkReadNotices()];
        vm.SetBlock("proc-readout", b);
    }
}
