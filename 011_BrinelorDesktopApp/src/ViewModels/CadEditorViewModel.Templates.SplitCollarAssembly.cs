/*
 * Split-collar hooks for the CAD editor view model: resetting and refreshing the split-collar view
 * state, the path-layer status and issue blocks, the record blocks, observation chips and lines,
 * region hit-testing, and the card lines for a frozen split-collar design item.
 * ResetSplitCollarView clears the shared _scl fields and the SplitCollarView overlay and bar. The
 * refresh methods then refill _sclBlockSource, _sclBlockNotice, _sclBlockStatus and
 * _sclBlockIssues from the chosen source evaluation. Most hooks forward to core helpers. The ref
 * parameters let a hook leave the caller's value untouched when it has nothing to add.
 */
using Avalonia.Input;
using Clipper2Lib;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.SplitCollar;
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private void ResetSplitCollarView()
    {
        // Returns to the whole view with progress at zero; later refreshes fill the block fields
        // again from an evaluation.
        _sclViewMode = "whole";
        _sclProgress = 0;
        _sclSection = "";
        _sclBlockSource = null;
        _sclBlockNotice = null;
        _sclBlockStatus = [];
        _sclBlockIssues = [];
        _sclObservedModel = null;
        // The overlay and bar are cleared together with the fields, so no drawing from the
        // previous state stays on the view.
        SplitCollarView.ClearOverlay();
        SplitCollarView.ClearBar();
    }

    private void NormalizeSplitCollarView()
    {
        RefreshSplitCollarObservationCore();
        SchedulePreviewRefresh(true);
    }

    private void RefreshSplitCollarObservation() => RefreshSplitCollarObservationCore();

    private void RefreshSplitCollarViewBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SplitCollarEvaluation? current,
        bool pending,
        SplitCollarEvaluation? source,
        CadPartSetTemplateInstance? shown)
    {
        // Blocks are built from source, which can differ from current; the notice weighs current,
        // pending, source and shown under the "path" key.
        _sclBlockSource = source;
        _sclBlockNotice = SplitCollarSourceNotice(current, pending, source, shown, "path");
        var status = new List<DeskPlateLine>();
        var report = source?.Status;
        if (report is not null)
        {
            // Only layer P is reported here, and only when its class text is non-empty; a null
            // report or an empty class leaves status empty.
            var cls = report.Of("P");
            if (!string.IsNullOrEmpty(cls))
                status.Add(new DeskPlateLine(
                    SplitCollarLayerName("P"),
                    SplitCollarStatusText(report, "P"),
                    "Design.SplitCollar.Path.Layer")
                { WrapLabel = true });
        }

        _sclBlockStatus = status;
        var notices = new List<DeskPlateNotice>();
        // At most four P-layer issues become notices, in source order: errors map to Danger,
        // warnings to Warning and anything else to Info. A null source leaves the list empty.
        if (source is not null)
            foreach (var issue in source.Issues.Where(i => i.Layer is "P").Take(4))
                notices.Add(new DeskPlateNotice(
                    issue.IsError ? PpNoticeKind.Danger : issue.IsWarning ? PpNoticeKind.Warning : PpNoticeKind.Info,
                    SplitCollarIssueText(issue),
                    "Design.SplitCollar.Path.Issue." + issue.Code));
        _sclBlockIssues = notices;
        // The process block is refreshed from the same source after the path fields are set.
        RefreshSplitCollarProcessBlock(vm, source);
    }

    private void AddSplitCollarObservationChips(CadPartSetTemplateInstance instance, List<DeskPlateChip> chips)
    {
        chips.AddRange(SplitCollarCardChips(instance));
    }

    private void AddSplitCollarItemObservationLines(CadPartSetTemplateInstance instance, List<DeskPlateLine> lines)
    {
        lines.AddRange(SplitCollarCardLines(instance));
    }

    private void SplitCollarRegionAtHook(
        Guid objectId,
        Brinelor.Desktop.Workspace.WorkspacePoint3 hit,
        ref string? region)
    {
        // region is overwritten only when the core returns a name found in SplitCollarRegions; a
        // null or unknown name keeps the caller's value.
        var observed = SplitCollarRegionAtCore(objectId, hit);
        if (observed is not null && SplitCollarRegions.Contains(observed))
            region = observed;
    }

    private void RefreshSplitCollarRecordBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SplitCollarEvaluation? current,
        bool pending,
        SplitCollarEvaluation? source,
        CadPartSetTemplateInstance? shown)
    {
        // The record base is set up first; then each kind in RecordKinds has its block refreshed,
        // in the order the definition lists them.
        SplitCollarRecordBase();
        foreach (var kind in SplitCollarTemplateDefinition.RecordKinds)
            RefreshSplitCollarRecordBlock(vm, values, source, current, pending, shown, kind);
    }

    private void ReviseSplitCollarRecordContent(string field) => ReviseSplitCollarRecordContentCore(field);

    private void ForgetSplitCollarRecordSession() => _sclRecordBase = null;

    private void SplitCollarLastOutputHook(CadPartSetTemplateInstance instance, Guid itemId, ref string? text)
    {
        // text is replaced only when a last-output text exists for this instance and item; the
        // structure is resolved from the instance parameters.
        var shown = SplitCollarLastOutputText(instance.InstanceId, itemId, SplitCollarParameterResolver.Structure(instance.Parameters));
        if (shown is not null) text = shown;
    }

    private void AddSplitCollarFrozenCardLines(
        CadDocument document,
        CadDesignItem item,
        List<DeskPlateLine> lines,
        List<DeskPlateNotice> notices)
    {
        // Items not frozen from the split-collar template get no extra lines.
        if (item.FrozenTemplate?.TemplateId != "engineering-parts.split-collar") return;
        var scope = SplitCollarFrozenScopeOf(document, item);
        lines.Add(new DeskPlateLine(
            SclT("Design.SplitCollar.Frozen.Scope"),
            SplitCollarFrozenScopeText(scope),
            "Design.SplitCollar.Frozen.SourceScope") { WrapLabel = true });
        // The parts line appears only when the scope lists at least one part; names are joined
        // with the localized list separator.
        if (scope.Scope.Parts.Count > 0)
            lines.Add(new DeskPlateLine(
                SclT("Design.SplitCollar.Frozen.Parts"),
                string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"), scope.Scope.PartNames.Select(SplitCollarArgumentText)),
                "Design.SplitCollar.Frozen.SourceParts") { WrapLabel = true });
        lines.Add(new DeskPlateLine(
            SclT("Design.SplitCollar.Frozen.Basis"),
            SplitCollarArgumentText(SplitCollarSourceScopeResult.Basis),
            "Design.SplitCollar.Frozen.SourceBasis") { WrapLabel = true });
        // A passing size policy shows the fixed policy description; a failing one shows its reason
        // instead.
        lines.Add(new DeskPlateLine(
            SclT("Design.SplitCollar.Frozen.Policy"),
            scope.Policy.Ok
                ? SplitCollarArgumentText("E/J 产品尺寸策略 EJ-100 v1：成品（含另备紧固件外伸与显式计入成品的轴）、每个打印成员、本次实际输出姿态的单件包络各轴 0＜extent≤100 mm（硬上限；数值比较容差 1e-9 mm，与制造余量分开）")
                : SplitCollarArgumentText(scope.Policy.Why),
            "Design.SplitCollar.Frozen.SizePolicy") { WrapLabel = true });
        var edit = SplitCollarEditTransformOf(document, item.Id, item.FrozenTemplate.Role);
        // Shows the pose name and direction when the edit transform is supported, otherwise the
        // reason it is not.
        var poseNote = edit.Supported
            ? SclF(
                "Design.SplitCollar.Frozen.EditPoseValue",
                SplitCollarArgumentText(edit.PoseName),
                SplitCollarArgumentText(SplitCollarTemplateDefinition.DirectionName(edit.Direction)))
            : SclF("Design.SplitCollar.Output.PoseUnsupported", SplitCollarArgumentText(edit.Why));
        lines.Add(new DeskPlateLine(
            SclT("Design.SplitCollar.Frozen.EditPose"),
            poseNote,
            "Design.SplitCollar.Frozen.EditPose") { WrapLabel = true });
        // A failing scope adds one Danger notice: the scope reason when the policy passed, the
        // policy reason when the policy failed.
        if (!scope.Ok)
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Danger,
                scope.Policy.Ok ? SplitCollarArgumentText(scope.Scope.Why) : SplitCollarArgumentText(scope.Policy.Why),
                "Design.SplitCollar.Frozen.SourceScopeNotice"));
        var digest = scope.Scope.Digest;
        // Only the first 12 characters of the digest are shown; a null digest or one shorter than
        // 12 adds no line, e.g. a 40-character digest shows its leading 12.
        if (digest is not null && digest.Length >= 12)
            lines.Add(new DeskPlateLine(
                SclT("Design.SplitCollar.Frozen.Digest"),
                digest[..12],
                "Design.SplitCollar.Frozen.SourceDigest") { WrapLabel = true });
    }

    /// <summary>
    /// True only when a migration is recorded and both its instance id and token match; no record
    /// gives false.
    /// </summary>
    private bool SplitCollarMigrationInFlight(Guid instance, string token)
        => _sclMigrationInFlight is { } f && f.InstanceId == instance && f.Token == token;
}
