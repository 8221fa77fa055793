/*
 * Fills the picture-frame check panel with display blocks: status, section, pose, one record block
 * per evidence kind, and a summary. It also warms the evaluator in the background and draws
 * simplified 2D figures for the layer section and the path timeline. Each block is fetched with
 * PfrBlock and passed through PfrClear. It is then filled from the current values, the source
 * model and the shown instance, and handed to the settings view model with SetBlock. _pfrWarmKey
 * stops a second warm-up from starting while one with the same key is running. _pfrProgress places
 * the marker in the path figure, and _pfrPanel supplies field labels when it is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Importing;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PictureFrame;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// When set, PictureFrameFieldLabel takes labels from this panel's Fields and skips the
    /// template text lookup.
    /// </summary>
    private TemplateSettingsViewModel? _pfrPanel;
    /// <summary>
    /// Holds the key of the warm-up now in flight. A repeated request with the same key is skipped,
    /// and the key is cleared when that run ends if no newer warm-up has replaced it.
    /// </summary>
    private string? _pfrWarmKey;
    /// <summary>
    /// X position of the progress marker in the path figure, whose cells span 0 to about 100.
    /// </summary>
    private int _pfrProgress;

    /// <summary>
    /// Each block is rebuilt in a fixed order: status, section, pose, then one record block per
    /// evidence kind. Every block passes through PfrClear before it is filled, so lines, actions
    /// and figures from the previous refresh are not carried over.
    /// </summary>
    private void RefreshPictureFrameCheckBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PictureFrameModel current,
        bool pending,
        PictureFrameModel source,
        CadPartSetTemplateInstance shown)
    {
        // The source notice is built once and added only to the status and section blocks, not to
        // the pose or record blocks.
        var sourceNotice = PictureFrameSourceNotice(current, pending, source, shown, "check");
        DeskPlateNotice[] sourceNotices = sourceNotice is null ? [] : [sourceNotice];
        var raw = PictureFrameRawInputs();
        var official = PictureFrameOfficialGeometry();
        // For each evidence kind the record is null when there is no source. With no raw inputs
        // and no official geometry, the record stored on the source is reused, and it may be
        // missing. Otherwise it is recomputed from the current values through RecordState.
        var records = PictureFrameTemplateDefinition.EvidenceKinds.ToDictionary(
            k => k,
            kind => source is null
                ? null
                : raw.Count <= 0 && official is null
                    ? source.Records.GetValueOrDefault(kind)
                    : PictureFrameParameterResolver.RecordState(values, source.Facts, kind, raw, official),
            StringComparer.Ordinal);

        var status = PfrBlock("status-readout");
        PfrClear(status);
        status.Lines = [.. PictureFrameStatusLines(source, records, "Design.PictureFrame.Check")];
        // The caption is only set when the source has a status; otherwise it stays as PfrClear
        // left it.
        if (source?.Status is { } sourceStatus)
            status.Caption = PictureFrameStatusLine(sourceStatus, null);
        status.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PictureFrame.Status.Rule"], "Design.PictureFrame.Check.Rule"),
            .. sourceNotices,
        ];
        vm.SetBlock("status-readout", status);

        var section = PfrBlock("section-readout");
        PfrClear(section);
        // Section actions, lines and the figure appear only for a drawable source whose current
        // plane resolves. In every other case the block shows just the rule notice and the source
        // notice.
        if (source is { Drawable: true }
            && PictureFrameCurrentPlane(source, _pfrSection) is { } plane)
        {
            // There is one action per section id. It gets the "soft" look only when it is the
            // selected section and the view mode is "section"; all others get "ghost".
            section.Actions =
            [
                .. PictureFrameSections.Select(id => new DeskPlateAction(
                    CadTexts["PictureFrame.Section." + id],
                    new RelayCommand(() => SetPictureFrameSection(id)),
                    "Design.PictureFrame.Section." + id,
                    id == _pfrSection && _pfrViewMode == "section" ? "soft" : "ghost",
                    "")),
            ];
            section.Lines =
            [
                new DeskPlateLine(
                    CadTexts["PictureFrame.Section.Current"],
                    PictureFrameSectionNote(source, plane),
                    "Design.PictureFrame.Section.Current"),
            ];
            PictureFrameLayerFigure(source, section);
            section.FigureCaption = CadTexts["PictureFrame.Section.FigureCaption"];
        }
        section.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PictureFrame.Section.Rule"], "Design.PictureFrame.Section.Rule"),
            .. sourceNotices,
        ];
        vm.SetBlock("section-readout", section);

        var pose = PfrBlock("pose-readout");
        PfrClear(pose);
        // Without a shown instance the pose block keeps only its rule notice. With one, each
        // output adds two lines: its role and pose text, then the support phrase looked up under
        // "pose.<pose>.sup".
        if (shown is not null)
        {
            var poseLines = new List<DeskPlateLine>();
            foreach (var output in shown.Outputs)
            {
                poseLines.Add(new DeskPlateLine(
                    PictureFrameRoleName(output.Role, PictureFrameStyleOf(shown)),
                    PictureFramePoseText(shown, output),
                    "Design.PictureFrame.Pose." + output.Role));
                poseLines.Add(new DeskPlateLine(
                    CadTexts["PictureFrame.Pose.Support"],
                    PictureFrameArgumentText(PictureFrameParameterResolver.Phrase(
                        "pose." + PictureFramePoseOf(shown, output.Role) + ".sup")),
                    "Design.PictureFrame.Pose." + output.Role + ".Support"));
            }
            // The device status line comes after all output lines, so it is always last.
            if (source?.Status is { } deviceStatus)
            {
                poseLines.Add(new DeskPlateLine(
                    PictureFrameLayerName(deviceStatus, "mfg"),
                    PictureFrameStatusDetail(deviceStatus, "mfg"),
                    "Design.PictureFrame.Pose.Device"));
            }
            pose.Lines = poseLines;
        }
        pose.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PictureFrame.Pose.Rule"], "Design.PictureFrame.Pose.Rule"),
        ];
        vm.SetBlock("pose-readout", pose);

        // Linking needs a valid source, no raw inputs and an edit session with zero draft errors.
        // A null _pfrEdit fails the property pattern, so canLink is false.
        var canLink = source is { IsValid: true }
            && raw.Count == 0
            && _pfrEdit?.DraftErrors is { Count: 0 };

        foreach (var kind in PictureFrameTemplateDefinition.EvidenceKinds)
        {
            var blockId = kind + "-record";
            var block = PfrBlock(blockId);
            PfrClear(block);
            // A kind counts as recorded only when its ".st" value is exactly "rec".
            var recorded = PictureFrameParameterResolver.E(values, kind + ".st") == "rec";
            // When no record exists, a placeholder is used: "incomplete" if the kind is marked
            // recorded, otherwise "unverified". A recorded kind without a record therefore falls
            // into the relink path below.
            var record = records[kind] ?? new PictureFrameEvidence(
                kind,
                recorded ? "incomplete" : "unverified",
                [],
                [],
                "",
                "",
                null);

            var recordLines = new List<DeskPlateLine>
            {
                new DeskPlateLine(
                    CadTexts["PictureFrame.Record.Label." + kind],
                    PictureFrameEvidenceText(record, true),
                    "Design.PictureFrame.Record." + kind + ".State"),
            };
            // The link and snapshot lines are shown only for recorded kinds, and the link line is
            // skipped when the link text is empty.
            if (recorded)
            {
                var link = PictureFrameParameterResolver.T(values, kind + ".lk");
                if (!string.IsNullOrEmpty(link))
                {
                    recordLines.Add(new DeskPlateLine(
                        CadTexts["PictureFrame.Evidence.Link"],
                        link,
                        "Design.PictureFrame.Record." + kind + ".LinkInfo"));
                }
                recordLines.Add(new DeskPlateLine(
                    CadTexts["PictureFrame.Evidence.Snapshot"],
                    PictureFrameArgumentText(PictureFrameParameterResolver.RecordConditionText(values, kind)),
                    "Design.PictureFrame.Record." + kind + ".Snapshot"));
            }
            // The previous-value line depends only on a non-empty ".prev" value, whether or not
            // the kind is recorded.
            if (!string.IsNullOrEmpty(PictureFrameParameterResolver.T(values, kind + ".prev")))
            {
                recordLines.Add(new DeskPlateLine(
                    CadTexts["PictureFrame.Evidence.Prev"],
                    CadTexts["PictureFrame.Evidence.PrevValue"],
                    "Design.PictureFrame.Record." + kind + ".Prev"));
            }
            block.Lines = recordLines;

            var needsRelink = record.State is "stale" or "incomplete";
            var actions = new List<DeskPlateAction>();
            // An unrecorded kind offers Link, and a recorded stale or incomplete kind offers
            // Relink. A recorded kind in any other state gets no first action. When canLink is
            // false the command is null, and the last argument carries the text explaining why it
            // is disabled.
            if (!recorded)
            {
                actions.Add(new DeskPlateAction(
                    CadTexts["PictureFrame.Record.LinkAction." + kind],
                    canLink ? new RelayCommand(() => LinkPictureFrameRecord(kind)) : null,
                    "Design.PictureFrame.Record." + kind + ".Link",
                    "soft",
                    CadTexts["PictureFrame.Evidence.LinkDisabled"]));
            }
            else if (needsRelink)
            {
                actions.Add(new DeskPlateAction(
                    CadTexts["PictureFrame.Evidence.Relink"],
                    canLink ? new RelayCommand(() => RelinkPictureFrameRecord(kind)) : null,
                    "Design.PictureFrame.Record." + kind + ".Relink",
                    "soft",
                    CadTexts["PictureFrame.Evidence.LinkDisabled"]));
            }
            // Unlink is always listed, but its command is null unless the kind is recorded.
            actions.Add(new DeskPlateAction(
                CadTexts["PictureFrame.Evidence.Unlink"],
                recorded ? new RelayCommand(() => UnlinkPictureFrameRecord(kind)) : null,
                "Design.PictureFrame.Record." + kind + ".Unlink",
                "ghost",
                CadTexts["PictureFrame.Evidence.UnlinkDisabled"]));
            block.Actions = actions;

            var notices = new List<DeskPlateNotice>
            {
                new DeskPlateNotice(
                    PpNoticeKind.Info,
                    CadTexts["PictureFrame.Record.Rule." + kind],
                    "Design.PictureFrame.Record." + kind + ".Rule"),
            };
            // The warning notice follows the same stale or incomplete test that offers Relink.
            if (needsRelink)
            {
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Warning,
                    CadTexts["PictureFrame.Evidence.RelinkHint"],
                    "Design.PictureFrame.Record." + kind + ".RelinkHint"));
            }
            block.Notices = notices;
            vm.SetBlock(blockId, block);
        }
    }

    /// <summary>
    /// Rebuilds the summary block from the shown instance. It adds an "expected result" notice when
    /// the shown result was produced from different inputs than the current values.
    /// </summary>
    private void RefreshPictureFrameSummary(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PictureFrameModel model,
        bool pending,
        CadPartSetTemplateInstance shown)
    {
        var summary = PfrBlock("summary");
        summary.Lines = shown is not null ? PictureFrameSummaryLines(shown) : Array.Empty<DeskPlateLine>();
        var notices = new List<DeskPlateNotice>();
        // The kind is Info when the model is valid or a result is pending; otherwise, including a
        // null model, it is Warning. The text uses the Conflict key only for an existing, invalid
        // model with nothing pending. The expected size is appended only for a valid, non-pending
        // model whose envelope has exactly three entries.
        if (shown is not null && !PictureFrameSameInput(values, shown))
        {
            var valid = model is not null && model.IsValid;
            notices.Add(new DeskPlateNotice(
                valid || pending ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model is not null && !model.IsValid && !pending
                    ? "PenHolder.Panel.Expected.Conflict"
                    : "PenHolder.Panel.Expected.Pending"]
                + (valid && model!.EnvelopeSize.Count == 3 && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value", PfgT3(model.EnvelopeSize), shown.ResultVersion)
                    : ""),
                "Design.PictureFrame.Summary.Expected"));
        }
        // The default-rule text is formatted with R(90, 2).
        notices.Add(new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule", PictureFrameParameterResolver.R(90, 2)),
            "Design.PictureFrame.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts["PictureFrame.Panel.ReferenceNote"],
            "Design.PictureFrame.Summary.Reference"));
        summary.Notices = notices;
        // The caption is reset to empty on every refresh.
        summary.Caption = "";
        vm.SetBlock("summary", summary);
    }

    /// <summary>
    /// Uses the current device, so switching devices produces a different warm-up key.
    /// </summary>
    private void WarmPictureFrame(CadPartSetTemplateInstance instance)
        => WarmPictureFrame(instance, PictureFrameCurrentDevice());

    private void WarmPictureFrame(CadPartSetTemplateInstance instance, PictureFrameDevice device)
    {
        // The key joins the parameter input key, result version, instance id as 32 hex digits and
        // device key with "|". A change in any part counts as a new warm-up.
        var key = PictureFrameParameterResolver.InputKey(instance.Parameters)
            + "|" + instance.ResultVersion.ToString()
            + "|" + instance.InstanceId.ToString("N")
            + "|" + device.Key;
        if (key == _pfrWarmKey) return;
        _pfrWarmKey = key;
        // The task is started and not awaited, so the caller returns at once and the refreshes run
        // when it finishes.
        _ = WarmPictureFrameAsync(instance, device, key);
    }

    private async Task WarmPictureFrameAsync(
        CadPartSetTemplateInstance instance, PictureFrameDevice device, string key)
    {
        var ok = true;
        try
        {
            // The evaluation runs on the thread pool and its result is ignored. Only its side
            // effects and the refreshes that follow matter here.
            await Task.Run(() => PictureFrameEvaluator.EvaluateCached(
                instance.Parameters, device, null, CancellationToken.None));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            ok = false;
        }
        // The key is cleared only if it still belongs to this run. After that, the same inputs can
        // be warmed again, while a newer run's key is left alone.
        if (_pfrWarmKey == key) _pfrWarmKey = null;
        // On one of the caught failures nothing is refreshed.
        if (!ok) return;

        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // Output choice labels are refreshed only while the preview is open and at least one
        // choice belongs to this instance's outputs.
        if (IsCadOutputPreviewOpen
            && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id)))
        {
            RefreshCadOutputChoiceLabels();
        }
        // The preview and panel refresh only when an edit session exists.
        if (_pfrEdit is null) return;
        SchedulePreviewRefresh(true);
        RefreshPictureFramePanel();
    }

    #region PictureFrameFigures

    private static System.Numerics.Vector2 PfgV(double x, double y)
        => new((float)x, (float)y);

    /// <summary>
    /// Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1), so each polygon is a closed four-point ring.
    /// </summary>
    private static System.Numerics.Vector2[] PfgRect(double x0, double y0, double x1, double y1)
        => [PfgV(x0, y0), PfgV(x1, y0), PfgV(x1, y1), PfgV(x0, y1)];

    private static (double Left, double Top) PfgFrame(
        IEnumerable<System.Numerics.Vector2[]> all)
    {
        // The margin is 1/60 of the larger side, but at least 0.5. For example, a 120-wide shape
        // gets 2 and a 20-wide shape gets 0.5.
        var bounds = NameplatePlanarGeometry.Bounds(all);
        var margin = Math.Max(0.5, Math.Max(bounds.Width, bounds.Height) / 60d);
        return (bounds.Left - margin, bounds.Top + margin);
    }

    private static IEnumerable<System.Numerics.Vector2[]> PfgOutline(
        double x0, double y0, double x1, double y1, double line)
        => x1 - x0 <= 2 * line || y1 - y0 <= 2 * line
            ? [PfgRect(x0, y0, x1, y1)]
            : NameplatePlanarGeometry.Difference(
                [PfgRect(x0, y0, x1, y1)],
                [PfgRect(
                    x0 + line, y0 + line, x1 - line, y1 - line)]);

    // Упрощённое сечение слоя: кольцо ленты с тремя прямоугольными карманами и шпунтом.
    private static void PictureFrameLayerFigure(
        PictureFrameModel model, DeskPlateBlockViewModel block)
    {
        var d = model.Dims;
        // Without dimensions the block's figure fields are left untouched.
        if (d is null) return;
        // The outline wall is ZW/120, but never thinner than EmbossTool2DSeamMargin.
        var line = Math.Max(EmbossTool2DSeamMargin, d.ZW / 120);
        var yc = d.Ho / 2;
        var t = d.ZC0 + d.Ca / 2;
        var filled = new List<System.Numerics.Vector2[]>
        {
            PfgRect(t, d.YC0, t + d.Tb, d.YC0 + d.Bh),
            PfgRect(t + d.Tb, d.Gy, t + d.Tb + d.Gd, d.Gy + d.Gh),
            PfgRect(d.Tongue.A.Z0, d.Tongue.Y0, d.Tongue.A.Z1, d.Tongue.Y1),
            PfgRect(d.Tongue.B.Z0, d.Tongue.Y0, d.Tongue.B.Z1, d.Tongue.Y1),
            PfgRect(0, yc, d.ZW, d.YKt),
        };
        var accent = new List<System.Numerics.Vector2[]>();
        var reference = PictureFramePaths.ReferenceBoxes(model).Item1;
        if (reference is not null)
            accent.Add(PfgRect(reference.Z0, reference.Y0, reference.Z1, reference.Y1));
        var muted = new List<System.Numerics.Vector2[]>();
        // The three muted outlines are centred on y = 0, spanning -yc to yc.
        muted.AddRange(PfgOutline(0, -yc, d.Tf, yc, line));
        muted.AddRange(PfgOutline(d.ZR0, -yc, d.D, yc, line));
        muted.AddRange(PfgOutline(d.D, -yc, d.ZW, yc, line));
        // The notice strips are thin bands, each 2*line high.
        var notice = new List<System.Numerics.Vector2[]>
        {
            PfgRect(d.ZP0, d.YP0, d.ZC0, d.YP0 + line * 2),
            PfgRect(d.ZC0, d.YC0, d.ZR0, d.YC0 + line * 2),
        };

        // Одна общая рамка: иначе фигуры с разным габаритом будут вписаны в свои же рамки
        // и получат разный масштаб.
        var all = filled.Concat(muted).Concat(accent);
        // The notice strips are not part of the bounds, so they do not change the scale.
        var frame = PfgFrame(all);
        block.Figure = FigureGeometry(filled, frame.Left, frame.Top);
        // The accent layer is null when no reference box exists; the other three layers are always
        // set.
        block.FigureAccent = accent.Count > 0 ? FigureGeometry(accent, frame.Left, frame.Top) : null;
        block.FigureMuted = FigureGeometry(muted, frame.Left, frame.Top);
        block.FigureNotice = FigureGeometry(notice, frame.Left, frame.Top);
    }

    /// <summary>
    /// Draws a timeline of 200 cells. Each cell is 0.43 wide on a 0.5 step and coloured by the
    /// worst path state sampled inside it. Rank orders hit, unk, touch, partial, and treats
    /// anything else as clear.
    /// </summary>
    private void PictureFramePathFigure(
        PictureFrameModel model, PictureFramePath plan, DeskPlateBlockViewModel block)
    {
        static int Rank(string state) => state switch
        {
            "hit" => 4,
            "unk" => 3,
            "touch" => 2,
            "partial" => 1,
            _ => 0,
        };

        var clear = new List<System.Numerics.Vector2[]>();
        var hit = new List<System.Numerics.Vector2[]>();
        var unknown = new List<System.Numerics.Vector2[]>();
        var touch = new List<System.Numerics.Vector2[]>();
        var partial = new List<System.Numerics.Vector2[]>();
        var progress = new List<System.Numerics.Vector2[]>();
        for (var i = 0; i < 200; i++)
        {
            var t0 = i * 0.5;
            // The 0.07 left over from each 0.5 step leaves a visible gap between neighbouring
            // cells.
            var t1 = t0 + 0.43;
            var state = "clear";
            // The three samples fall at t0 + 0.5*fraction; fraction 0.5 samples t0 + 0.25. The
            // highest-ranked sample decides the cell.
            foreach (var fraction in new[] { Stencil2DBridgeWidthStep, 0.5, 0.9 })
            {
                var sample = model.PathAt(t0 + 0.5 * fraction).State;
                if (Rank(sample) > Rank(state))
                    state = sample;
            }
            switch (state)
            {
                case "hit":
                    hit.Add(PfgRect(t0, 0, t1, 3));
                    break;
                case "unk":
                    unknown.Add(PfgRect(t0, 0, t1, 3));
                    break;
                case "touch":
                    touch.Add(PfgRect(t0, 0, t1, 3));
                    break;
                case "partial":
                    // A partial cell is drawn as a parallelogram slanted by 0.15 rather than a
                    // rectangle, so it stands apart from the full-height cells.
                    partial.Add([PfgV(t0, 0), PfgV(t0 + 0.15, 0), PfgV(t1, 3), PfgV(t1 - 0.15, 3)]);
                    break;
                default:
                    // Clear cells are a thin band from 1.2 to 1.8, while every flagged cell fills
                    // the full 0 to 3 height.
                    clear.Add(PfgRect(t0, 3 * 0.4, t1, 3 * 0.6));
                    break;
            }
        }
        // From the second sequence entry on, a tick below the band marks where that entry starts.
        // It is centred on T0 with half-width Stencil2DBridgeWidthStep and goes into the clear
        // layer.
        foreach (var seq in plan.Seq.Skip(1))
            clear.Add(PfgRect(seq.T0 - Stencil2DBridgeWidthStep, -1.4, seq.T0 + Stencil2DBridgeWidthStep, -0.5));
        // The progress marker is 0.3 wide and spans the whole -1.6 to 3.6 height, so it crosses
        // both the ticks and the cells.
        progress.Add(PfgRect(_pfrProgress - 0.15, -1.6, _pfrProgress + 0.15, 3.6));

        // A fixed frame from -1 to 101 keeps the scale the same whatever the states are. Its
        // margin is max(0.5, 102/60) = 1.7.
        var frame = PfgFrame([PfgRect(-1, -1.6, 101, 3.6)]);
        block.Figure = FigureGeometry(clear, frame.Left, frame.Top);
        block.FigureAccent = FigureGeometry(progress, frame.Left, frame.Top);
        // Layers with no cells are set to null, while the clear and progress layers are always
        // set.
        block.FigureDanger = hit.Count > 0 ? FigureGeometry(hit, frame.Left, frame.Top) : null;
        block.FigureWarning = unknown.Count > 0 ? FigureGeometry(unknown, frame.Left, frame.Top) : null;
        block.FigureNotice = touch.Count > 0 ? FigureGeometry(touch, frame.Left, frame.Top) : null;
        block.FigureMuted = partial.Count > 0 ? FigureGeometry(partial, frame.Left, frame.Top) : null;
    }

    #endregion

    /// <summary>
    /// The lookup key is built from the automation prefix, field and value, and the raw value is
    /// passed as the second argument.
    /// </summary>
    internal static string PictureFrameChoiceName(string field, string value)
        => TemplateUiText.Resolve(
            TemplateUiText.ChoiceKey(PictureFrameSettingsPresentation.Definition.AutomationPrefix, field, value),
            value);

    private string PictureFrameFieldLabel(string id)
    {
        // The id is reduced to its base form before lookup, so variant ids share one label.
        id = PictureFrameTemplateDefinition.BaseOf(id);
        return _pfrPanel is not null && _pfrPanel.Fields.TryGetValue(id, out var field)
            ? field.Label
            : TemplateUiText.Resolve(
                TemplateUiText.FieldKey(PictureFrameSettingsPresentation.Definition.AutomationPrefix, id),
                PictureFrameParameterResolver.Label(id));
    }

    /// <summary>
    /// A role outside AllRoles falls back to the "frame" text key.
    /// </summary>
    internal static string PictureFrameRoleName(string role, string style)
        => UiTexts["PictureFrame.Role." + (
            PictureFrameTemplateDefinition.AllRoles.Contains(role) ? role : "frame")];

    /// <summary>
    /// The style is "wall" only when "use" is an enum value "wall"; a missing or other value gives
    /// "desk".
    /// </summary>
    private static string PictureFrameStyleOf(CadPartSetTemplateInstance instance)
        => PictureFrameTemplateDefinition.StyleOf(
            instance.Parameters.TryGetValue("use", out var useValue)
            && useValue is TemplateEnumValue { Value: "wall" } ? "wall" : "desk");

    /// <summary>
    /// Only "W" selects the W text, and any other string selects D.
    /// </summary>
    internal static string PictureFrameStyleName(string style)
        => UiTexts["PictureFrame.Style." + (style == "W" ? "W" : "D")];

    private static string PfgMm(double value)
        => PictureFrameParameterResolver.R(value, 2);

    private static string PfgMm3(double value)
        => PictureFrameParameterResolver.R(value, 3);

    private static string PfgMm4(double value)
        => PictureFrameParameterResolver.G(value);

    private static string PfgArea(double value)
        => PictureFrameParameterResolver.R(value, 3);

    /// <summary>
    /// Fewer than three sizes give a dash; otherwise the first three are joined with × and end in "
    /// mm".
    /// </summary>
    private static string PfgT3(IReadOnlyList<double> size)
        => size.Count >= 3
            ? $"{PfgMm(size[0])} × {PfgMm(size[1])} × {PfgMm(size[2])} mm"
            : "—";

    /// <summary>
    /// Returns the first element of the pair from PictureFrameArgumentResult.
    /// </summary>
    internal static string PictureFrameArgument(string piece)
        => PictureFrameArgumentResult(piece).Item1;
}
