/*
 * Partial-method hooks run when observable properties of the CAD editor view model change. Each
 * hook turns the new value into an edit of the pending feature operation, a cache reset, a preview
 * refresh, or change notifications for the computed properties that depend on it. Many hooks lead
 * into shared helpers such as ChangeFeatureOperation, SchedulePreviewRefresh and
 * RefreshFeatureTreeEditingState, so one change can refresh the tree, preview and inspector
 * together. Some hooks keep state for later use: remembered inspector tabs per selection category,
 * the chosen dimension group value, and event subscriptions on template settings.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Net.Http;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Geometry;
using Brinelor.Desktop.App.Controls;
using TorviNia.AiClient;
using Brinelor.Desktop.App.Services;
using TorviNia.HostContracts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Devices;
using PriraFen.Modeling;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    partial void OnFeatureTargetBChanged(CadFeatureTargetOption? value)
    {
        // 目标 B 是第二个引用目标。
        if (value is not null)
        {
            // Only the second target slot is replaced: the first reference is kept, the new one is
            // inserted, and everything from index 2 on is appended. For example, [A, B, C] with X
            // gives [A, X, C] and [A] gives [A, X], but an empty list gives [X], so X then sits in
            // the first slot.
            ChangeFeatureOperation(operation => operation with
            {
                TargetRefs = operation.TargetRefs
                    .Take(1)
                    .Concat(new[] { value.Reference })
                    .Concat(operation.TargetRefs.Skip(2))
                    .ToArray()
            });
        }
    }

    partial void OnFeatureFontChanged(CadTextFontFamily value)
    {
        // 字体操作的编辑入口只暴露受控字体，不接受调用方绕过字体契约写入任意 family。
        ChangeFeatureOperation(operation => operation with { TextFontFamily = value });
    }

    partial void OnIsFeatureEditorOpenChanged(bool value)
    {
        // Opening or closing the editor also sets topology editor visibility, and the three native
        // viewport command properties are raised again so bindings read them afresh.
        OnFeatureTopologyEditorVisibilityChanged(value);
        RefreshFeatureTreeEditingState();
        OnPropertyChanged(nameof(HasNativeViewportCommand));
        OnPropertyChanged(nameof(HasNativeViewportApplyStep));
        OnPropertyChanged(nameof(NativeViewportCommandTitle));
    }

    partial void OnSelectedFeatureChanged(CadFeatureItem? value)
    {
        OnPropertyChanged(nameof(IsAppearanceMeshFeature));
        OnPropertyChanged(nameof(AppearanceMeshFeatureHelp));
        // 普通对象编辑器不持有拓扑选择集合；取消旧的纯计算请求，避免非零件/未知类型
        // 仍收到拓扑控制器初始化完成的事件。
        _topologyInspectionCancellation?.Cancel();
        // The pending inspection is cancelled before the selection is reset, so a late result
        // cannot arrive for the newly selected object.
        ResetTopologySelection();
        // The stored manual input signature is dropped only while a bake target exists, so it is
        // not carried over to the new selection.
        if (_featureBakeTarget is not null)
        {
            _manualInputSignature = null;
        }

        RefreshFeatureTreeEditingState();
        NotifyManualCommandState();
        RefreshFeaturePlacementParameters();
        OnPropertyChanged(nameof(SelectedFeatureParameters));
        OnPropertyChanged(nameof(SelectedFeatureInputs));
        OnPropertyChanged(nameof(HasFeatureInputs));
        // 主对象具有类型化输入契约；切换对象/功能时先回到主对象，不沿用上一个面板运行态残留。
        SelectedFeatureInput = SelectedFeatureInputs.FirstOrDefault();
        // Operation fields are rebuilt only after SelectedFeatureInput has been reset to the first
        // input of the new feature.
        RefreshFeatureOperationFields();
        OnPropertyChanged(nameof(FeatureAdvancedFields));
    }

    partial void OnFeatureChangeSummaryChanged(string? value)
    {
        OnPropertyChanged(nameof(HasFeatureChangeSummary));
    }

    partial void OnShowHoleGuidesChanged(bool value)
    {
        // 预览缓存只保存绘制指纹；切换开关后仍必须重新渲染可枚举的真实预览产物。
        _assemblySourcePreview = null;
        _assemblySourcePreviewDocument = null;
        SchedulePreviewRefresh(true);
    }

    partial void OnSelectedLeftTabOptionChanged(PpTabItem? value)
    {
        IsNativeLibraryExpanded = true;
    }

    partial void OnSelectedInspectorTabOptionChanged(PpTabItem? value)
    {
        // Overwrites the remembered tab for the current selection category with whichever tab is
        // now active.
        _inspectorTabMemory[SelectionCategory] = ResolveInspectorTab();
    }

    partial void OnSelectedArrayModeOptionChanged(PpTabItem? value)
    {
        NotifyManualCommandState();
    }

    partial void OnCadOutputProblemItemIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(HasCadOutputMigrationAction));
    }

    partial void OnTemplateSettingsChanged(TemplateSettingsViewModel? value)
    {
        OnPropertyChanged(nameof(IsTemplateObservation));
        // 模板设置切换时对象身份不变但文字/参数集合会替换；重建分类树避免旧文字范围错绑。
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// This overload sees both old and new instances. It unhooks GraphicSelected and clears
    /// favorites on the old settings' font fields, so the replaced instance stops calling back or
    /// sharing the favorites list. The new instance then gets the accent, the handler, and
    /// favorites on its font fields only.
    /// </summary>
    partial void OnTemplateSettingsChanged(TemplateSettingsViewModel? oldValue, TemplateSettingsViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.GraphicSelected -= RememberTemplatePattern;
            foreach (var field in oldValue.Fields.Values.Where(f => f.IsFont))
            {
                field.Favorites = null;
            }
        }
        if (newValue is not null)
        {
            newValue.Accent = TemplateAccent;
            newValue.GraphicSelected += RememberTemplatePattern;
            foreach (var field in newValue.Fields.Values.Where(f => f.IsFont))
            {
                field.Favorites = TemplateFavorites;
            }
        }
    }

    partial void OnOperationParameterChanged(CadFeatureParameterItem? value)
    {
        RefreshParameterOperation();
    }

    partial void OnParameterOperationChanged(CadParameterOperationChoice value)
    {
        NotifyParameterOperation();
    }

    partial void OnParameterTargetChanged(CadParameterTargetChoice? value)
    {
        NotifyParameterOperation();
    }

    partial void OnRebindSourceChanged(CadFeatureParameterItem? value)
    {
        NotifyParameterOperation();
    }

    partial void OnRecordKindChanged(NativeChoice<string>? value)
    {
        OnPropertyChanged(nameof(RecordChoices));
        OnPropertyChanged(nameof(IsRecordMeasurement));
        OnPropertyChanged(nameof(HasRecordSelection));
        // Selection moves to the first choice of the new kind, or null if there is none. For the
        // "context" kind, the text is the AI context design brief instead of the choice text, and
        // every null along the way gives an empty string.
        RecordSelection = RecordChoices.FirstOrDefault();
        RecordText = value?.Value == "context"
            ? _session.Document.DesignData?.AiContext?.DesignBrief ?? ""
            : RecordSelection?.Text ?? "";
        RecordError = "";
    }

    partial void OnRecordSelectionChanged(CadRecordChoice? value)
    {
        RecordText = value?.Text ?? "";
        RecordError = "";
    }

    partial void OnSelectedReferenceWorkspaceOptionChanged(CadReferenceWorkspaceOption? value)
    {
        // Each rejected case below calls RestoreSelectedReferenceOption, so the visible choice
        // never stays on a workspace that was not applied.
        if (_suppressReferenceSelection || value is null)
        {
            return;
        }
        if (!CanModifyFormalDocument)
        {
            RestoreSelectedReferenceOption();
            return;
        }

        // A custom option without a width is not applied; the editor opens so a size can be
        // entered first.
        if (value.Mode == CadReferenceWorkspaceMode.Custom && value.Width is null)
        {
            OpenCustomReferenceEditor();
            RestoreSelectedReferenceOption();
            return;
        }
        // Follow-slicing resolves to the current slicing target when one exists, and otherwise
        // falls back to the option itself.
        var effective = value.Mode == CadReferenceWorkspaceMode.FollowSlicingTarget
            ? _currentSlicingTarget ?? value
            : value;
        // Only Generic mode may lack a width; any other mode without a width, or any unavailable
        // option, reports a status and reverts.
        if (!effective.IsAvailable || (effective.Mode != CadReferenceWorkspaceMode.Generic && effective.Width is null))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Reference.Status.Unavailable"), false);
            RestoreSelectedReferenceOption();
            return;
        }
        ApplyReferenceWorkspace(effective, true);
    }

    partial void OnSelectedArchivedInputChanged(CadObject? value)
    {
        OnPropertyChanged(nameof(CanRestoreArchivedInput));
    }

    partial void OnIsInsertProgressVisibleChanged(bool value)
    {
        SchedulePreviewRefresh(true);
        // The storage label panel is refreshed only when one is present.
        if (_labelPanel is not null)
        {
            RefreshStorageLabelPanel();
        }
    }

    partial void OnInsertProgressChanged(double value)
    {
        OnPropertyChanged(nameof(InsertProgressText));
        // Progress values raise the text change every time, but they schedule previews only while
        // progress is visible.
        if (IsInsertProgressVisible)
        {
            SchedulePreviewRefresh(true);
        }
    }

    partial void OnShowTemplateAccentChanged(bool value)
    {
        OnPropertyChanged(nameof(TemplateAccentToggleText));
        RefreshAccentPreview();
    }

    partial void OnShowViewportDimensionsChanged(bool value)
    {
        RefreshViewportDimensions();
    }

    partial void OnSelectedDimensionGroupChanged(ViewportDimensionGroupOption? value)
    {
        if (value is null)
        {
            // For a null selection, the check is posted to the UI thread and repeated there, so a
            // refresh happens only if no group was selected by then.
            Dispatcher.UIThread.Post(() =>
            {
                // 句柄在 ItemsSource 替换后才派发；只有目标组仍不存在时才刷新，
                // 避免将同一次成功刷新内的合法选择误覆写。
                if (SelectedDimensionGroup is null)
                {
                    RefreshViewportDimensions();
                }
            });
            return;
        }

        // The selected group's value is stored before the dimensions are refreshed.
        _dimensionGroupValue = value.Value;
        RefreshViewportDimensions();
    }

    partial void OnViewportDimensionsChanged(ViewportDimensionSet value)
    {
        OnPropertyChanged(nameof(DimensionToggleText));
    }
}
