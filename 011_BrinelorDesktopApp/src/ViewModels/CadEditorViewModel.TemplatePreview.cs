/*
 * Handles the CAD editor's commit points for transform gestures, the reset to an empty design, and
 * the apply and discard of template previews. Gizmo commit and cancel first go to an active item
 * gesture, then to the assembly editor, and only then finish the plain gizmo drag. When that
 * drag's commit is cancelled, the preview is put back to the snapshot taken when the drag began.
 * Apply and discard each walk the per-template edit fields in one fixed order, act on the first
 * open host, and refresh the preview. Only when no host is open do they fall through to the
 * session's generic template proposal. A new design runs every replacement check before the
 * session is reset, and adding a shape resolves its kind to a catalog definition before the create
 * operation is previewed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;
using TorviNia.AiClient;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CAD 编辑器及其外层启动、连续动作和模型/清单导入。
/// 模板详情、参数、结果、工牌和对象树入口保持在 WorkspaceRuntime。
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Size of the union box over all members' transform bounds: on each axis, the largest maximum
    /// minus the smallest minimum. For example, members spanning X 0..10 and 5..20 give an X size
    /// of 20. Max throws on an empty list, so callers must pass at least one member.
    /// </summary>
    private static CadVector3 CalculateSelectionSize(IReadOnlyList<CadObject> members) =>
        new(members.Max(item => item.Transform.MaximumX) - members.Min(item => item.Transform.MinimumX), members.Max(item => item.Transform.MaximumY) - members.Min(item => item.Transform.MinimumY), members.Max(item => item.Transform.MaximumZ) - members.Min(item => item.Transform.MinimumZ));

    /// <summary>
    /// Any value outside X, Y and Z throws ArgumentOutOfRangeException.
    /// </summary>
    private static double GetAxisSize(CadVector3 size, TransformAxis axis) => axis switch
    {
        TransformAxis.X => size.X,
        TransformAxis.Y => size.Y,
        TransformAxis.Z => size.Z,
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null)
    };

    /// <summary>
    /// 变换手柄或快捷轴径拖动结束后的统一提交点。
    /// 手柄和饼菜单可传入已绑定同一 CancellationToken 的刷新取消信号；
    /// 该取消由 CadViewportHost 快照后的初始同步排空路径发出，不通过捕获异常兜底。
    /// CancellationToken 可被调用方保留并继续发出取消信号。
    /// </summary>
    public async Task CommitGizmoTransformAsync(CancellationToken cancellationToken = default)
    {
        // An item gesture goes first, then the assembly editor, and only then the plain gizmo.
        // CancelGizmoTransform keeps the same order, so commit and cancel always reach the same
        // gesture.
        if (_itemGestureSource is not null) { await CommitItemGestureAsync(cancellationToken); return; }
        if (IsAssemblyEditor)
        {
            // An already cancelled token rolls the assembly gesture back before the throw, so
            // CommitAssemblyGesture never runs.
            if (cancellationToken.IsCancellationRequested) CancelAssemblyGesture();
            cancellationToken.ThrowIfCancellationRequested();
            CommitAssemblyGesture();
            return;
        }
        // Taken before CompleteGizmoTransform, so both cancel paths below restore the preview from
        // the drag start with IsInteractionPreview cleared.
        var rollbackSnapshot = _gizmoStartSnapshot;
        if (cancellationToken.IsCancellationRequested)
        {
            // The token is already cancelled here: the drag ends as cancelled, the start snapshot
            // is put back, and the following ThrowIfCancellationRequested always throws.
            CompleteGizmoTransform(cancel: true);
            if (rollbackSnapshot is not null) PreviewSnapshot = rollbackSnapshot with { IsInteractionPreview = false };
            cancellationToken.ThrowIfCancellationRequested();
        }
        try
        {
            // A null operation from CompleteGizmoTransform means no preview runs. Otherwise the
            // preview also receives the rollback snapshot, with fitPreview left null.
            var operation = CompleteGizmoTransform(cancel: false);
            if (operation is not null) await PreviewOperationAsync(operation.Value.Operation, operation.Value.ObjectIds, cancellationToken, fitPreview: null, rollbackSnapshot);
        }
        catch (OperationCanceledException)
        {
            // A cancel during the preview restores the start snapshot and rethrows to the caller.
            // An InvalidOperationException is only shown in the status and is not rethrown.
            if (rollbackSnapshot is not null) PreviewSnapshot = rollbackSnapshot with { IsInteractionPreview = false };
            throw;
        }
        catch (InvalidOperationException exception) { SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", GetCadFailureDetail(exception))); }
    }

    /// <summary>
    /// Cancels whichever gesture CommitGizmoTransformAsync would have committed.
    /// </summary>
    public void CancelGizmoTransform()
    {
        if (_itemGestureSource is not null) { CancelItemGesture(); return; }
        if (IsAssemblyEditor) { CancelAssemblyGesture(); return; }
        // In the plain path, CompleteGizmoTransform's result is dropped and, unlike a cancelled
        // commit, no snapshot is restored here.
        CompleteGizmoTransform(cancel: true);
    }

    /// <summary>
    /// Forwards with discardTemplateDraft left false, so unsaved template changes make the reset
    /// throw instead of being dropped.
    /// </summary>
    [RelayCommand]
    private async Task NewCadDesignAsync(CancellationToken cancellationToken) =>
        await CreateNewDesignAsync(cancellationToken);

    /// <summary>
    /// 重置为空项目，保留单位、坐标轴、网格和视口显示；目标数为零后 GeometryOnly 禁用。
    /// 丢弃未保存模板替换必须由 WorkspaceRuntime 先完成草稿二次确认，再由 Window 串联导航。
    /// </summary>
    public async Task CreateNewDesignAsync(CancellationToken cancellationToken = default, bool discardTemplateDraft = false)
    {
        // The token is checked once before any state changes; after that it only reaches the
        // preview refresh.
        cancellationToken.ThrowIfCancellationRequested();
        // An open native draft or manual command refuses the reset before anything is touched.
        if (IsNativeDraftActive || IsManualCommandActive) throw new InvalidOperationException("请先应用或放弃建模草稿。");
        // All refusals run before NewEmptyProject, so a throw here leaves the current project as
        // it was.
        PrepareDesignReplacement(discardTemplateDraft);
        // The empty project's name is the localized EmptyProject text.
        _session.NewEmptyProject(CadTexts["Cad.Display.EmptyProject"]);
        // The empty project starts in NewItem insert mode with no template context and no reedit.
        SelectTemplateInsertMode(CadTemplateInsertMode.NewItem);
        ClearTemplatePresentationContext();
        ClearTemplateReedit();
        RefreshObjectTree();
        // The refresh is awaited before the created status is set, so a cancelled refresh leaves
        // no success message.
        await RefreshPreviewAsync(cancellationToken);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.EmptyProjectCreated"));
    }

    /// <summary>
    /// Throws DesignPendingPreviewException while a template preview is active. It then lets the
    /// napkin-ring and bookmark batches run with the same discard flag, and throws on pending
    /// template changes unless discardTemplateDraft is true. Only after every check passes is an
    /// open template settings panel closed.
    /// </summary>
    private void PrepareDesignReplacement(bool discardTemplateDraft)
    {
        if (IsTemplatePreviewActive) throw new DesignPendingPreviewException();
        NapkinRingBatchBeforeReplacement(discardTemplateDraft);
        BookmarkBatchBeforeReplacement(discardTemplateDraft);
        if (HasPendingTemplateChanges && !discardTemplateDraft) throw new InvalidOperationException("当前设计有未保存修改，请先保存或明确确认放弃。");
        if (IsTemplateSettingsOpen) CloseActiveTemplate();
    }

    /// <summary>
    /// 模板详情页只提交确定性参数快照。无论资源来自预置、草稿、商店或小助手，
    /// 同一模型边界都是转换为全新 DPSART2 运行快照并使用 AA 的 DRAFT3MF 路由。
    /// </summary>
    public Task PreviewTemplateDesignAsync(DesignTemplateDefinition template, IReadOnlyDictionary<string, TemplateParameterValue> parameters, CancellationToken cancellationToken = default) =>
        PreviewDesignTemplateAsync(template, parameters, cancellationToken);

    /// <summary>An online proposal goes through <see cref="PreviewExternalTemplateAsync"/> (CadEditorViewModel.NumericTransformPreview.cs), the built preview.</summary>
    public Task PreviewExternalTemplateDesignAsync(DesignTemplateDefinition template, TemplateGenerationProposal proposal, CancellationToken cancellationToken = default) =>
        PreviewExternalTemplateAsync(template, proposal, cancellationToken);

    /// <summary>草稿已由 WorkspaceWindow 校验；此处只切换当前项目，不读写文件。</summary>
    public async Task ApplyTemplatePreviewAsync(string projectName, CancellationToken cancellationToken = default)
    {
        // Exactly one branch runs: the first non-null edit field in this fixed order is applied
        // and the preview refreshed. With both _deskEdit and _stcEdit set, for example, only the
        // desk plate is applied. The session's generic proposal is applied only when no host edit
        // is open.
        if (_nameplateEdit is not null)
        {
            ApplyNameplate();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_deskEdit is not null)
        {
            ApplyDeskPlate();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_doorEdit is not null)
        {
            ApplyDoorSign();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_labelEdit is not null)
        {
            ApplyStorageLabel();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_boxEdit is not null)
        {
            ApplyStorageBox();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_trayEdit is not null)
        {
            ApplyDeskTray();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_penEdit is not null)
        {
            ApplyPenHolder();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_lidEdit is not null)
        {
            ApplyLiddedBox();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_standEdit is not null)
        {
            ApplyDeviceStand();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_clipEdit is not null)
        {
            ApplyCableOrganizer();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_windEdit is not null)
        {
            ApplyCableWinder();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_hphEdit is not null)
        {
            ApplyHeadphoneStand();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_sdhEdit is not null)
        {
            ApplySoapDish();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_srkEdit is not null)
        {
            ApplySpongeRack();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_tbrEdit is not null)
        {
            ApplyToothbrushRack();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_bgcEdit is not null)
        {
            ApplyBagClip();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_lhkEdit is not null)
        {
            ApplyLightHook();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_kplEdit is not null)
        {
            ApplyKnobPull();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_tcapEdit is not null)
        {
            ApplyTubeCap();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_shwEdit is not null)
        {
            ApplyShimWedge();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_pltEdit is not null)
        {
            ApplyPlantLabel();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_plnEdit is not null)
        {
            ApplyPlanter();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_pclEdit is not null)
        {
            ApplyPlantClip();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_ffgEdit is not null)
        {
            ApplyFlowerFrog();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_pfrEdit is not null)
        {
            ApplyPictureFrame();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_hpdEdit is not null)
        {
            ApplyHolidayPendant();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_pcoEdit is not null)
        {
            ApplyPatternCoaster();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_plqEdit is not null)
        {
            ApplyPhotoPlaque();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_ccsEdit is not null)
        {
            // From the cookie cutter through the bookmark, an async lifecycle gate runs first, and
            // a false result stops the apply with no refresh.
            if (!await PassCookieCutterLifecycleGateAsync(CadTexts["Design.CookieCutter.Target.Apply"]))
                return;
            // The field is checked again after the await, so a host closed while the gate was
            // pending is not applied.
            if (_ccsEdit is null)
                return;
            ApplyCookieCutter();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_hstEdit is not null)
        {
            if (!await PassHandStampLifecycleGateAsync(CadTexts["Design.HandStamp.Target.Apply"]))
                return;
            if (_hstEdit is null)
                return;
            ApplyHandStamp();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_stcEdit is not null)
        {
            if (!await PassStencilLifecycleGateAsync(CadTexts["Design.Stencil.Target.Apply"]))
                return;
            if (_stcEdit is null)
                return;
            ApplyStencil();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_emtEdit is not null)
        {
            if (!await PassEmbossToolLifecycleGateAsync(EmtT("Design.EmbossTool.Target.Apply")))
                return;
            if (_emtEdit is null)
                return;
            ApplyEmbossTool();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_nkrEdit is not null)
        {
            if (!await PassNapkinRingLifecycleGateAsync(NkrT("Design.NapkinRing.Target.Apply")))
                return;
            // The edit is captured after the gate and its preview candidate refreshed; a false
            // result leaves the napkin ring unapplied.
            var candidateEdit = _nkrEdit;
            if (candidateEdit is null)
                return;
            if (!await RefreshNapkinRingPreviewCandidateAsync(candidateEdit))
                return;
            ApplyNapkinRing();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_bmkEdit is not null)
        {
            if (!await PassBookmarkLifecycleGateAsync(BmkT("Design.Bookmark.Target.Apply")))
                return;
            // The bookmark follows the same order: gate, re-read of the field, candidate refresh,
            // then apply.
            var candidateEdit = _bmkEdit;
            if (candidateEdit is null)
                return;
            if (!await RefreshBookmarkPreviewCandidateAsync(candidateEdit))
                return;
            ApplyBookmark();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_brhEdit is not null)
        {
            // The bearing housing, bushing and split collar have no gate. Each needs
            // CanUseCurrentResult and then a successful candidate refresh before it applies.
            var candidateEdit = _brhEdit;
            if (candidateEdit is null || !candidateEdit.CanUseCurrentResult)
                return;
            if (!await RefreshBearingHousingPreviewCandidateAsync(candidateEdit))
                return;
            ApplyBearingHousing();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_bshEdit is not null)
        {
            var candidateEdit = _bshEdit;
            if (candidateEdit is null || !candidateEdit.CanUseCurrentResult)
                return;
            if (!await RefreshBushingPreviewCandidateAsync(candidateEdit))
                return;
            ApplyBushing();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_sclEdit is not null)
        {
            var candidateEdit = _sclEdit;
            if (candidateEdit is null || !candidateEdit.CanUseCurrentResult)
                return;
            if (!await RefreshSplitCollarPreviewCandidateAsync(candidateEdit))
                return;
            ApplySplitCollar();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        // Reached only with no host edit open. An unusable preview sets a stale or no-preview
        // status and throws with that same status text.
        if (!CanApplyTemplatePreview)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(IsTemplatePreviewStale ? "Cad.Status.TemplateStale" : "Cad.Status.TemplateNoPreview"));
            throw new InvalidOperationException(StatusText);
        }
        // Read before ApplyTemplateProposal and ClearTemplateReedit run, so the status below
        // reflects the mode and reedit state the proposal was applied under.
        var insertMode = _session.TemplateInsertMode; var isReedit = _session.TemplateReeditRecordId is not null;
        _session.ApplyTemplateProposal(projectName);
        ClearTemplatePresentationContext();
        ClearTemplateReedit();
        IsTemplatePreviewStale = false;
        // The object tree is rebuilt before the awaited refresh, and the status is set last.
        RefreshObjectTree();
        await RefreshPreviewAsync(cancellationToken);
        // A reedit takes priority; otherwise NewItem and AddToCurrent report an add, and any other
        // mode reports a replace.
        var modeKey = isReedit
            ? "Cad.Status.TemplateReeditApplied"
            : insertMode is CadTemplateInsertMode.NewItem or CadTemplateInsertMode.AddToCurrent ? "Cad.Status.TemplateAppliedAdd" : "Cad.Status.TemplateAppliedReplace";
        SetCadDisplayStatus(DesktopDisplayMessage.Resource(modeKey, DesktopDisplayMessage.Raw(projectName)));
    }

    /// <summary>
    /// 只丢弃待应用提案，已应用项目未保存修改留给下一步保存/命令确认；因此不在此路径提示未保存。
    /// </summary>
    public async Task DiscardTemplatePreviewAsync(CancellationToken cancellationToken = default)
    {
        // Uses the same order as ApplyTemplatePreviewAsync, so discard closes the host that apply
        // would have applied. Closing needs no gate, re-read or candidate check.
        if (_nameplateEdit is not null)
        {
            CloseNameplate();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_deskEdit is not null)
        {
            CloseDeskPlate();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_doorEdit is not null)
        {
            CloseDoorSign();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_labelEdit is not null)
        {
            CloseStorageLabel();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_boxEdit is not null)
        {
            CloseStorageBox();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_trayEdit is not null)
        {
            CloseDeskTray();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_penEdit is not null)
        {
            ClosePenHolder();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_lidEdit is not null)
        {
            CloseLiddedBox();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_standEdit is not null)
        {
            CloseDeviceStand();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_clipEdit is not null)
        {
            CloseCableOrganizer();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_windEdit is not null)
        {
            CloseCableWinder();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_hphEdit is not null)
        {
            CloseHeadphoneStand();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_sdhEdit is not null)
        {
            CloseSoapDish();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_srkEdit is not null)
        {
            CloseSpongeRack();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_tbrEdit is not null)
        {
            CloseToothbrushRack();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_bgcEdit is not null)
        {
            CloseBagClip();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_lhkEdit is not null)
        {
            CloseLightHook();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_kplEdit is not null)
        {
            CloseKnobPull();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_tcapEdit is not null)
        {
            CloseTubeCap();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_shwEdit is not null)
        {
            CloseShimWedge();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_pltEdit is not null)
        {
            ClosePlantLabel();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_plnEdit is not null)
        {
            ClosePlanter();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_pclEdit is not null)
        {
            ClosePlantClip();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_ffgEdit is not null)
        {
            CloseFlowerFrog();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_pfrEdit is not null)
        {
            ClosePictureFrame();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_hpdEdit is not null)
        {
            CloseHolidayPendant();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_pcoEdit is not null)
        {
            ClosePatternCoaster();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_plqEdit is not null)
        {
            ClosePhotoPlaque();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_ccsEdit is not null)
        {
            CloseCookieCutter();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_hstEdit is not null)
        {
            CloseHandStamp();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_stcEdit is not null)
        {
            CloseStencil();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_emtEdit is not null)
        {
            CloseEmbossTool();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_nkrEdit is not null)
        {
            CloseNapkinRing();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_bmkEdit is not null)
        {
            CloseBookmark();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_brhEdit is not null)
        {
            CloseBearingHousing();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_bshEdit is not null)
        {
            CloseBushing();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        if (_sclEdit is not null)
        {
            CloseSplitCollar();
            await RefreshPreviewAsync(cancellationToken);
            return;
        }
        // Context, reedit and stale flag are cleared and a status is shown only when the session
        // reports that a proposal was discarded. Otherwise nothing changes.
        if (_session.DiscardTemplateProposal())
        {
            ClearTemplatePresentationContext();
            ClearTemplateReedit();
            IsTemplatePreviewStale = false;
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.TemplateDiscarded"));
        }
    }

    /// <summary>
    /// 保留参数和插入模式，仅在预览被判定过期后让确认仍保持不可用。
    /// 不重算，避免属性面板按键触发无界 CAD 重建。
    /// </summary>
    public void MarkTemplatePreviewStale()
    {
        // Outside a template context nothing changes. The flag selects the TemplateStale status
        // when the generic apply path refuses, and generic apply and discard both reset it.
        if (!IsTemplateContextActive) return;
        IsTemplatePreviewStale = true;
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.TemplateStale"));
    }

    /// <summary>
    /// First throws when no option carries that mode.
    /// </summary>
    public void SelectTemplateInsertMode(CadTemplateInsertMode mode)
    {
        // 只安装已存在的单选项实例：翻译刷新与未来新增选项都能按模式完成同一绑定。
        var option = TemplateInsertModeOptions.First(item => item.Mode == mode);
        SelectedTemplateInsertModeOption = option;
    }

    [RelayCommand]
    private async Task AddCadShapeAsync(string kind, CancellationToken cancellationToken)
    {
        // Refuses while the formal document cannot be modified. Blocked ordinary shapes get their
        // own status, passed with a second argument of true.
        if (!CanModifyFormalDocument)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ResolvePreviewFirst"));
            return;
        }
        if (IsOrdinaryShapeBlocked) { SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Shape.ExactProjectBlocked"), true); return; }
        // 旧 CadShapeKind 殻按旧别名映射；新 catalog 条目直接按设计技术 ID 匹配。
        var definitionId = TorviNia.Core.Models.CadShapeCatalog.Entries
            .FirstOrDefault(entry => string.Equals(entry.DefinitionId, kind, StringComparison.OrdinalIgnoreCase))?.DefinitionId
            ?? (Enum.TryParse(kind, ignoreCase: true, out TorviNia.Core.Models.CadShapeKind legacy)
                ? TorviNia.Core.Models.CadShapeDefinitionIds.FromLegacyShapeKind(legacy)
                : null);
        // A kind that matches no catalog id case-insensitively is tried as a CadShapeKind name,
        // which Enum.TryParse also accepts as a numeric string, and is mapped through
        // FromLegacyShapeKind. If neither works, the unknown-shape status shows the raw kind.
        if (definitionId is null)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.UnknownShape", DesktopDisplayMessage.Raw(kind)));
            return;
        }
        // Placement and target checks run only once the kind resolves. Either returning false ends
        // the command before the template context is cleared.
        if (!TryEnsureAbsolutePlacementAllowed()) return;
        if (!ResolveAddShapeTarget(kind)) return;
        ClearTemplatePresentationContext();
        // Single throws unless exactly one shape option has the resolved id.
        var option = s_shapeOptions.Single(option => option.DefinitionId == definitionId);
        // The operation's display name comes from CadDisplayText.ShapeName with the option's id,
        // its name and the localized texts.
        var operation = _session.CreateShapeOperation(definitionId, CadDisplayText.ShapeName(option.DefinitionId, option.Name, CadTexts));
        // The create operation is previewed with an empty object-id list.
        await PreviewOperationAsync(operation, [], cancellationToken);
    }

    /// <summary>
    /// Inspector apply only forwards the command's token to PreviewInspectorAsync.
    /// </summary>
    [RelayCommand]
    private Task ApplyCadInspectorAsync(CancellationToken cancellationToken) => PreviewInspectorAsync(cancellationToken);
}
