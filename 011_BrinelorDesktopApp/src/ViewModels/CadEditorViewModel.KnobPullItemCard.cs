/*
 * Builds the knob-pull suite's item card and output note, runs its copy, detach and delete
 * actions, and turns reference prisms into 3D outline lines. The card and the note read the
 * evaluated model only from KnobPullParameterResolver's cache. When it is missing they leave out
 * the model-based parts and start a warm-up. WarmKnobPullAsync evaluates on a worker thread, then
 * refreshes the dimensions, the card and, if an edit is open, the preview and panel. Every suite
 * action first passes EnsureKnobPullReadyAsync, which may revert or close an edit session that
 * cannot output. KpPrismLines maps 2D profiles into 3D through KpPoint, drawing either the whole
 * prism or only its section by a cut plane.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Key of a pending warm-up. It is cleared only by the warm-up that carries the same key, so a
    /// warm-up that finishes late never clears a newer key.
    /// </summary>
    private string? _kplWarmKey;

    /// <summary>
    /// Fills the model cache off the UI thread, then refreshes the views that showed placeholders
    /// while the model was missing. It returns no result; callers see the outcome through
    /// TryCached.
    /// </summary>
    private async Task WarmKnobPullAsync(
        Dictionary<string, TemplateParameterValue> parameters, string key)
    {
        // Only InvalidOperationException, InvalidDataException and ArgumentException from
        // evaluation are ignored. Any other exception escapes the task before the refreshes below
        // run.
        try
        {
            // Task.Run keeps the evaluation off the caller's thread. After the await, the
            // refreshes continue on the captured synchronization context.
            await Task.Run(() => KnobPullParameterResolver.EvaluateCached(parameters));
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // 这里只是预热缓存，失败不需要另行汇报。
        }
        if (_kplWarmKey == key) _kplWarmKey = null;
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // The preview is rebuilt only while a knob-pull edit session is open.
        if (_kplEdit is not null) SchedulePreviewRefresh(true);
        // The panel is refreshed only when the cache now yields a model, so a failed evaluation
        // leaves the panel as it was.
        if (_kplEdit is not null && KnobPullParameterResolver.TryCached(parameters) is not null)
            RefreshKnobPullPanel();
    }

    /// <summary>
    /// Places profile point q at axial coordinate a. For axis 'y' the profile lies in X/Z, so
    /// q=(2,3), a=5 gives (2,5,3). Any other axis puts the profile in X/Y, so the same inputs give
    /// (2,3,5).
    /// </summary>
    private static TorviNia.Core.Models.CadVector3 KpPoint(
        char axis, TorviNia.Core.Models.CadVector2 q, double a) => axis == 'y'
        ? new TorviNia.Core.Models.CadVector3(q.X, a, q.Y)
        : new TorviNia.Core.Models.CadVector3(q.X, q.Y, a);

    /// <summary>棱柱棱线；断面把闭合截口分拆成构造保证闭合的矩形。</summary>
    private static IEnumerable<(TorviNia.Core.Models.CadVector3[] Points, bool Closed,
        string? Label, string Tone, bool SegmentAccents)> KpPrismLines(
        KnobPullPrism prism, TorviNia.Core.Templates.KnobPullSectionPlane? cut)
    {
        IReadOnlyList<TorviNia.Core.Models.CadVector2> profile = prism.Profile;
        // A profile of fewer than two points produces no lines at all.
        if (profile.Count < 2) yield break;
        if (cut is null)
        {
            // Without a cut, the prism is drawn as closed end outlines at A0 and A1. Only the A0
            // outline carries the label.
            yield return (profile.Select(q => KpPoint(prism.Axis, q, prism.A0)).ToArray(),
                true, prism.Label, prism.Tone, false);
            yield return (profile.Select(q => KpPoint(prism.Axis, q, prism.A1)).ToArray(),
                true, null, prism.Tone, false);
            // Four axial edges join the ends at profile indices i*Count/4. Count 8 picks 0, 2, 4
            // and 6. Count 6 picks 0, 1, 3 and 4. Count 2 picks 0, 0, 1 and 1, which draws each
            // edge twice.
            for (int i = 0; i < 4; i++)
            {
                TorviNia.Core.Models.CadVector2 q = profile[(i * profile.Count) / 4];
                yield return (new[] { KpPoint(prism.Axis, q, prism.A0), KpPoint(prism.Axis, q, prism.A1) },
                    false, null, prism.Tone, true);
            }
            yield break;
        }

        TorviNia.Core.Models.CadVector3 n = cut.Normal;
        double axisComponent = prism.Axis == 'y' ? n.Y : n.Z;
        // When the normal lies almost along the prism axis, the plane crosses the prism as one
        // profile-shaped outline. This case needs |axis component| > 0.99.
        if (Math.Abs(axisComponent) > 0.99)  // 截面垂直芯轴
        {
            // Solves component·a = D for the axial position. Normal (0,0,1) with D=4 gives a=4.
            // Normal (0,0,-1) with D=-4 also gives 4.
            double a = cut.D / axisComponent;
            // The outline is drawn only when a lies between A0 and A1, widened by the tolerance at
            // both ends. A plane beyond the prism yields nothing.
            if (a >= Math.Min(prism.A0, prism.A1) - SplitCollarAxisRotationTolerance
                && a <= Math.Max(prism.A0, prism.A1) + SplitCollarAxisRotationTolerance)
                yield return (profile.Select(q => KpPoint(prism.Axis, q, a)).ToArray(),
                    true, prism.Label, prism.Tone, false);
            yield break;
        }

        // Otherwise the normal's axial part is dropped. The plane becomes the line nu·x + nv·y = d
        // in the profile plane, extruded from A0 to A1.
        double nu = n.X;
        double nv = prism.Axis == 'y' ? n.Z : n.Y;
        double normalLength = Math.Sqrt(nu * nu + nv * nv);
        // A normal with almost no in-plane part has no line to intersect, so nothing is drawn.
        if (normalLength < SplitCollarAxisRotationTolerance) yield break;
        nu /= normalLength;
        nv /= normalLength;
        double d = cut.D / normalLength;
        // (tu, tv) is the line's direction, so each crossing is stored as one number t along the
        // line.
        double tu = -nv;
        double tv = nu;
        var ts = new List<double>();
        for (int i = 0; i < profile.Count; i++)
        {
            TorviNia.Core.Models.CadVector2 p = profile[i];
            TorviNia.Core.Models.CadVector2 q = profile[(i + 1) % profile.Count];
            // sp and sq are the signed distances of the edge's ends from the line. The edge from
            // the last point back to the first is included through the modulo.
            double sp = nu * p.X + nv * p.Y - d;
            double sq = nu * q.X + nv * q.Y - d;
            // An edge with both ends on the same side is skipped. So is an edge with equal
            // distances at both ends, which also covers an edge lying on the line.
            if (sp * sq > 0.0 || Math.Abs(sp - sq) < 1e-12) continue;
            // k interpolates the crossing point along the edge. For square (0,0),(2,0),(2,2),(0,2)
            // with normal (1,0,0) and D=1, edge (0,0)→(2,0) has sp=-1 and sq=1. That gives k=0.5,
            // point (1,0) and t=0.
            double k = sp / (sp - sq);
            double x = p.X + (q.X - p.X) * k;
            double y = p.Y + (q.Y - p.Y) * k;
            ts.Add(x * tu + y * tv);
        }
        ts.Sort();
        // Sorted crossings are paired as entry and exit, so each pair spans a chord inside the
        // profile. With an odd count, the last crossing is left unpaired.
        for (int i = 0; i + 1 < ts.Count; i += 2)
        {
            // d·n + t·tangent maps t back onto the line. In the square example, t=0 and t=2 give
            // chord (1,0)–(1,2). The rectangle then runs from z=A0 to z=A1.
            var a0 = new TorviNia.Core.Models.CadVector2(d * nu + ts[i] * tu, d * nv + ts[i] * tv);
            var a1 = new TorviNia.Core.Models.CadVector2(d * nu + ts[i + 1] * tu, d * nv + ts[i + 1] * tv);
            yield return (new[]
            {
                KpPoint(prism.Axis, a0, prism.A0), KpPoint(prism.Axis, a1, prism.A0),
                KpPoint(prism.Axis, a1, prism.A1), KpPoint(prism.Axis, a0, prism.A1)
            }, true, i == 0 ? prism.Label : null, prism.Tone, false);
        }
    }

    /// <summary>显示模式下按进度给出的参考包络线。</summary>
    internal static IEnumerable<(TorviNia.Core.Models.CadVector3[] Points, bool Closed,
        string? Label, string Tone, bool SegmentAccents)> KnobPullReferences(
        KnobPullModel model, string viewMode, int progress,
        TorviNia.Core.Templates.KnobPullSectionPlane? cut = null)
        // The reference prisms of the view mode at the progress (board, holes, nut, screw, tool,
        // obstacles, finger, free space), built by CadEditorViewModel.KnobPullBoxLines.cs KpContextLines.
        => KpContextLines(viewMode, model, progress, cut)
            .Select(line => (line.Pts, line.Aux, line.Ref, line.Overlay!, line.Surface));

    /// <summary>
    /// Builds the selected output's card. Locked state, source, role, optional hardware and board
    /// lines, summary lines and actions all come from the instance and the session.
    /// </summary>
    private DeskPlateItemCardViewModel KnobPullItemCard(
        TorviNia.Core.Models.CadDesignItem item, TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        // A session block reason locks the card. It becomes the warning notice and the disabled
        // reason of the edit button.
        string? locked = _session.GetPartSetBlockReason(instance.InstanceId) is { } blockReason
            ? PartSetBlockText(blockReason, "B-LOCKED-MEMBER")
            : null;
        // Single throws unless exactly one output of the instance has this item id.
        TorviNia.Core.Templates.CadPartSetTemplateOutput output = instance.Outputs.Single(o => o.ItemId == item.Id);
        string style = KnobPullStyleOf(instance);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                CadTexts.Format("KnobPull.Card.SourceValue", KnobPullDetail(instance)),
                "Design.KnobPull.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format("KnobPull.Card.RoleValue", item.Id.ToString("N")[..8],
                    KnobPullRoleName(style), output.Revision ?? 1), "Design.KnobPull.Card.Role")
        };
        KnobPullModel? model = KnobPullParameterResolver.TryCached(instance.Parameters);
        // Hardware and board lines appear only once the model is cached. Until then a warm-up is
        // requested and the card shows the rest.
        if (model is null) WarmKnobPull(instance.Parameters);
        else
        {
            // Full hardware values need HardwareUse plus both a screw and a nut. Otherwise only
            // the hardware source is shown, with the off text.
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Card.Hardware"],
                model.HardwareUse && model.Screw is { } screw && model.Nut is { } nut
                    ? CadTexts.Format("KnobPull.Card.HardwareValue",
                        KnobPullChoiceName("h.src", model.HardwareSource),
                        KpMm(screw.D), KpMm(screw.L), KpMm(nut.Sf), KpMm(nut.M), model.Positions.Count)
                    : CadTexts.Format("KnobPull.Card.HardwareOff",
                        KnobPullChoiceName("h.src", model.HardwareSource)), "Design.KnobPull.Card.Hardware"));
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Card.Board"],
                model.BoardUse && model.Board is { } board
                    ? CadTexts.Format("KnobPull.Card.BoardValue",
                        KnobPullChoiceName("b.src", model.BoardSource), KpMm(board.T), KpMm(board.Dh))
                    : CadTexts.Format("KnobPull.Card.BoardOff",
                        KnobPullChoiceName("b.src", model.BoardSource)), "Design.KnobPull.Card.Board"));
        }
        lines.AddRange(KnobPullSummaryLines(instance));
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
            item.Id.ToString("N")[..8], "Design.KnobPull.Card.ItemId"));
        // The edit command exists only when the suite is not locked and no template settings are
        // open. In every other case the button has no command and shows the locked text or "finish
        // session first".
        bool nonEditable = locked is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (locked is not null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, locked, "Design.KnobPull.Card.Blocked"));
        // The output command exists only when CanModifyFormalDocument is true.
        var actions = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                nonEditable ? new AsyncRelayCommand(() => EditKnobPullAsync(instance)) : null,
                "Design.KnobPull.Card.EditTemplate", "soft",
                locked ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["KnobPull.Card.Output"],
                CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null,
                "Output.Pick.All", "soft"),
        };
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("KnobPull.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = instance.Outputs.Select(o => new DeskPlateChip(KnobPullRoleName(style),
                "v" + (o.Revision ?? 1).ToString(), "Design.KnobPull.Card.Member." + o.Role,
                null, o.ItemId == item.Id)).ToArray(),
            Notices = notices,
            PrimaryActions = actions,
            SuiteActions =
            [
                new DeskPlateAction(CadTexts["KnobPull.Card.Copy"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(
                        () => RunKnobPullActionAsync("copy", instance, item.Id)) : null,
                    "Design.KnobPull.Card.Copy", "ghost"),
                new DeskPlateAction(CadTexts["DeskPlate.Card.Detach"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(
                        () => RunKnobPullActionAsync("detach", instance, item.Id)) : null,
                    "Design.KnobPull.Card.Detach", "ghost"),
                new DeskPlateAction(CadTexts["KnobPull.Card.Delete"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(
                        () => RunKnobPullActionAsync("delete", instance, item.Id)) : null,
                    "Design.KnobPull.Card.Delete", "danger"),
            ],
        };
    }

    /// <summary>
    /// Returns true when no edit session is open for this instance or the session can already
    /// output. Otherwise it asks the user to continue or revert.
    /// </summary>
    private async Task<bool> EnsureKnobPullReadyAsync(Guid instanceId, string action)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? active = _kplEdit;
        if (active is null || active.InstanceId != instanceId || active.CanOutput) return true;
        string button = active.Committed is null
            ? CadTexts["Template.Host.DiscardPreview"]
            : CadTexts.Format("DoorSign.Card.RevertAndContinue", active.Committed.ResultVersion);
        // Any answer other than "revert", including dismissing the dialog, stops the action.
        if (await DeskPlateDialog.AskAsync(CadTexts["KnobPull.Card.NotReadyTitle"],
            CadTexts.Format("KnobPull.Card.NotReadyBody", action),
            "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", button, "danger")]) != "revert")
            return false;
        // With nothing committed, reverting means discarding the preview. The editor closes and
        // the action still stops.
        if (active.Committed is null) { CloseKnobPull(); return false; }
        RevertKnobPullToCommitted();
        // After reverting, the action goes ahead only if the session can now output. If the editor
        // is gone, it goes ahead.
        return _kplEdit?.CanOutput ?? true;
    }

    private async Task RunKnobPullActionAsync(
        string action, TorviNia.Core.Templates.CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The prompt wording follows the action. Any action other than delete or detach uses
            // the copy text.
            if (!await EnsureKnobPullReadyAsync(instance.InstanceId,
                CadTexts[action switch { "delete" => "KnobPull.Card.Action.Delete",
                    "detach" => "Template.Card.DetachConfirm", _ => "DeskPlate.Card.Action.Copy" }]))
                return;
            // The instance is read again from the session, because the dialog or a revert may have
            // replaced it. It falls back to the passed instance if the suite is no longer found.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance
                ?? instance;
            switch (action)
            {
                case "copy":
                    TorviNia.Core.Templates.CadPartSetTemplateInstance copy = await _session.CopyPartSetAsync(
                        instance.InstanceId, _session.NextPartSetName(
                            CadTexts["Template.DefaultName.KnobPull"]));
                    // The copy's first output is selected, so the new suite becomes the focus.
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("KnobPull.Card.Copied", copy.SuiteName));
                    break;
                case "detach":
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                        CadTexts.Format("KnobPull.Card.DetachBody", instance.SuiteName),
                        "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                        return;
                    // The open editor is closed before detaching, so it is not left editing a
                    // suite the session no longer holds.
                    if (_kplEdit?.InstanceId == instance.InstanceId) CloseKnobPull();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["KnobPull.Card.DeleteTitle"],
                        CadTexts.Format("KnobPull.Card.DeleteBody", instance.SuiteName),
                        "suite", CadTexts["KnobPull.Card.Delete"], []) != "suite") return;
                    // The same close happens before deleting.
                    if (_kplEdit?.InstanceId == instance.InstanceId) CloseKnobPull();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("KnobPull.Card.Deleted"));
                    break;
            }
            // Reached only when an action completed. A declined confirmation returns earlier and
            // skips these refreshes.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // InvalidOperationException, InvalidDataException and ArgumentException from any step,
            // including the session calls, become a status message instead of escaping.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)));
        }
    }

    /// <summary>
    /// 删除实体时拦截拉手件组成员：所涉件组经确认后整套删除。
    /// </summary>
    private async Task<bool> InterceptKnobPullMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Collects the distinct knob-pull suites that own any of the items. A suite with several
        // selected members is asked about only once.
        TorviNia.Core.Templates.CadPartSetTemplateInstance[] suites = [.. itemIds
            .Select(id => _session.FindPartSetByItem(id, false)?.Instance)
            .OfType<TorviNia.Core.Templates.CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "home-hardware.furniture-knob-pull")
            .DistinctBy(i => i.InstanceId)];
        // False tells the caller no knob-pull suite is involved. Any found suite makes the method
        // return true, even when every deletion is declined.
        if (suites.Length == 0) return false;
        foreach (TorviNia.Core.Templates.CadPartSetTemplateInstance suite in suites)
        {
            // A suite that cannot be made ready stops the whole loop. The method returns true
            // without running the refreshes below.
            if (!await EnsureKnobPullReadyAsync(suite.InstanceId,
                CadTexts["KnobPull.Card.Action.Delete"])) return true;
            if (await DeskPlateDialog.AskAsync(CadTexts["KnobPull.Card.DeleteTitle"],
                CadTexts.Format("KnobPull.Card.DeleteBody", suite.SuiteName),
                "suite", CadTexts["KnobPull.Card.Delete"], []) != "suite") continue;
            try
            {
                if (_kplEdit?.InstanceId == suite.InstanceId) CloseKnobPull();
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("KnobPull.Card.Deleted"));
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or InvalidDataException)
            {
                // InvalidOperationException and InvalidDataException from closing or deleting are
                // shown as status, and the loop moves on to the next suite.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)));
            }
        }
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    internal string? KnobPullOutputNote(TorviNia.Core.Models.CadDocument document, Guid itemId)
    {
        // The suite is found in the given document through LocatePartSets, not in the editor
        // session.
        TorviNia.Core.Templates.CadPartSetTemplateInstance? instance =
            Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document).FirstOrDefault(x
                => x.Instance.TemplateId == "home-hardware.furniture-knob-pull"
                    && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (instance is null) return null;
        // First cannot fail here, because the lookup already required an output with this item id.
        TorviNia.Core.Templates.CadPartSetTemplateOutput output = instance.Outputs.First(o => o.ItemId == itemId);
        // Uses the first 8 characters of the geometry fingerprint when it has at least 8.
        // Otherwise it uses the mesh fingerprint, cut to at most 8, so "abc" stays "abc".
        string fp = output.GeometryFingerprint is { Length: >= 8 } g
            ? g[..8] : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        string style = KnobPullStyleOf(instance);
        // Style S03 notes two spares and every other style notes one. The "h.wu" parameter picks
        // the washer wording.
        int spares = style == "S03" ? 2 : 1;
        bool washer = KnobPullParameterResolver.B(instance.Parameters, "h.wu");
        string spare = CadTexts.Format(washer ? "KnobPull.Output.SparesWasher" : "KnobPull.Output.Spares", spares);
        KnobPullModel? model = KnobPullParameterResolver.TryCached(instance.Parameters);
        if (model is null) WarmKnobPull(instance.Parameters);
        // A missing model shows the pending-evidence text while the warm-up requested above runs.
        KnobPullEvidence? evidence = model?.Evidence;
        return CadTexts.Format("KnobPull.Output.Member",
            KnobPullRoleName(style), output.Revision ?? 1, fp, CadTexts["KnobPull.Output.Mount"],
            KnobPullPoseText(instance, output), spare,
            evidence is null ? CadTexts["KnobPull.Output.EvidencePending"] : KnobPullEvidenceText(evidence, true));
    }

    /// <summary>
    /// Creates a block lazily on first request and reuses it after that. The block id is the given
    /// id prefixed with "kpl.".
    /// </summary>
    private DeskPlateBlockViewModel KplBlock(string id)
        => _kplBlocks.TryGetValue(id, out DeskPlateBlockViewModel? block)
            ? block : _kplBlocks[id] = new DeskPlateBlockViewModel("kpl." + id);

    /// <summary>
    /// Empties every content field of a block, including its figure and captions, so it can be
    /// refilled from nothing.
    /// </summary>
    private static void KplClear(DeskPlateBlockViewModel block)
    {
        block.Lines = [];
        block.Chips = [];
        block.Actions = [];
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Statuses = [];
        block.Notices = [];
    }

    /// <summary>件组来源摘要：样式、成员数与结果版本。</summary>
    internal static string KnobPullDetail(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
        => UiTexts.Format("KnobPull.Card.Detail", KnobPullChoiceName("style", KnobPullStyleOf(instance)),
            instance.Outputs.Count, instance.ResultVersion);

    /// <summary>
    /// 打印姿态的译文键；板面与侧面姿态按样式区分。
    /// </summary>
    internal static string KnobPullOutputPoseKey(
        TorviNia.Core.Templates.CadPartSetTemplateInstance instance,
        TorviNia.Core.Templates.CadPartSetTemplateOutput output)
    {
        // Only style S03 uses the pull wording for board and side poses. A null or unknown pose
        // falls back to the front key.
        bool pull = KnobPullStyleOf(instance) == "S03";
        return output.PrintPose switch
        {
            "top-down" => "KnobPull.Pose.Top",
            "board-down" => pull ? "KnobPull.Pose.BoardPull" : "KnobPull.Pose.BoardKnob",
            "side-down" => pull ? "KnobPull.Pose.SidePull" : "KnobPull.Pose.SideKnob",
            _ => "KnobPull.Pose.Front"
        };
    }

    private string KnobPullPoseText(
        TorviNia.Core.Templates.CadPartSetTemplateInstance instance,
        TorviNia.Core.Templates.CadPartSetTemplateOutput output)
    {
        // A missing pose counts as "front-down" in the measurement key. Role "knob" then reads
        // "knob.overhang.front-down".
        string pose = output.PrintPose ?? "front-down";
        double measured = instance.Measurements.GetValueOrDefault(
            $"{output.Role}.overhang.{pose}");
        // A missing measurement reads as 0. Any value below 5.0 gets the minor text. A value such
        // as 12.3 gets the area text with R(12.3, 0).
        return CadTexts[KnobPullOutputPoseKey(instance, output)]
            + (measured < 5.0
                ? CadTexts["KnobPull.Pose.Minor"]
                : CadTexts.Format("KnobPull.Pose.Area",
                    KnobPullParameterResolver.R(measured, 0)));
    }
}
