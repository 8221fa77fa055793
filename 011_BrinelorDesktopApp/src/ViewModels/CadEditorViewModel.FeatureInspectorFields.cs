/*
 * Holds observable state fields for the CAD editor view model: tab selections, feature editing,
 * dialog visibility, array mode and viewport interaction mode. The MVVM toolkit source generator
 * turns each field into a public property that raises change notifications when set. Where
 * NotifyPropertyChangedFor is present, setting that property also raises notifications for each
 * property it lists, so bindings to those properties re-read them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Importing;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Setting the left tab also notifies the four tab flags listed here; a flag not named in this
    /// list gets no notification from this setter when the tab changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsShapesTabSelected),
        nameof(IsQuickTabSelected),
        nameof(IsScribbleTabSelected),
        nameof(IsResourcesTabSelected))]
    private PpTabItem _selectedLeftTabOption;

    [ObservableProperty]
    private bool _isSimpleToolsMinimal;

    [ObservableProperty]
    private CadFeatureTargetOption _featureTargetB;

    [ObservableProperty]
    private CadTextFontFamily _featureFont;

    [ObservableProperty]
    private bool _isFeatureEditorOpen;

    [ObservableProperty]
    private CadFeatureItem _selectedFeature;

    [ObservableProperty]
    private bool _isCompatibilityCopyDialogOpen;

    [ObservableProperty]
    private CadFeatureInputItem _selectedFeatureInput;

    [ObservableProperty]
    private bool _showHoleGuides;

    /// <summary>
    /// Changing the array mode refreshes the five mode flags and CanCreateCurrentArray together, so
    /// a binding on CanCreateCurrentArray is re-read after every mode switch.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsArrayModeX),
        nameof(IsArrayModeY),
        nameof(IsArrayModeZ),
        nameof(IsArrayModeGrid),
        nameof(IsArrayModeCircular),
        nameof(CanCreateCurrentArray))]
    private PpTabItem _selectedArrayModeOption;

    /// <summary>
    /// Each interaction-mode change notifies all five mode flags listed here, not only the flags of
    /// the old and new modes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsDefaultInteractionMode),
        nameof(IsAlignInteractionMode),
        nameof(IsMirrorInteractionMode),
        nameof(IsArrayInteractionMode),
        nameof(IsScribbleInteractionMode))]
    private CadViewportInteractionMode _interactionMode;

    [ObservableProperty]
    private CadSelectionCategory _selectionCategory;

    [ObservableProperty]
    private bool _isInspectorDirty;

    [ObservableProperty]
    private bool _isInspectorDiscardDialogOpen;

    [ObservableProperty]
    private bool _isScribbleDiscardDialogOpen;

    /// <summary>
    /// Switching the inspector tab notifies both the edit-tab and properties-tab flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditInspectorTabSelected), nameof(IsPropertiesInspectorTabSelected))]
    private PpTabItem _selectedInspectorTabOption;
}
