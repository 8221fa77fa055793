/*
 * Each method applies one deferred raw field value for one template editor, and all share one
 * shape. The method polls every 25 ms while that template's step queue is busy or a commit is
 * running. It then checks that the captured session is still the live one and that the field has
 * no draft error, and takes the raw value out of that template's deferred-draft dictionary. Only
 * then is the draft changed and the views refreshed. Each method reads and writes only the fields
 * with its own prefix, so the templates share no state.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

// Deferred raw drafts (SplitCollar form, CadEditorViewModel.SplitCollarDraftRebuild.cs): a raw value typed while a step is
// still queued or committing waits until the template's queue is idle, then is applied as a draft
// unless the session was replaced, the field gained an error or the draft was taken meanwhile.
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The loop leaves only when both flags are clear at the same check; a commit that ends between
    /// two checks is seen within one 25 ms interval.
    /// </summary>
    private async Task DeferTubeCapDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (TubeCapQueueBusy || _tcapCommitting) await Task.Delay(25);
        // The conditions short-circuit in order, so the raw value is removed only when the session
        // is current and the field has no error; in those two failing cases the value stays stored
        // and nothing is applied.
        if (!ReferenceEquals(edit, _tcapEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_tcapDeferredDrafts.Remove(field, out var raw)) return;
        // ChangeDraft runs before the delay cancel and all refreshes, so every refresh below reads
        // the newly applied raw value.
        edit.ChangeDraft(field, raw);
        _tcapDelay?.Cancel();
        ShowTubeCapLastValidForRawInput(edit);
        UpdateTubeCapEligibility();
        RefreshTubeCapPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// If two deferred calls wait on the same stencil field, the first to pass the checks removes
    /// the value, and the second finds nothing and returns.
    /// </summary>
    private async Task DeferStencilDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (StencilQueueBusy || _stcCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _stcEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_stcDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        // The null-conditional call makes an absent delay a no-op.
        _stcDelay?.Cancel();
        ShowStencilLastValidForRawInput(edit);
        UpdateStencilEligibility();
        RefreshStencilPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Example: a value typed while _nkrCommitting is true waits here. If _nkrEdit is replaced
    /// before the queue clears, the ReferenceEquals test fails and the value stays in
    /// _nkrDeferredDrafts.
    /// </summary>
    private async Task DeferNapkinRingDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (NapkinRingQueueBusy || _nkrCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _nkrEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_nkrDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _nkrDelay?.Cancel();
        // The last-valid display is updated from the edit after the draft change and before
        // eligibility is worked out.
        ShowNapkinRingLastValidForRawInput(edit);
        UpdateNapkinRingEligibility();
        RefreshNapkinRingPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// A draft error recorded on the field while the value waited keeps it from being applied; the
    /// entry stays in _lhkDeferredDrafts.
    /// </summary>
    private async Task DeferLightHookDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (LightHookQueueBusy || _lhkCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _lhkEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_lhkDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _lhkDelay?.Cancel();
        ShowLightHookLastValidForRawInput(edit);
        UpdateLightHookEligibility();
        RefreshLightHookPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The session test uses reference identity, so even a new session object for the same instance
    /// counts as a replaced session.
    /// </summary>
    private async Task DeferKnobPullDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (KnobPullQueueBusy || _kplCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _kplEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_kplDeferredDrafts.Remove(field, out var raw)) return;
        // The stored raw value is applied as it was typed; no parsing or checking happens in this
        // method.
        edit.ChangeDraft(field, raw);
        _kplDelay?.Cancel();
        ShowKnobPullLastValidForRawInput(edit);
        UpdateKnobPullEligibility();
        RefreshKnobPullPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Either HolidayPendantQueueBusy or _hpdCommitting alone is enough to keep the loop waiting.
    /// </summary>
    private async Task DeferHolidayPendantDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (HolidayPendantQueueBusy || _hpdCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _hpdEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_hpdDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _hpdDelay?.Cancel();
        ShowHolidayPendantLastValidForRawInput(edit);
        UpdateHolidayPendantEligibility();
        RefreshHolidayPendantPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The emboss tool form waits on EmbossToolQueueBusy and _emtCommitting and takes its value
    /// from _emtDeferredDrafts.
    /// </summary>
    private async Task DeferEmbossToolDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (EmbossToolQueueBusy || _emtCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _emtEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_emtDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _emtDelay?.Cancel();
        ShowEmbossToolLastValidForRawInput(edit);
        UpdateEmbossToolEligibility();
        RefreshEmbossToolPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The cookie cutter form waits on CookieCutterQueueBusy and _ccsCommitting and applies the
    /// value only while _ccsEdit is still this session.
    /// </summary>
    private async Task DeferCookieCutterDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (CookieCutterQueueBusy || _ccsCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _ccsEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_ccsDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _ccsDelay?.Cancel();
        ShowCookieCutterLastValidForRawInput(edit);
        UpdateCookieCutterEligibility();
        RefreshCookieCutterPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Unlike most forms here, the cable organizer form has no last-valid step: after ChangeDraft
    /// it goes straight to eligibility and the refreshes.
    /// </summary>
    private async Task DeferCableOrganizerDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (CableOrganizerQueueBusy || _clipCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _clipEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_clipDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _clipDelay?.Cancel();
        UpdateCableOrganizerEligibility();
        RefreshCableOrganizerPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The bookmark form follows the full shape, including ShowBookmarkLastValidForRawInput.
    /// </summary>
    private async Task DeferBookmarkDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (BookmarkQueueBusy || _bmkCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _bmkEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_bmkDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _bmkDelay?.Cancel();
        ShowBookmarkLastValidForRawInput(edit);
        UpdateBookmarkEligibility();
        RefreshBookmarkPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The bearing housing form returns early with the value left stored when _brhEdit changed or
    /// the field now has an error.
    /// </summary>
    private async Task DeferBearingHousingDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (BearingHousingQueueBusy || _brhCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _brhEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_brhDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _brhDelay?.Cancel();
        ShowBearingHousingLastValidForRawInput(edit);
        UpdateBearingHousingEligibility();
        RefreshBearingHousingPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The bushing form removes its value from _bshDeferredDrafts only after both session and error
    /// checks pass.
    /// </summary>
    private async Task DeferBushingDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (BushingQueueBusy || _bshCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _bshEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_bshDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _bshDelay?.Cancel();
        ShowBushingLastValidForRawInput(edit);
        UpdateBushingEligibility();
        RefreshBushingPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The cable winder form also skips the last-valid step and goes from ChangeDraft to
    /// eligibility.
    /// </summary>
    private async Task DeferCableWinderDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (CableWinderQueueBusy || _windCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _windEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_windDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _windDelay?.Cancel();
        UpdateCableWinderEligibility();
        RefreshCableWinderPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The device stand form likewise has no last-valid step.
    /// </summary>
    private async Task DeferDeviceStandDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (DeviceStandQueueBusy || _standCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _standEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_standDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _standDelay?.Cancel();
        UpdateDeviceStandEligibility();
        RefreshDeviceStandPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The flower frog form waits on FlowerFrogQueueBusy and _ffgCommitting before any check is
    /// made.
    /// </summary>
    private async Task DeferFlowerFrogDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (FlowerFrogQueueBusy || _ffgCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _ffgEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_ffgDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _ffgDelay?.Cancel();
        ShowFlowerFrogLastValidForRawInput(edit);
        UpdateFlowerFrogEligibility();
        RefreshFlowerFrogPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The hand stamp form checks _hstEdit, so a hand stamp session replaced while waiting leaves
    /// its value in _hstDeferredDrafts.
    /// </summary>
    private async Task DeferHandStampDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (HandStampQueueBusy || _hstCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _hstEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_hstDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _hstDelay?.Cancel();
        ShowHandStampLastValidForRawInput(edit);
        UpdateHandStampEligibility();
        RefreshHandStampPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The headphone stand form has no last-valid step either.
    /// </summary>
    private async Task DeferHeadphoneStandDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (HeadphoneStandQueueBusy || _hphCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _hphEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_hphDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _hphDelay?.Cancel();
        UpdateHeadphoneStandEligibility();
        RefreshHeadphoneStandPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The pen holder form has no last-valid step; only eligibility and the refreshes follow
    /// ChangeDraft.
    /// </summary>
    private async Task DeferPenHolderDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (PenHolderQueueBusy || _penCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _penEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_penDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _penDelay?.Cancel();
        UpdatePenHolderEligibility();
        RefreshPenHolderPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The picture frame form follows the full shape, with ShowPictureFrameLastValidForRawInput
    /// before eligibility.
    /// </summary>
    private async Task DeferPictureFrameDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (PictureFrameQueueBusy || _pfrCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _pfrEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_pfrDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _pfrDelay?.Cancel();
        ShowPictureFrameLastValidForRawInput(edit);
        UpdatePictureFrameEligibility();
        RefreshPictureFramePanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The planter form takes its value from _plnDeferredDrafts once PlanterQueueBusy and
    /// _plnCommitting are both clear.
    /// </summary>
    private async Task DeferPlanterDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (PlanterQueueBusy || _plnCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _plnEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_plnDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _plnDelay?.Cancel();
        ShowPlanterLastValidForRawInput(edit);
        UpdatePlanterEligibility();
        RefreshPlanterPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The shim wedge form waits on ShimWedgeQueueBusy and _shwCommitting.
    /// </summary>
    private async Task DeferShimWedgeDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (ShimWedgeQueueBusy || _shwCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _shwEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_shwDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _shwDelay?.Cancel();
        ShowShimWedgeLastValidForRawInput(edit);
        UpdateShimWedgeEligibility();
        RefreshShimWedgePanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The soap dish form applies the value only while _sdhEdit is still this session.
    /// </summary>
    private async Task DeferSoapDishDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (SoapDishQueueBusy || _sdhCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _sdhEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_sdhDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _sdhDelay?.Cancel();
        ShowSoapDishLastValidForRawInput(edit);
        UpdateSoapDishEligibility();
        RefreshSoapDishPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The sponge rack form follows the full shape over its _srk fields.
    /// </summary>
    private async Task DeferSpongeRackDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (SpongeRackQueueBusy || _srkCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _srkEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_srkDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _srkDelay?.Cancel();
        ShowSpongeRackLastValidForRawInput(edit);
        UpdateSpongeRackEligibility();
        RefreshSpongeRackPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// The toothbrush rack form waits on ToothbrushRackQueueBusy and _tbrCommitting.
    /// </summary>
    private async Task DeferToothbrushRackDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        while (ToothbrushRackQueueBusy || _tbrCommitting) await Task.Delay(25);
        if (!ReferenceEquals(edit, _tbrEdit) || edit.DraftErrors.ContainsKey(field) ||
            !_tbrDeferredDrafts.Remove(field, out var raw)) return;
        edit.ChangeDraft(field, raw);
        _tbrDelay?.Cancel();
        ShowToothbrushRackLastValidForRawInput(edit);
        UpdateToothbrushRackEligibility();
        RefreshToothbrushRackPanel();
        RefreshObjectTree();
        RefreshViewportDimensions();
        // In every form the preview refresh is scheduled last, after the object tree and viewport
        // dimensions are refreshed.
        SchedulePreviewRefresh(true);
    }
}
