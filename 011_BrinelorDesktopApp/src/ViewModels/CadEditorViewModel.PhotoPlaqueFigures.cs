/*
 * Builds the photo plaque readout blocks (status, section, pose, one record block per evidence
 * kind, and summary), warms the plaque evaluator in the background, draws small 2D figures for
 * plate thickness and the process path, and holds the image and signal-field resources used to
 * build a plaque source. Each refresh gets a block by id, clears it, fills its lines, actions and
 * notices from the current values and results, and passes it to the settings view model under the
 * same id. Warm-up starts are deduplicated through _plqWarmKey; a successful run refreshes the
 * viewport, item card and, while editing, the panel. Figures gather rectangles into lists per
 * category and turn them into geometry inside one shared frame from PlqFrame. _plqImages and
 * _plqFields are rebuilt from an instance and read when the source and its key are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;
using TorviNia.Geometry.Templates.SplitCollar;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Key of the warm-up now running. It is set before the task starts and cleared when that same
    /// run ends, so a repeat call with the same inputs, device, result version and instance is
    /// skipped while the first is still running.
    /// </summary>
    private string? _plqWarmKey;

    private void RefreshPhotoPlaqueCheckBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PhotoPlaqueResult? current,
        bool pending,
        PhotoPlaqueResult? source,
        CadPartSetTemplateInstance? shown)
    {
        // The same source notice is appended to both the status and the section block below.
        DeskPlateNotice? sourceNotice = PhotoPlaqueSourceNotice(
            current,
            pending,
            source,
            shown,
            "check");
        var notices = sourceNotice is not null ? new[] { sourceNotice } : [];
        var raw = PhotoPlaqueRawInputs();
        var official = PhotoPlaqueOfficialGeometry();
        // Evidence per kind is null without a source. When raw inputs or official geometry exist,
        // it is recomputed with RecordState so unsaved edits show up. Otherwise it is read from
        // source.Evidence, which gives null for a missing kind.
        var evidence = PhotoPlaqueTemplateDefinition.EvidenceKinds.ToDictionary(
            k => k,
            kind => source is null
                ? null
                : raw.Count > 0 || official is not null
                    ? PhotoPlaqueParameterResolver.RecordState(values, source.Facts, kind, raw, official)
                    : source.Evidence.GetValueOrDefault(kind),
            StringComparer.Ordinal);
        var statusBlock = PlqBlock("status-readout");
        PlqClear(statusBlock);
        statusBlock.Lines = [.. PhotoPlaqueStatusLines(source, evidence, "Design.PhotoPlaque.Check")];
        // The caption is only set when the source reports a status; otherwise it keeps whatever
        // PlqClear left.
        if (source?.Status is { } sourceSeverity)
        {
            statusBlock.Caption = PhotoPlaqueStatusLine(sourceSeverity);
        }
        statusBlock.Notices =
        [
            new(PpNoticeKind.Info, CadTexts["PhotoPlaque.Status.Rule"], "Design.PhotoPlaque.Check.Rule"),
            ..notices,
        ];
        vm.SetBlock("status-readout", statusBlock);
        var sectionBlock = PlqBlock("section-readout");
        PlqClear(sectionBlock);
        // Section buttons exist only for a drawable source. A plane's button gets the "soft" style
        // only when it is the selected plane and the view mode is "section"; every other button is
        // "ghost".
        if (source is not null && source.Drawable)
        {
            var drawn = source;
            var planes = PhotoPlaqueGenerator.SectionPlanes(drawn);
            sectionBlock.Actions =
            [
                ..planes.Select(p => new DeskPlateAction(
                    CadTexts["PhotoPlaque.Section." + p.Id],
                    new RelayCommand(() => SetPhotoPlaqueSection(p.Id)),
                    "Design.PhotoPlaque.Section." + p.Id,
                    p.Id == _plqSection && _plqViewMode == "section" ? "soft" : "ghost",
                    "")),
            ];
            if (planes.Count > 0)
            {
                // The current-plane line needs at least one plane, which the check above ensures.
                var currentPlane = PhotoPlaqueCurrentPlane(drawn, _plqSection);
                sectionBlock.Lines =
                [
                    new(
                        CadTexts["PhotoPlaque.Section.Current"],
                        CadTexts.Format("PhotoPlaque.Section.Note." + currentPlane.Id, PlqMm(currentPlane.At)),
                        "Design.PhotoPlaque.Section.Current"),
                ];
            }
        }

        sectionBlock.Notices =
        [
            new(PpNoticeKind.Info, CadTexts["PhotoPlaque.Section.Rule"], "Design.PhotoPlaque.Section.Rule"),
            ..notices,
        ];
        vm.SetBlock("section-readout", sectionBlock);
        var pose = PlqBlock("pose-readout");
        PlqClear(pose);
        // Pose gets one line per output of the shown instance, plus a device line when
        // PlqLayerLine returns one for the "mfg" layer.
        if (shown is not null)
        {
            var poseLines = new List<DeskPlateLine>();
            foreach (var output in shown.Outputs)
            {
                poseLines.Add(new(
                    PhotoPlaqueRoleName(output.Role, "P"),
                    PhotoPlaquePoseText(shown, output),
                    "Design.PhotoPlaque.Pose." + output.Role));
            }

            var deviceLine = PlqLayerLine(source, "mfg", "Design.PhotoPlaque.Pose.Device");
            if (deviceLine is not null)
            {
                poseLines.Add(deviceLine);
            }
            pose.Lines = poseLines;
        }

        // The rule text depends on the resolved pose: "stand" selects the stand variant and any
        // other value selects the general rule.
        pose.Notices =
        [
            new(
                PpNoticeKind.Info,
                CadTexts[
                    PhotoPlaqueParameterResolver.Pose(values) == "stand"
                        ? "PhotoPlaque.Pose.RuleStand"
                        : "PhotoPlaque.Pose.Rule"],
                "Design.PhotoPlaque.Pose.Rule"),
        ];
        vm.SetBlock("pose-readout", pose);
        // Linking needs a valid source, no raw inputs and an edit session with zero draft errors.
        // A null _plqEdit or null DraftErrors makes the nullable comparison false, so linking is
        // then disabled.
        var linkEnabled = source is { IsValid: true } && raw.Count == 0 && _plqEdit?.DraftErrors?.Count == 0;
        foreach (var kind in PhotoPlaqueTemplateDefinition.EvidenceKinds)
        {
            var blockId = kind + "-record";
            var block = PlqBlock(blockId);
            PlqClear(block);
            // A kind counts as linked only when its ".st" parameter equals "rec".
            var linked = PhotoPlaqueParameterResolver.E(values, kind + ".st") == "rec";
            // Without evidence, a placeholder is used: state "incomplete" for a linked kind,
            // "unverified" for an unlinked one.
            var evidenceInfo = evidence[kind]
                ?? new PhotoPlaqueEvidence(kind, linked ? "incomplete" : "unverified", [], [], "", "", null);
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["PhotoPlaque.Record.Label." + kind], PhotoPlaqueEvidenceText(evidenceInfo, true), "Design.PhotoPlaque.Record." + kind + ".State"),
            };
            if (linked)
            {
                var link = PhotoPlaqueParameterResolver.T(values, kind + ".lk");
                if (link is { Length: > 0 })
                {
                    lines.Add(new(CadTexts["PhotoPlaque.Evidence.Link"], link, "Design.PhotoPlaque.Record." + kind + ".LinkInfo"));
                }
            }

            if (linked)
            {
                lines.Add(new(
                    CadTexts["PhotoPlaque.Evidence.Snapshot"],
                    PhotoPlaqueArgumentText(PhotoPlaqueParameterResolver.RecordConditionText(values, kind)),
                    "Design.PhotoPlaque.Record." + kind + ".Snapshot"));
            }

            // Only a fixed text marks that a previous link exists; the ".prev" value itself is not
            // shown.
            var previous = PhotoPlaqueParameterResolver.T(values, kind + ".prev");
            if (previous is { Length: > 0 })
            {
                lines.Add(new(CadTexts["PhotoPlaque.Evidence.Prev"], CadTexts["PhotoPlaque.Evidence.PrevValue"], "Design.PhotoPlaque.Record." + kind + ".Prev"));
            }

            block.Lines = lines;
            var actions = new List<DeskPlateAction>();
            // Action choice: an unlinked kind gets Link; a linked kind in state stale, incomplete
            // or oldrule gets Relink. When linkEnabled is false the command is null and the
            // disabled hint text goes with the action.
            if (!linked)
            {
                actions.Add(new(
                    CadTexts["PhotoPlaque.Record.LinkAction." + kind],
                    linkEnabled ? new RelayCommand(() => LinkPhotoPlaqueRecord(kind)) : null,
                    "Design.PhotoPlaque.Record." + kind + ".Link",
                    "soft",
                    CadTexts["PhotoPlaque.Evidence.LinkDisabled"]));
            }
            else if (evidenceInfo.State is "stale" or "incomplete" or "oldrule")
            {
                actions.Add(new(
                    CadTexts["PhotoPlaque.Evidence.Relink"],
                    linkEnabled ? new RelayCommand(() => RelinkPhotoPlaqueRecord(kind)) : null,
                    "Design.PhotoPlaque.Record." + kind + ".Relink",
                    "soft",
                    CadTexts["PhotoPlaque.Evidence.LinkDisabled"]));
            }

            // Unlink is added in every case, but its command is null for an unlinked kind, so it
            // appears disabled with its hint.
            actions.Add(new(
                CadTexts["PhotoPlaque.Evidence.Unlink"],
                linked ? new RelayCommand(() => UnlinkPhotoPlaqueRecord(kind)) : null,
                "Design.PhotoPlaque.Record." + kind + ".Unlink",
                "ghost",
                CadTexts["PhotoPlaque.Evidence.UnlinkDisabled"]));
            block.Actions = actions;
            var notesList = new List<DeskPlateNotice>
            {
                new(PpNoticeKind.Info, CadTexts["PhotoPlaque.Record.Rule." + kind], "Design.PhotoPlaque.Record." + kind + ".Rule"),
            };
            // The relink warning covers stale and incomplete only; oldrule gets the Relink action
            // but no warning.
            if (evidenceInfo.State is "stale" or "incomplete")
            {
                notesList.Add(new(PpNoticeKind.Warning, CadTexts["PhotoPlaque.Evidence.RelinkHint"], "Design.PhotoPlaque.Record." + kind + ".RelinkHint"));
            }

            block.Notices = notesList;
            vm.SetBlock(blockId, block);
        }
    }

    /// <summary>
    /// Fills the summary block from the shown instance and notes when the current values differ
    /// from what that instance was built from.
    /// </summary>
    private void RefreshPhotoPlaqueSummary(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PhotoPlaqueResult? model,
        bool pending,
        CadPartSetTemplateInstance? shown)
    {
        var summary = PlqBlock("summary");
        summary.Lines = shown is not null ? PhotoPlaqueSummaryLines(shown) : [];
        var notices = new List<DeskPlateNotice>();
        // Mismatch notice: Info when the model is valid or still pending, Warning otherwise. The
        // conflict text is used only for an invalid, settled model. The expected envelope and
        // version are appended only for a valid, settled model whose envelope has three
        // components.
        if (shown is not null && !PhotoPlaqueSameInput(values, shown))
        {
            notices.Add(new(
                model is { IsValid: true } || pending ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model is { IsValid: false } && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"]
                    + (model is { IsValid: true, EnvelopeSize.Count: 3 } && !pending
                        ? CadTexts.Format("PenHolder.Panel.Expected.Value", PlqT3(model.EnvelopeSize), shown.ResultVersion)
                        : ""),
                "Design.PhotoPlaque.Summary.Expected"));
        }
        notices.Add(new(PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", PhotoPlaqueParameterResolver.R(90, 2)), "Design.PhotoPlaque.Summary.DefaultRule"));
        notices.Add(new(PpNoticeKind.Info, CadTexts["PhotoPlaque.Panel.ReferenceNote"], "Design.PhotoPlaque.Summary.Reference"));
        summary.Notices = notices;
        summary.Caption = "";
        vm.SetBlock("summary", summary);
    }


    /// <summary>
    /// Uses the currently selected device.
    /// </summary>
    private void WarmPhotoPlaque(CadPartSetTemplateInstance instance) =>
        WarmPhotoPlaque(instance, PhotoPlaqueCurrentDevice());

    private void WarmPhotoPlaque(CadPartSetTemplateInstance instance, PhotoPlaqueDevice device)
    {
        // The key joins the evaluator cache key for the saved inputs and device with the result
        // version and instance id, so a change in any of them starts a new warm-up.
        var key = PhotoPlaqueEvaluator.CacheKey(PhotoPlaqueSavedInputs(instance), device)
            + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
        if (key == _plqWarmKey)
        {
            return;
        }

        _plqWarmKey = key;
        // Fire-and-forget: the task is discarded, and its own handler catches the expected
        // failures.
        _ = WarmPhotoPlaqueAsync(instance, device, key);
    }

    private async Task WarmPhotoPlaqueAsync(CadPartSetTemplateInstance instance, PhotoPlaqueDevice device, string key)
    {
        var ok = true;
        try
        {
            // Evaluation runs on the thread pool; code after the await resumes on the captured
            // synchronization context.
            await Task.Run(() => PhotoPlaqueEvaluator.EvaluateCached(PhotoPlaqueSavedInputs(instance), device));
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.IO.InvalidDataException or ArgumentException)
        {
            ok = false;
        }

        // The key is cleared only if no newer warm-up has replaced it, so a newer run keeps its
        // dedup entry.
        if (_plqWarmKey == key)
        {
            _plqWarmKey = null;
        }

        // After a failure nothing is refreshed.
        if (!ok)
        {
            return;
        }

        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // Output labels are refreshed only while the preview is open and one of its choices is an
        // output of this instance.
        if (IsCadOutputPreviewOpen && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id)))
        {
            RefreshCadOutputChoiceLabels();
        }

        // The preview and panel refresh only while an edit session exists.
        if (_plqEdit is null)
        {
            return;
        }

        SchedulePreviewRefresh(true);
        RefreshPhotoPlaquePanel();
    }

    private static Vector2 PlqV(double x, double y) => new((float)x, (float)y);
    private static Vector2[] PlqRect(double x0, double y0, double x1, double y1) => [
        PlqV(x0, y0), PlqV(x1, y0), PlqV(x1, y1), PlqV(x0, y1)];

    /// <summary>
    /// Margin is the larger of 0.5 and the longer bounds side divided by 60. For example, 120×30
    /// gives 2 and 12×6 gives 0.5. The result is Left minus the margin and Top plus the margin.
    /// </summary>
    private static (double MinX, double MaxY) PlqFrame(IEnumerable<Vector2[]> all)
    {
        var bounds = NameplatePlanarGeometry.Bounds(all);
        var m = Math.Max(0.5, Math.Max(bounds.Width, bounds.Height) / 60.0);
        return (bounds.Left - m, bounds.Top + m);
    }

    /// <summary>
    /// Draws the plate outline plus a coarse height map. Mesh heights are averaged over blocks,
    /// normalised to 0..1 and inverted for backlight. Values above 2/3 go to accent, values below
    /// 1/3 go to muted, and middle values join the outline in the returned geometry.
    /// </summary>
    internal static Avalonia.Media.Geometry? PhotoPlaqueThicknessFigure(
        PhotoPlaquePanelMesh mesh,
        PhotoPlaqueModel m,
        bool backlight,
        out Avalonia.Media.Geometry? accent,
        out Avalonia.Media.Geometry? muted)
    {
        List<Vector2[]> edge = new List<Vector2[]>(), deep = new List<Vector2[]>(), shallow = new List<Vector2[]>();
        edge.Add(PlqRect(-m.Wp / 2.0, 0.0, -m.Wp / 2.0 + 0.01, 0.01));
        int fnx = mesh.Nx, fny = mesh.Ny;
        // An empty mesh uses zmin 0 and span 1. The span is floored at 1e-9, so a flat mesh gives
        // zv 0 (muted) rather than dividing by zero.
        double zmin = mesh.Z.Length == 0 ? 0.0 : mesh.Z.Min();
        double zspan = Math.Max((mesh.Z.Length == 0 ? 1.0 : mesh.Z.Max()) - zmin, 1e-9);
        // The step is the ceiling of N/48, which keeps about 48 cells per axis. For example, Nx
        // 100 gives step 3, so columns 0, 3, …, 99 make 34 cells.
        int step = Math.Max(1, (fnx + 47) / 48), stepy = Math.Max(1, (fny + 47) / 48);
        double pxw = m.Wi / Math.Max(1, fnx), pyh = m.Hi / Math.Max(1, fny);
        for (var row = 0; row < fny; row += stepy)
        {
            for (var col = 0; col < fnx; col += step)
            {
                double sum = 0.0;
                int cnt = 0;
                // The bounds are inclusive, so neighbouring cells share border samples. The
                // indexing assumes Z holds (Nx+1)×(Ny+1) heights in row-major order.
                for (var jj = row; jj <= Math.Min(fny, row + stepy); jj++)
                    for (var ii = col; ii <= Math.Min(fnx, col + step); ii++) { sum += mesh.Z[jj * (fnx + 1) + ii]; cnt++; }
                var zv = (sum / Math.Max(1, cnt) - zmin) / zspan;
                if (backlight) zv = 1.0 - zv;
                // Cells are placed from the image origin Ix0, Iy0, with one mesh step spanning
                // Wi/Nx by Hi/Ny. The last cell is clipped to Nx and Ny.
                var r = PlqRect(
                    m.Ix0 + col * pxw,
                    m.Iy0 + row * pyh,
                    m.Ix0 + Math.Min(fnx, col + step) * pxw,
                    m.Iy0 + Math.Min(fny, row + stepy) * pyh);
                (zv > 2.0 / 3.0 ? deep : zv < 1.0 / 3.0 ? shallow : edge).Add(r);
            }
        }
        var outlineV = m.OuterContour().Select(p => PlqV(p.X, p.Y)).ToArray();
        // The frame comes from the outline alone, so all three geometries share one coordinate
        // origin.
        var (frameMinX, frameMaxY) = PlqFrame([outlineV]);
        accent = FigureGeometry(deep, frameMinX, frameMaxY);
        muted = FigureGeometry(shallow, frameMinX, frameMaxY);
        return FigureGeometry([outlineV, ..edge], frameMinX, frameMaxY);
    }

    /// <summary>
    /// Converts progress t to a delta along the path's Lift, then reads the process state there.
    /// </summary>
    private static string PhotoPlaquePathStateAt(PhotoPlaquePathResult path, double t)
        => PhotoPlaqueProcess.At(path, PhotoPlaqueProcess.DeltaAtProgress(path.Lift, t)).St;

    /// <summary>
    /// Draws a timeline of 200 slots, each 0.5 wide with a 0.43 bar. Each slot samples three points
    /// and keeps the worst-ranked state. For example, ok, touch and poss give poss (rank 3), which
    /// becomes a tall warning bar. Unranked states draw a thin bar between 1.2 and 1.8.
    /// </summary>
    private void PhotoPlaquePathFigure(PhotoPlaquePathResult model, DeskPlateBlockViewModel block)
    {
        static int Rank(string key) => key switch
        {
            "hit" => 4,
            "poss" or "unk" => 3,
            "touch" or "ptouch" => 2,
            _ => 0,
        };
        var ok = new List<Vector2[]>();
        var hit = new List<Vector2[]>();
        var warn = new List<Vector2[]>();
        var touch = new List<Vector2[]>();
        var bad = new List<Vector2[]>();
        for (var k = 0; k < 200; k++)
        {
            var a = k * 0.5;
            var b = a + 0.43;
            var worst = "ok";
            foreach (var half in new[] { Stencil2DBridgeWidthStep, 0.5, 0.9 })
            {
                var st = PhotoPlaquePathStateAt(model, a + half * 0.5);
                if (Rank(st) > Rank(worst)) worst = st;
            }

            switch (Rank(worst))
            {
                case 4:
                    hit.Add(PlqRect(a, 0.0, b, 3.0));
                    break;
                case 3:
                    warn.Add(PlqRect(a, 0.0, b, 3.0));
                    break;
                case 2:
                    touch.Add(PlqRect(a, 0.0, b, 3.0));
                    break;
                default:
                    ok.Add(PlqRect(a, 1.2, b, 1.8));
                    break;
            }
        }
        // Every path action except the first and last adds a small marker below the axis,
        // half-width Stencil2DBridgeWidthStep, to the plain figure.
        foreach (var (_, at) in PhotoPlaquePathActions.Skip(1).SkipLast(1))
            ok.Add(PlqRect(at - Stencil2DBridgeWidthStep, -1.4, at + Stencil2DBridgeWidthStep, -0.5));
        // The playhead is a 0.3-wide bar at _plqProgress, drawn as the accent.
        bad.Add(PlqRect(_plqProgress - 0.15, -1.6, _plqProgress + 0.15, 3.6));
        // The frame is fixed to the full timeline range rather than the drawn content, so the
        // figure keeps the same scale between refreshes. A width of 102 gives a margin of 1.7.
        var (frameMinX, frameMaxY) = PlqFrame([PlqRect(-1.0, -1.6, 101.0, 3.6)]);
        block.Figure = FigureGeometry(ok.ToArray(), frameMinX, frameMaxY);
        block.FigureAccent = FigureGeometry(bad, frameMinX, frameMaxY);
        // Empty categories become null rather than empty geometry, and the muted layer is always
        // cleared here.
        block.FigureDanger = hit.Count > 0 ? FigureGeometry(hit, frameMinX, frameMaxY) : null;
        block.FigureWarning = warn.Count > 0 ? FigureGeometry(warn, frameMinX, frameMaxY) : null;
        block.FigureNotice = touch.Count > 0 ? FigureGeometry(touch, frameMinX, frameMaxY) : null;
        block.FigureMuted = null;
    }

    /// <summary>
    /// Rebuilds both resource maps. The built-in demo bytes are seeded first, then the instance's
    /// images with valid ids and non-empty bytes, and its fields with valid ids and non-null
    /// values. An instance image with the built-in id replaces the demo bytes; a null instance
    /// leaves only the demo image.
    /// </summary>
    private void LoadPhotoPlaqueResources(CadPartSetTemplateInstance? existing)
    {
        _plqImages.Clear();
        _plqFields.Clear();
        _plqImages["img-c942a3872c95703e"] = PhotoPlaqueBuiltIn.DemoBytes;
        var images = existing?.ImageSources;
        if (images is not null)
        {
            foreach (var (id, bytes) in images)
            {
                if (PhotoPlaqueParameterResolver.IsImageId(id) && bytes is not null && bytes.Length > 0)
                {
                    _plqImages[id] = bytes;
                }
            }
        }

        var fields = existing?.SignalFields;
        if (fields is not null)
        {
            foreach (var (id, field) in fields)
            {
                if (PhotoPlaqueParameterResolver.IsFieldId(id) && field is not null)
                {
                    _plqFields[id] = field;
                }
            }
        }
    }

    /// <summary>
    /// Unlike LoadPhotoPlaqueResources, this leaves no built-in image behind.
    /// </summary>
    private void ClearPhotoPlaqueResources()
    {
        _plqImages.Clear();
        _plqFields.Clear();
    }

    /// <summary>
    /// The source depends on whatever resources are currently loaded as well as on the values.
    /// </summary>
    private PhotoPlaqueSource PhotoPlaqueSourceFor(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        PhotoPlaqueGenerator.SourceFrom(values, _plqImages, _plqFields);

    private string PhotoPlaqueSourceKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var imageRef = PhotoPlaqueParameterResolver.ImageResource(values);
        var fieldId = PhotoPlaqueParameterResolver.FieldId(values);
        // Marks each id with "+" when it is loaded and "!" when it is not. For example, loaded
        // image "a" with missing field "f" gives "a+|f!", and no image and no field gives "-!|-".
        // The key therefore changes when a resource is loaded or dropped, even if the ids stay the
        // same.
        return (imageRef?.Id ?? "-") + (imageRef is not null && _plqImages.ContainsKey(imageRef.Id) ? "+" : "!")
            + "|" + (fieldId.Length == 0 ? "-" : fieldId + (_plqFields.ContainsKey(fieldId) ? "+" : "!"));
    }

    /// <summary>
    /// Compares only the source Kind of the committed instance and of the current values, not the
    /// resource contents.
    /// </summary>
    private bool PhotoPlaqueSameResources(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed) =>
        PhotoPlaqueInstanceSource(committed).Kind == PhotoPlaqueSourceFor(values).Kind;
}
