/*
 * Holds the cable organizer's edit session fields and its display-only settings: view mode, insert
 * progress, translucency and reference level. Each public getter returns a fixed default while no
 * session is open. Each setter returns early without a session, then raises property changes and
 * refreshes the observation, the preview and, in most cases, the viewport dimensions.
 * ResetCableOrganizerView restores the defaults and clears the section cache, and
 * NormalizeCableOrganizerView clamps the slot to the route count.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>组织器的模板编辑会话;没开会话时为 null。</summary>
    private TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? _clipEdit;
    private TemplateSettingsViewModel? _clipPanel;
    /// <summary>
    /// The last built instance, used when the document no longer holds the session's instance id.
    /// </summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? _clipResult;
    /// <summary>
    /// Cancelled when a confirmation dialog opens.
    /// </summary>
    private CancellationTokenSource? _clipDelay;

    /// <summary>确认框是否开着。</summary>
    private bool _clipConfirming;
    /// <summary>
    /// Raised once per confirmation, so every dialog gets its own serial.
    /// </summary>
    private long _clipConfirmSerial;
    /// <summary>当前这次确认的应答。</summary>
    private Task<string?>? _clipConfirmTask;

    /// <summary>
    /// Preset insert percentages, spanning the full range 0–100 used by
    /// SetCableOrganizerInsertProgress.
    /// </summary>
    public static IReadOnlyList<int> CableOrganizerInsertSteps { get; } = [0, 12, 24, 50, 75, 100];

    /// <summary>会话中这一件的当前实例:先在文档里按实例 id 找,找不到就用最后一次建出的结果;
    /// 没开会话返回 null。</summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? CableOrganizerObservedInstance(CadDocument document)
    {
        if (_clipEdit is not { } edit) return null;
        // The instance found in the document is preferred over _clipResult.
        return Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document)
                   .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance
               ?? _clipResult;
    }

    /// <summary>视图模式;没开会话时总是 assembled。</summary>
    public string CableOrganizerViewMode => _clipEdit is null ? "assembled" : _clipViewMode;
    public int CableOrganizerInsertProgress => _clipInsertProgress;
    public bool IsCableOrganizerTranslucent => _clipEdit is not null && _clipTranslucent;

    /// <summary>参考显示的档(35 / 70 / 0 = 不显示);没开会话时为 35 且总是显示。</summary>
    public int CableOrganizerReferenceLevel => _clipEdit is null ? 35 : _clipReference;
    public bool IsCableOrganizerReferenceShown => _clipEdit is null || _clipReference > 0;

    public void SetCableOrganizerViewMode(string mode)
    {
        // Ignored when there is no session, when the mode is unchanged, or when the mode is not in
        // CableOrganizerViewModes.
        if (_clipEdit is null || _clipViewMode == mode
            || !CableOrganizerViewModes.Contains(mode)) return;
        _clipViewMode = mode;
        // 插入以外的模式都停在全进度。
        if (mode != "insert") _clipInsertProgress = 100;
        OnPropertyChanged(nameof(CableOrganizerViewMode));
        OnPropertyChanged(nameof(CableOrganizerInsertProgress));
        RefreshCableOrganizerObservation(); SchedulePreviewRefresh(true); RefreshViewportDimensions();
    }

    /// <summary>设定插入进度(限在 0–100),并切到插入模式;已在插入模式且进度相同时不动。</summary>
    public void SetCableOrganizerInsertProgress(int progress)
    {
        if (_clipEdit is null) return;
        // Values outside the range are clamped, so 130 becomes 100 and -5 becomes 0.
        var value = Math.Clamp(progress, 0, 100);
        if (_clipViewMode == "insert" && _clipInsertProgress == value) return;
        _clipInsertProgress = value;
        _clipViewMode = "insert";
        OnPropertyChanged(nameof(CableOrganizerInsertProgress));
        OnPropertyChanged(nameof(CableOrganizerViewMode));
        RefreshCableOrganizerObservation(); SchedulePreviewRefresh(true); RefreshViewportDimensions();
    }

    /// <summary>参考显示按一下换一档(35→70→0→35),其余值一律落回 35。</summary>
    public void CycleCableOrganizerReference()
    {
        if (_clipEdit is null) return;
        // Any value other than 35 or 70 lands on 35, so the cycle resumes from a known level.
        _clipReference = _clipReference switch { 35 => 70, 70 => 0, _ => 35 };
        OnPropertyChanged(nameof(CableOrganizerReferenceLevel));
        OnPropertyChanged(nameof(IsCableOrganizerReferenceShown));
        RefreshCableOrganizerObservation(); RefreshViewportDimensions();
    }

    /// <summary>半透明显示的开关:只是显示状态,不动设计值。</summary>
    public void SetCableOrganizerTranslucent(bool on)
    {
        if (_clipEdit is null || _clipTranslucent == on) return;
        _clipTranslucent = on;
        OnPropertyChanged(nameof(IsCableOrganizerTranslucent));
        // Translucency skips the viewport dimension refresh that the other setters perform.
        RefreshCableOrganizerObservation(); SchedulePreviewRefresh(true);
    }

    /// <summary>插槽号不超过这一件实有的路线数(至少 1),然后重建预览。</summary>
    private void NormalizeCableOrganizerView(TorviNia.Core.Templates.CadPartSetTemplateInstance shown)
    {
        // The floor of 1 keeps slot 1 valid for an instance with no routes. For example, slot 5
        // with 3 routes becomes 3.
        var count = Math.Max(1, CableOrganizerRoutes.Count(shown.Parameters));
        if (_clipSlot > count)
        {
            _clipSlot = count;
            OnPropertyChanged(nameof(CableOrganizerSlot));
        }

        // The preview is rebuilt even when the slot is unchanged.
        SchedulePreviewRefresh(true);
    }

    private void ResetCableOrganizerView()
    {
        _clipViewMode = "assembled";
        _clipInsertProgress = 100;
        _clipTranslucent = false;
        _clipReference = 35;
        // Dropping the section cache forces the next sectioned view to be rebuilt.
        _clipSectionCache = null;
        OnPropertyChanged(nameof(CableOrganizerViewMode));
        OnPropertyChanged(nameof(CableOrganizerInsertProgress));
        OnPropertyChanged(nameof(IsCableOrganizerTranslucent));
        OnPropertyChanged(nameof(CableOrganizerReferenceLevel));
        OnPropertyChanged(nameof(IsCableOrganizerReferenceShown));
    }
}
