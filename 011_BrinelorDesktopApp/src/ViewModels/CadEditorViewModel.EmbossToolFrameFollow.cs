/*
 * Adds frame following and the shape readout blocks to the emboss-tool panel of the CAD editor
 * view model. Static helpers turn a relation result into path stops and per-row bars, and work out
 * the vertical band the viewport should frame for a view mode and progress. FollowEmbossToolFrame
 * marks a pending request and hooks PropertyChanged once. The next PreviewSnapshot change then
 * posts a viewport focus on the preview objects that belong to the observed instance. The block
 * refreshers store the source and notice in fields, rebuild the trace and section blocks only when
 * their key changes, and rebuild the process blocks on every call that gets past the early return.
 */
using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core;
using Brinelor.Desktop;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

#pragma warning disable CS0618

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // По чему срезаны блоки вида, и их состав — чтобы добавление/снос уведомления перерисованного блока не
    // задевало остальные.
    private EmbossToolEvaluation _emtBlockSource;
    /// <summary>
    /// Set by RefreshEmbossToolViewBlocks and appended after the rule notice in the trace and
    /// section blocks. Its message is part of the shape key, so a changed notice alone forces both
    /// blocks to be redrawn.
    /// </summary>
    private DeskPlateNotice _emtBlockNotice;
    /// <summary>
    /// Key of the last trace and section rebuild, compared with == as a tuple, so a change in any
    /// member sends the next call through to a rebuild.
    /// </summary>
    private (TemplateSettingsViewModel vm, EmbossToolEvaluation source, string trace, string section, string notice) _emtShapeBlockKey;

    /// <summary>Кадр следует за ходом листа.</summary>
    private bool _emtFollowing;
    /// <summary>
    /// Set on every follow request and cleared by the first PreviewSnapshot change after it, so
    /// each request yields at most one focus.
    /// </summary>
    private bool _emtFollowPending;
    /// <summary>
    /// Keeps EmbossToolSnapshotPublished from being subscribed twice; nothing in this code resets
    /// it, so the handler stays attached once added.
    /// </summary>
    private bool _emtFollowHooked;

    /// <summary>Ход листа в процентах, 0–100 с шагом один: метка слайдера, клавиатура и метка кадра.</summary>
    private int _emtProgress;

    /// <summary>Остановки хода по фазам: начало каждого сегмента в процентах, округлённое вверх.</summary>
    internal static IReadOnlyList<(string Phase, int PercentBasis)> EmbossToolPathStops(EmbossToolRelationResult rel) =>
        rel.Segments.Select(s => (s.Phase, (int)Math.Ceiling(s.T0 * 100 - SplitCollarAxisRotationTolerance))).ToList();

    /// <summary>Какой слой полос соответствует классу зоны. Своего цвета нет — слой определяет окраску и
    /// реестр заливок: одноконтурный (слой 1), двуконтурный (отмывка, 2) и открытый фронт (3).</summary>
    internal static int EmbossToolClassLayer(EmbossToolRelationClass c) => c switch
    {
        // Classes by 016 EmbossToolReadout.StateOf: Hit -> 3; Poss/Unknown/PTouch and Press -> 2; Touch/Held -> 1.
        EmbossToolRelationClass.Pen or EmbossToolRelationClass.NoHold => 3,
        EmbossToolRelationClass.Unconf or EmbossToolRelationClass.Press or
            EmbossToolRelationClass.PossTouch or EmbossToolRelationClass.Unk or EmbossToolRelationClass.HeldPart => 2,
        EmbossToolRelationClass.Touch or EmbossToolRelationClass.Held => 1,
        _ => 0,
    };


    /// <summary>Полосы работы по строкам, каждая в своём слое: иначе вид показывал бы одну сквозную ось
    /// меж всех строк вперемешку и не объяснил бы зазоров между парами сечений.</summary>
    internal static IReadOnlyList<EmbossToolBar> EmbossToolBars(EmbossToolRelationResult rel) =>
        rel.Rows.SelectMany((row, i) => !row.NoInterval
            ? row.Runs.Where(r => r.Class is not(EmbossToolRelationClass.Sep or EmbossToolRelationClass.Free))
                .Select(r => new EmbossToolBar(row.Id, i, EmbossToolClassLayer(r.Class), r.T0, r.T1, r.Point))
            : [])
            .ToList();

    /// <summary>Кадр по ходу: габарит всех блоков либо, в режиме совмещения, материал и тело инструмента в его
    /// ходе.</summary>
    internal readonly record struct EmbossToolFrameBand(double Y0, double Y1, bool Followed);

    /// <summary>
    /// Returns null for models that cannot be drawn; otherwise a band in the Y units of
    /// EnvelopeBox, with Followed telling whether it tracks the tool pose.
    /// </summary>
    internal static EmbossToolFrameBand? EmbossToolFrame(EmbossToolEvaluation model, string mode, int progress)
    {
        if (!model.Drawable)
            return null;
        // Drawable models are expected to carry an EnvelopeBox, since it is read with .Value.
        var box = model.EnvelopeBox!.Value;
        var rel = model.Relations;
        double top = box.Y0, bottom = box.Y1;
        // In "use" mode, or in "path" mode for press and roll processes, the band is widened to
        // take in the material rectangle as well; box 0..40 with material -5..10 gives -5..40.
        if ((mode == "use" || (mode == "path" && rel?.Process is "press" or "roll")) && rel?.MaterialRect is { } mat)
        {
            top = Math.Min(top, mat.Y0);
            bottom = Math.Max(bottom, mat.Y1);
        }

        if (mode == "apart")
        {
            // "apart" never meets the material union above, so its band is the envelope widened by
            // EmbossToolApartGap on both sides.
            top -= EmbossToolApartGap;
            bottom += EmbossToolApartGap;
        }

        // Only a roll process with a pose function and at least one segment can follow the tool.
        if (mode == "path" && rel is { Process: "roll" } && rel.PoseOf is { } pose
            && rel.Segments is { Count: > 0 })
        {
            // Progress is clamped before it becomes a fraction: 37 gives 0.37, and 150 gives 1.0.
            var y = pose(Math.Clamp(progress, 0, 100) / 100d).Y;
            // When the pose Y leaves the static band, the envelope box is shifted by that Y
            // instead; box 0..40 with y = 60 gives 60..100, marked as followed.
            if (y < top || y > bottom)
                return new EmbossToolFrameBand(y + box.Y0, y + box.Y1, Followed: true);
        }
        // Every other case keeps the static band, not followed.
        return new EmbossToolFrameBand(top, bottom, Followed: false);
    }

    /// <summary>Переключает кадр на ход и просит его, как только срезанный по ходу снимок его вместит.</summary>
    private void FollowEmbossToolFrame()
    {
        // Uses the live document and current view mode and progress, so a change in any of these
        // can switch following on or off.
        var following = EmbossToolDisplayedModel(EmbossToolObservedInstance(_session.Document)) is { } model
            && EmbossToolFrame(model, _emtViewMode, _emtProgress) is { Followed: true };
        // A request is also made when following has just turned off, so the view goes back to the
        // static frame once.
        if (!following && !_emtFollowing)
            return;
        _emtFollowing = following;
        _emtFollowPending = true;
        if (_emtFollowHooked)
            return;
        _emtFollowHooked = true;
        // Focus is tied to snapshot publication so that it runs only after a new preview snapshot
        // exists.
        PropertyChanged += EmbossToolSnapshotPublished;
    }

    private void EmbossToolSnapshotPublished(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property changes, and snapshot changes with no pending request, are ignored.
        if (e.PropertyName != nameof(PreviewSnapshot) || !_emtFollowPending)
            return;
        // Cleared before posting so that later snapshots do not repeat the focus.
        _emtFollowPending = false;
        // После привязки вида к новому снимку.
        Avalonia.Threading.Dispatcher.UIThread.Post(RequestEmbossToolFollow, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void RequestEmbossToolFollow()
    {
        // Reads the preview document, not the live one, because the focus ids must name objects in
        // the snapshot now shown.
        var doc = _session.PreviewDocument;
        if (EmbossToolObservedInstance(doc) is not { } instance)
            return;
        // Object ids are collected through the ItemIds of the instance outputs; objects without an
        // ItemId never match.
        var items = instance.Outputs.Select(o => o.ItemId).ToHashSet();
        var ids = doc.Objects.Where(o => o.ItemId is { } i && items.Contains(i)).Select(o => o.Id).ToArray();
        // No focus is requested when no preview object matches.
        if (ids.Length > 0)
            ViewportFocusRequested?.Invoke(this, new ViewportFocusRequest(null, ids));
    }

    /// <summary>Перечитывает блоки вида, что зависят от состава деталей и положения сечения, и блоки процесса.</summary>
    private void RefreshEmbossToolViewBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        EmbossToolEvaluation? current, bool pending,
        EmbossToolEvaluation? source,
        CadPartSetTemplateInstance? shown)
    {
        // Kept so that RefreshEmbossToolLiveBlocks redraws from the same evaluation and not from
        // whatever the document shows now.
        _emtBlockSource = source;
        // May be null, in which case the blocks carry only their rule notice.
        _emtBlockNotice = EmbossToolSourceNotice(current, pending, source, shown, "view");
        RefreshEmbossToolShapeBlocksOf(vm, source);
        RefreshEmbossToolProcessBlocks(vm, source);
    }

    /// <summary>Срезка блоков вида по тому, что показывают: перерисовывает их, когда появился новый состав.</summary>
    private void RefreshEmbossToolLiveBlocks()
    {
        // Runs only while the emboss panel is the displayed template settings and an edit is open.
        if (_emtPanel is not { } vm || vm != TemplateSettings || _emtEdit is null)
            return;
        // With no stored source, falls back to the model displayed for the observed instance in
        // the live document.
        var source = _emtBlockSource ?? EmbossToolDisplayedModel(EmbossToolObservedInstance(_session.Document));
        RefreshEmbossToolShapeBlocksOf(vm, source);
        RefreshEmbossToolProcessBlocks(vm, source);
    }

    /// <summary>Перечитывает блоки, что зависят от состава деталей и положения сечения: трансверсаль навивки,
    /// поперечник сечения роликов и габарит тройки в сечении.</summary>
    private void RefreshEmbossToolShapeBlocksOf(TemplateSettingsViewModel vm, EmbossToolEvaluation? source)
    {
        // A null source gives empty trace and section strings, which still yields a key distinct
        // from that of any earlier source.
        var trace = source is null ? "" : EmbossToolTraceNow(source.Spec.IsRoller);
        var section = source is null ? "" : EmbossToolSectionNow(source);
        var key = (vm, source, trace, section, _emtBlockNotice?.Message);
        // Compared before the new key is stored, so the next call measures against this one.
        var unchanged = _emtShapeBlockKey == key;
        _emtShapeBlockKey = key;
        if (unchanged)
            return;
        RefreshEmbossToolTraceBlock(vm, source);
        RefreshEmbossToolSectionBlock(vm, source);
    }

    private DeskPlateNotice[] EmbossToolReadNotices() =>
        _emtBlockNotice is null ? [] : [_emtBlockNotice];

    /// <summary>Трансверсаль навивки: фишки, строки периода для ролика и фигура трассы.</summary>
    private void RefreshEmbossToolTraceBlock(TemplateSettingsViewModel vm, EmbossToolEvaluation? source)
    {
        var trace = EmtBlock("view-readout");
        EmtClear(trace, false);
        // Chips, lines and figure are filled only for a drawable model with an envelope; otherwise
        // the block keeps its cleared content plus notices.
        if (source is { Drawable: true } model && model.Model is { } envelope)
        {
            var now = EmbossToolTraceNow(envelope.IsRoller);
            trace.Chips = EmbossToolTraceChips(envelope.IsRoller, "Design.EmbossTool.Imprint.Chip.");
            // Period lines are only produced for roller tools.
            if (envelope.IsRoller)
                trace.Lines = EmbossToolPeriodLines(source);
            trace.Figure = EmbossToolTraceFigure(source, now, out var accent, out var muted, out var warning);
            trace.FigureAccent = accent;
            trace.FigureMuted = muted;
            trace.FigureWarning = warning;
            trace.FigureCaption = EmbossToolTraceCaption(source, now);
        }

        // The rule notice always comes first, followed by the view notice when there is one.
        trace.Notices = [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                EmtT("Design.EmbossTool.Imprint.Rule"), "Design.EmbossTool.Imprint.Rule"),
            .. EmbossToolReadNotices()];
        vm.SetBlock("view-readout", trace);
    }

    /// <summary>Строки периода: геометрия ролика, стык текстуры и параметры печати.</summary>
    internal static IReadOnlyList<DeskPlateLine> EmbossToolPeriodLines(EmbossToolEvaluation source)
    {
        // Holds at most three lines: geometry, texture, and print when Dims is present.
        var lines = new List<DeskPlateLine>(3);
        var cyl = source.Part("roller");
        // Geometry counts as OK only for a valid roller part with exactly one component.
        lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Period.Geometry"),
            cyl is { Valid: true, Components: 1 } ? EmtF("Design.EmbossTool.Period.GeometryOk", cyl.Components) : EmtT("Design.EmbossTool.Period.GeometryBad"),
            "Design.EmbossTool.Period.Geometry"));

        var seam = source.Model?.Seam;
        // The first matching seam flag wins in the order Blank, Mismatch, Cross; a seam that is
        // both blank and mismatched reads as blank, and a missing seam shows a dash.
        lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Period.Texture"),
            seam is null ? "—"
                : seam.Blank ? EmtF("Design.EmbossTool.Period.Blank", EmtMm(seam.Width))
                : seam.Mismatch ? EmtT("Design.EmbossTool.Period.Break")
                : seam.Cross ? EmtT("Design.EmbossTool.Period.Cross")
                : EmtT("Design.EmbossTool.Period.None"),
            "Design.EmbossTool.Period.Texture"));

        if (source.Dims is { } dims)
        {
            // A non-finite step becomes an empty string, so the print value shows without it.
            var step = double.IsFinite(dims.Step) ? EmtF("Design.EmbossTool.Imprint.Step", EmbossToolParameterResolver.R(dims.Step, 3)) : "";
            lines.Add(new DeskPlateLine(
                EmtT("Design.EmbossTool.Period.Print"),
                EmtF("Design.EmbossTool.Period.PrintValue", EmbossToolParameterResolver.R(dims.Rk, 3), EmbossToolParameterResolver.R(dims.Ck, 3), step),
                "Design.EmbossTool.Period.Print"));
        }

        return lines;
    }

    /// <summary>Сечение роликов: поперечник CAD-сечения по позе хода и габарит тройки, кроющий его в этом месте.</summary>
    private void RefreshEmbossToolSectionBlock(TemplateSettingsViewModel vm, EmbossToolEvaluation? source)
    {
        var section = EmtBlock("section-readout");
        EmtClear(section, false);
        if (source is { Drawable: true } model && model.Model is { } envelope)
        {
            section.Chips = EmbossToolSectionChips(source, "Design.EmbossTool.Section.Chip.");
            // With no plane for the current section position, the block holds only chips and
            // notices.
            var plane = EmbossToolSection.Plane(source, EmbossToolSectionNow(source));
            if (plane is not null)
            {
                var lines = new List<DeskPlateLine>
                {
                    new(EmtT("Design.EmbossTool.Section.Current"), EmbossToolArgumentText(plane.Title), "Design.EmbossTool.Section.CurrentLine"),
                };
                // One line is picked in order: the crossing interval count when a cross exists;
                // else, for a roller axial plane that is not roller-only, Ga and its double (0.5
                // gives 0.5 and 1.0); else the residual, for non-roller tools only. A roller plane
                // that matches none of these shows only the current line.
                if (EmbossToolSection.Cross(source, plane) is { } cross)
                    lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Section.Crossing"), EmtF("Design.EmbossTool.Section.CrossingValue", cross.Intervals.Count), "Design.EmbossTool.Section.Crossing"));
                else if (envelope.IsRoller && plane.Axial && !plane.RollerOnly)
                    lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Section.AxialGap"), EmtF("Design.EmbossTool.Section.AxialGapValue", EmtMm(envelope.Chain.Ga), EmtMm(2 * envelope.Chain.Ga)), "Design.EmbossTool.Section.AxialGap"));
                else if (!envelope.IsRoller)
                    lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Section.Residual"), EmtMm3(envelope.Residual) + " mm", "Design.EmbossTool.Section.Residual"));
                section.Lines = lines;
                section.Figure = EmbossToolSectionFigure(source, plane, out var accent, out var muted, out var warning);
                section.FigureAccent = accent;
                section.FigureMuted = muted;
                section.FigureWarning = warning;
                section.FigureCaption = EmtT("Design.EmbossTool.Section.FigureCaption");
            }
        }

        section.Notices = [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                EmtT("Design.EmbossTool.Section.Rule"), "Design.EmbossTool.Section.Rule"),
            .. EmbossToolReadNotices()];
        vm.SetBlock("section-readout", section);
    }

    /// <summary>Строка отношения как текст: класс, зазор, нижняя граница и причина (ArgumentText).</summary>
    private static string EmbossToolRowText(EmbossToolRowReading r)
    {
        // Each part after the class is an empty string when its value is missing, so the text is a
        // plain concatenation.
        var cls = EmbossToolArgumentText(EmbossToolRelationClasses.Name(r.Class));
        // A gap that is NaN or infinite is left out, as is a missing one.
        var gap = r.Gap is { } g && double.IsFinite(g) ? EmbossToolArgumentText(EmbossToolRelationText.T("rel.read.gap", EmbossToolParameterResolver.G(g))) : "";
        // The lower bound is shown only for material rows (016 EmbossToolReadout form).
        var low = r.Tau is { } tau && double.IsFinite(tau) && r.Kind == EmbossToolRowKind.Mat
            ? EmbossToolArgumentText(EmbossToolRelationText.T("rel.read.low", EmbossToolParameterResolver.G(tau))) : "";
        // The reason is appended only when Why is non-empty.
        return cls + gap + low
            + (string.IsNullOrEmpty(r.Why) ? "" : EmbossToolArgumentText(EmbossToolRelationText.T("rel.read.why", r.Why)));
    }
}
