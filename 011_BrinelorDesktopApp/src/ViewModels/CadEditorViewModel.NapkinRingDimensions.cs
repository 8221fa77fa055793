/*
 * Builds the napkin-ring template's batch block for the settings panel, picks the part and banner
 * text that viewport dimensions refer to, and assembles the viewport dimension set for a
 * napkin-ring part set. The banner and draft-model logic read shared editor state: the edit
 * session, the last evaluation, the pending solve, the current result and the diagnostic tuple.
 * BuildNapkinRingDimensions maps the item into the world and takes a drawable draft or a cached
 * evaluation. It then adds view-specific notes or layer dimensions and optional reference shapes.
 * Every point passes through one chain: template frame origin, then the body matrix, then the
 * world mapping.
 */
using Avalonia.Controls;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;
using TorviNia.Geometry.Templates.HandStamp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FileDialogFileType = Avalonia.Platform.Storage.FilePickerFileType;
using FileDialogFilter = Avalonia.Platform.Storage.FilePickerFileTypes;
using OpenFileDialogOptions = Avalonia.Platform.Storage.FilePickerOpenOptions;
using SaveFileDialogOptions = Avalonia.Platform.Storage.FilePickerSaveOptions;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When this is set, its evaluation takes precedence over the last evaluation in both the
    /// banner and the draft model, and its presence alone turns an unusable result into a conflict
    /// banner.
    /// </summary>
    private (NapkinRingEvaluation Evaluation, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? _nkrDiagnostic;

    /// <summary>
    /// Rebuilds the batch block from scratch on every call, so actions, notices and lines never
    /// carry over from an earlier refresh.
    /// </summary>
    private void RefreshNapkinRingBatchBlock(TemplateSettingsViewModel vm)
    {
        var block = NkrBlock("batch");
        NkrClear(block, keepProgress: false);
        // The comparison with true also covers a missing batch, so pending is null unless a batch
        // exists and reports Pending.
        var pending = _nkrBatch?.Pending == true ? _nkrBatch : null;
        // The label switches between Open and Back, but the command and the key stay the Open ones
        // in both cases.
        block.Actions =
        [
            new DeskPlateAction(
                NkrT(pending == null ? "Design.NapkinRing.Batch.Open" : "Design.NapkinRing.Batch.Back"),
                new AsyncRelayCommand(OpenNapkinRingBatchAsync),
                "Design.NapkinRing.Batch.Open", "soft", "")
        ];
        block.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Batch.Rule"), "Design.NapkinRing.Batch.Rule")
        ];
        if (pending != null)
        {
            // The summary line appears only for a pending batch and shows row count, selected
            // count, list revision, and whether Status is "ready".
            block.Lines =
            [
                new DeskPlateLine(NkrT("Design.NapkinRing.Batch.Pending.Label"), NkrF(
                    "Design.NapkinRing.Batch.Pending.Value",
                    pending.Rows.Count, pending.SelectedRows.Count, pending.ListRev,
                    NkrT(pending.Status == "ready" ? "Design.NapkinRing.Batch.Pending.Generated" : "Design.NapkinRing.Batch.Pending.NotGenerated")), "Design.NapkinRing.Batch.Pending")
            ];
        }
        vm.SetBlock("batch", block);
        // Without a pending batch the status is cleared to an empty string instead of keeping an
        // old hint.
        vm.SetBlockStatus("batch", pending == null ? "" : NkrF("Design.NapkinRing.Batch.Pending.Hint", pending.Rows.Count));
        RevealNapkinRingBatchGroupOnce(vm, pending);
    }

    /// <summary>
    /// The public parameterless entry point forwards null to the overload that takes an argument.
    /// </summary>
    public Task OpenNapkinRingBatchAsync() => OpenNapkinRingBatchAsync(null);

    /// <summary>
    /// Returns false without side effects when there is no batch or no row has this rid. Otherwise
    /// it stores a focused copy of the batch, then shows the window, then asks it to focus the row.
    /// </summary>
    private bool LocateNapkinRingBatchRow(string rid)
    {
        var batch = _nkrBatch;
        if (batch == null || batch.Rows.All(r => r.Rid != rid))
        {
            return false;
        }
        SetNapkinRingBatch(batch.WithFocus(rid), null);
        NapkinRingBatchWindow.Show();
        NapkinRingBatchWindow.RequestFocus(rid);
        return true;
    }

    /// <summary>
    /// The list is always ordered with auto first, then tool, net, root, tex, ref and out. Only the
    /// auto label comes straight from UiTexts.
    /// </summary>
    private static ViewportDimensionGroupOption[] NapkinRingGroupsOfLanguage =>
        // 组列表按语言缓存，切换语言后重新取值。
        NapkinRingGroupCache.GetOrAdd(UiTexts.LanguageCode, _ =>
        [
            new ViewportDimensionGroupOption("auto", UiTexts["Template.Dim.Group.AutoShort"]),
            new ViewportDimensionGroupOption("tool", NkrT("Design.NapkinRing.Dim.Group.tool")),
            new ViewportDimensionGroupOption("net", NkrT("Design.NapkinRing.Dim.Group.net")),
            new ViewportDimensionGroupOption("root", NkrT("Design.NapkinRing.Dim.Group.root")),
            new ViewportDimensionGroupOption("tex", NkrT("Design.NapkinRing.Dim.Group.tex")),
            new ViewportDimensionGroupOption("ref", NkrT("Design.NapkinRing.Dim.Group.ref")),
            new ViewportDimensionGroupOption("out", NkrT("Design.NapkinRing.Dim.Group.out"))
        ]);

    /// <summary>
    /// Outside an edit session, the first selected id is the target only if its part set is a
    /// napkin-ring instance and every selected id is one of that instance's outputs. For example, a
    /// selection that includes an item from another part set yields null.
    /// </summary>
    private Guid? NapkinRingDimensionTargetOf()
    {
        // 编辑会话中以主体零件为目标，不论选择。
        if (_nkrEdit is not null)
        {
            // A session without a "body" entry gives no target.
            return _nkrItemIds.TryGetValue("body", out var itemId) ? itemId : null;
        }
        // 选择集须是一个完整的这类零件集。
        if (_selectedDesignItemIds.Length == 0)
        {
            return null;
        }
        var location = _session.FindPartSetByItem(_selectedDesignItemIds[0], true);
        if (location?.Instance.TemplateId != "kitchen-bath.napkin-ring" ||
            !_selectedDesignItemIds.All(id => location.Instance.Outputs.Any(o => o.ItemId == id)))
        {
            return null;
        }
        return _selectedDesignItemIds[0];
    }

    /// <summary>
    /// The checks run in a fixed priority, and the first match wins: no session, issue, pending
    /// solve, usable result, conflict, then state. Reordering them changes which message hides the
    /// others.
    /// </summary>
    private string? NapkinRingDimensionBannerOf()
    {
        if (_nkrEdit is not { } edit)
        {
            return null;
        }
        // 冲突优先：诊断结果优先于最近一次评价。
        var evaluation = _nkrDiagnostic?.Evaluation ?? _nkrLastEvaluation;
        var issue = NapkinRingViewportIssue(evaluation);
        if (issue is not null)
        {
            return NkrF("Design.NapkinRing.Dim.Banner.Issue", NapkinRingArgumentText(issue.Tag));
        }
        // 求解进行中。
        if (_nkrAwait != null)
        {
            return NkrT("Design.NapkinRing.Dim.Banner.Await");
        }
        if (edit.CanUseCurrentResult)
        {
            return null;
        }
        if (_nkrDiagnostic != null)
        {
            return NkrT("Design.NapkinRing.Dim.Banner.Conflict");
        }
        // Any state other than Building shows the committed version if there is one, otherwise a
        // preview note only when a result exists.
        if (edit.State != TorviNia.Core.Templates.TemplateEditState.Building)
        {
            if (edit.Committed is { } committed)
            {
                return NkrF("Design.NapkinRing.Dim.Banner.Committed", committed.ResultVersion);
            }
            return _nkrResult is not null ? NkrT("Design.NapkinRing.Dim.Banner.Preview") : null;
        }
        return NkrT("Design.NapkinRing.Dim.Banner.Building");
    }

    /// <summary>
    /// The diagnostic evaluation is used even outside a session. The last evaluation counts only
    /// during an edit and only when it is drawable.
    /// </summary>
    private NapkinRingEvaluation? NapkinRingDraftModel =>
        _nkrDiagnostic?.Evaluation ?? (_nkrEdit is not null && _nkrLastEvaluation is { Drawable: true } ? _nkrLastEvaluation : null);

    // 面板上当前显示的输入值。
    private IReadOnlyDictionary<string, TemplateParameterValue>? NapkinRingShownValues =>
        _nkrPanel is not null ? NapkinRingValues() : null;

    // 尚未求解时交给 warm 预热并返回 null。
    internal static ViewportDimensionSet? BuildNapkinRingDimensions(
        TorviNia.Core.Models.CadDocument document, Guid itemId, string group,
        bool assemblyView, string viewMode, int progress, int reference,
        TorviNia.Geometry.Templates.NapkinRing.NapkinRingDevice device,
        NapkinRingEvaluation? draft = null, Action<CadPartSetTemplateInstance>? warm = null,
        IReadOnlyDictionary<string, TemplateParameterValue>? shown = null, bool measures = true)
    {
        // Returns null when the item cannot be mapped to a napkin-ring instance or is hidden.
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "kitchen-bath.napkin-ring");
        if (map is null || !map.Item.IsVisible)
        {
            return null;
        }
        var instance = map.Instance;
        // A draft that is not drawable is ignored, and the saved instance inputs are looked up in
        // the cache for the given device.
        var evaluation = (draft is { Drawable: true }) ? draft : NapkinRingEvaluator.TryCached(NapkinRingSavedInputs(instance), device);
        if (evaluation is null)
        {
            // On a cache miss, the warm callback can start the evaluation, and the caller gets
            // null for now.
            warm?.Invoke(instance);
            return null;
        }
        // An evaluation that exists but has no drawable model, or a 2D view mode, returns null
        // without warming.
        if (evaluation is not { Drawable: true, Model: { } model } || IsNapkinRing2DView(viewMode))
        {
            return null;
        }
        var scaled = map.IsScaled;
        _ = model.Dims;
        _ = model.Chain;

        // The assembly view forces "whole", so the print, use and thread notes apply only to
        // single-part views.
        var view = assemblyView ? "whole" : viewMode;
        var placement = NapkinRingGenerator.TemplateFrame(model).Origin;
        var own = NapkinRingBodyMatrix(evaluation, view) ?? Matrix4x4.Identity;
        var items = new List<ViewportDimension>();
        var envelope = evaluation.EnvelopeSize;
        var eBox = evaluation.EnvelopeBox.GetValueOrDefault();
        // The offset is 8% of the largest envelope extent, clamped to 3..8. Extents 60, 40, 20
        // give 4.8; 120 gives 9.6, clamped to 8; 20 gives 1.6, raised to 3.
        var offset = Math.Clamp(Math.Max(envelope[0], Math.Max(envelope[1], envelope[2])) * 0.08, 3, 8);
        var defaultGroup = NkrT("Design.NapkinRing.Dim.Group.tool");
        if (measures)
        {
            // All notes sit at the envelope box's Z1 height, and each note leads diagonally by the
            // offset on every axis.
            var gz = eBox.Z1;
            if (view == "print")
            {
                defaultGroup = NkrT("Design.NapkinRing.Dim.Group.out");
                AddNote("print.body", (eBox.X1, eBox.Y1, gz), (eBox.X1 + offset, eBox.Y1 + offset, gz + offset), NkrF("Design.NapkinRing.Dim.OutputValue", NapkinRingPoseName(evaluation.Spec.Output.Pose), NkrT3(evaluation.OutputEnvelope())), null);
            }
            else if (view == "use")
            {
                defaultGroup = NapkinRingViewName("use");
                AddNote("use.pose", (0d, eBox.Y1, gz), (offset, eBox.Y1 + offset, gz + offset), NkrT("Design.NapkinRing.Dim.UseNote"), null);
            }
            else if (view == "thread")
            {
                defaultGroup = NkrT("Design.NapkinRing.Dim.Group.Now");
                var brief = NapkinRingBrief(evaluation, progress);
                var reading = string.IsNullOrEmpty(brief.Body) ? brief.Head : brief.Head + "\n" + brief.Body;
                // Progress is a percentage: 50 becomes pose fraction 0.5. Front falls back to 0
                // when there are no relations or no pose.
                var front = evaluation.Relations?.PoseOf(progress / 100.0)?.Front ?? 0;
                AddNote("path.reading", (0d, 0d, front), (offset, offset, front + offset), reading + NkrT("Design.NapkinRing.Dim.NowSuffix"), brief.Danger ? "locked" : null);
            }
            else
            {
                // For other views, the layer routine adds linear dimensions and notes through the
                // local helpers and decides the default group itself.
                defaultGroup = NapkinRingLayerDimensions(evaluation, model, group, offset, AddLinear, AddNote);
            }
        }
        var referenceShapes = new List<ViewportReference>();
        // A reference value of 1 draws the shapes as they are, and 2 highlights them. In
        // highlighted mode, shapes without their own tone lose their label and keep no tone. In
        // normal mode they get the "strong" tone.
        if (reference > 0)
        {
            var highlighted = reference == 2;
            // The values shown in the panel take precedence over the instance's stored parameters,
            // so the shapes follow unsaved edits.
            foreach (var shape in NapkinRingBundleShapes(evaluation, view, progress, shown ?? instance.Parameters))
            {
                var pts = shape.Points.Select(ToViewport).ToArray();
                var tag = shape.Label is null || (highlighted && shape.Tone is null)
                    ? null
                    : PlantLabelWrapLabel(shape.Label, 40);
                referenceShapes.Add(new ViewportReference(pts, shape.Closed, tag)
                {
                    Tone = shape.Tone ?? (highlighted ? null : "strong")
                });
            }
        }
        return new ViewportDimensionSet(
            itemId, group, defaultGroup, items, referenceShapes, null);

        // Chain points sit at the template frame's origin, go through the body's matrix for the
        // view, then through the world mapping.
        Vector3 ToViewport(CadVector3 p)
        {
            var local = TransformPoint(p.X + placement.X, p.Y + placement.Y, p.Z + placement.Z, own);
            return map.Point(local.X, local.Y, local.Z);
        }

        // The label shows the measured length; when scaled it adds the nominal value.
        void AddLinear(string id, string name, (double, double, double) a, (double, double, double) b, (double, double, double) offset, double nominal, int digits = 3)
        {
            var start = ToViewport(new CadVector3(a.Item1, a.Item2, a.Item3));
            var end = ToViewport(new CadVector3(b.Item1, b.Item2, b.Item3));
            var tip = ToViewport(new CadVector3(a.Item1 + offset.Item1, a.Item2 + offset.Item2, a.Item3 + offset.Item3));
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, tip - start,
                PlantLabelWrapLabel($"{name} {NapkinRingParameterResolver.R(Vector3.Distance(start, end), digits)} mm"
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", NapkinRingParameterResolver.R(nominal, digits)) : ""), 40), id));
        }

        // Notes reuse the Diameter kind with a zero offset vector, which draws a leader from the
        // anchor toward the second point.
        void AddNote(string id, (double, double, double) at, (double, double, double) toward, string text, string? tone = null)
            => items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, ToViewport(new CadVector3(at.Item1, at.Item2, at.Item3)),
                ToViewport(new CadVector3(toward.Item1, toward.Item2, toward.Item3)), Vector3.Zero, PlantLabelWrapLabel(text, 40), id) { Tone = tone });
    }

    /// <summary>
    /// Section and layout are the 2D modes, and no dimensions are built for them.
    /// </summary>
    private static bool IsNapkinRing2DView(string mode) => mode is "section" or "layout";
}
