/*
 * Holds the preview and auto-drop status of CAD output, plus dialog, selection and size state of
 * the CAD editor, as observable properties on the partial view model. The CommunityToolkit source
 * generator gives each partial property a backing field and change notification. Attributes that
 * name another property make a change here notify that property too, so bindings on derived flags
 * refresh together.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.App.Controls;
using SkiaSharp;
using TorviNia.Core.Geometry;
using TorviNia.Core.Services;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Status values for the CAD output preview; the property of this type starts at NotCompiled.
/// </summary>
public enum CadOutputPreviewState
{
    NotCompiled,
    Stale,
    Blocking,
    CompileFailed,
    Compiled,
    Ineligible
}

/// <summary>
/// Status values for automatic dropping of CAD output objects; the property of this type starts at
/// NotRequired.
/// </summary>
public enum CadOutputAutoDropState
{
    NotRequired,
    Ready,
    Running,
    Failed,
    Success
}

public sealed partial class CadEditorViewModel : ObservableObject
{
    [ObservableProperty]
    public partial bool IsDeleteDesignItemOpen { get; set; }


    [ObservableProperty]
    public partial CadAddItemTarget SelectedTransferTarget { get; set; }


    [ObservableProperty]
    public partial bool IsAddItemTargetOpen { get; set; }


    /// <summary>
    /// Changing the selected target also notifies CanConfirmAddItemTarget, so a confirm control
    /// bound to it re-evaluates.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirmAddItemTarget))]
    public partial CadAddItemTarget SelectedAddItemTarget { get; set; }

    [ObservableProperty]
    public partial double DesignItemSizeX { get; set; }

    [ObservableProperty]
    public partial double DesignItemSizeY { get; set; }

    [ObservableProperty]
    public partial double DesignItemSizeZ { get; set; }

    /// <summary>
    /// Toggling this flag also notifies CanEditDesignItemGeometry, so geometry editing controls
    /// follow the busy state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditDesignItemGeometry))]
    public partial bool IsDesignItemGeometryBusy { get; set; }


    [ObservableProperty]
    public partial bool IsModeDowngradeOpen { get; set; }

    [ObservableProperty]
    public partial Guid? CadOutputProblemItemId { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTemplateSettingsOpen))]
    public partial TemplateSettingsViewModel? TemplateSettings { get; set; }

    /// <summary>
    /// One assignment raises notifications for this property and for the three IsCadOutput flags
    /// listed, so views bound to those flags update without separate setters.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCadOutputStale))]
    [NotifyPropertyChangedFor(nameof(IsCadOutputBlocking))]
    [NotifyPropertyChangedFor(nameof(IsCadOutputCompileFailed))]
    public partial CadOutputPreviewState CadOutputPreviewState { get; set; } = CadOutputPreviewState.NotCompiled;

    /// <summary>
    /// Each change also notifies the Running, Failed and Success flags listed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCadOutputAutoDropRunning))]
    [NotifyPropertyChangedFor(nameof(IsCadOutputAutoDropFailed))]
    [NotifyPropertyChangedFor(nameof(IsCadOutputAutoDropSuccess))]
    public partial CadOutputAutoDropState CadOutputAutoDropState { get; set; } = CadOutputAutoDropState.NotRequired;

    [ObservableProperty]
    public partial bool IsCadOutputPreviewOpen { get; set; }

    [ObservableProperty]
    public partial bool IsCadOutputPreviewLoading { get; set; }

    [ObservableProperty]
    public partial bool HasCadOutputPreviewError { get; set; }

    [ObservableProperty]
    public partial bool HasCadOutputPreviewWarning { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirmNamedCadOutputPreview))]
    public partial bool CanConfirmCadOutputPreview { get; set; }

    [ObservableProperty]
    public partial bool CanAutoDropCadFloatingObjects { get; set; }

    /// <summary>
    /// Replacing the snapshot also notifies HasCadOutputPreviewMesh. With no initializer, it holds
    /// the type's default until assigned.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCadOutputPreviewMesh))]
    public partial ModelWorkspaceSnapshot CadOutputPreviewSnapshot { get; set; }

    /// <summary>
    /// These four tone properties all start at Neutral.
    /// </summary>
    [ObservableProperty]
    public partial PpSemanticTone CadOutputBoundsTone { get; set; } = PpSemanticTone.Neutral;

    [ObservableProperty]
    public partial PpSemanticTone CadOutputFloatingTone { get; set; } = PpSemanticTone.Neutral;

    [ObservableProperty]
    public partial PpSemanticTone CadOutputHoleTone { get; set; } = PpSemanticTone.Neutral;

    [ObservableProperty]
    public partial PpSemanticTone CadOutputMeshTone { get; set; } = PpSemanticTone.Neutral;

    [ObservableProperty]
    public partial bool IsParameterOperationOpen { get; set; }
}
