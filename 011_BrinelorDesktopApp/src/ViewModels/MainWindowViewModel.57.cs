using Avalonia;
using Avalonia.Logging;
using Avalonia.Markup.Xaml.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using PriraFen.Modeling;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Each partial property here gets its implementation from the CommunityToolkit.Mvvm source
    /// generator, which raises PropertyChanged only when the assigned value differs from the stored
    /// one, so re-assigning an equal value does not notify bindings.
    /// </summary>
    [ObservableProperty]
    public partial double TemplateDepth { get; set; }

    [ObservableProperty]
    public partial double TemplateHeight { get; set; }

    /// <summary>
    /// Null means no article is selected; bindings reading this must handle the null case.
    /// </summary>
    [ObservableProperty]
    public partial AcademyArticle? SelectedAcademyArticle { get; set; }

    [ObservableProperty]
    public partial string AcademyStatus { get; set; }

    [ObservableProperty]
    public partial string AcademyOnlineStatus { get; set; }

    [ObservableProperty]
    public partial bool IsAcademyOnlineBusy { get; set; }

    /// <summary>
    /// This is the only property here with an initializer, so the catalog starts open while every
    /// other flag starts false.
    /// </summary>
    [ObservableProperty]
    public partial bool IsAcademyCatalogOpen { get; set; } = true;

    [ObservableProperty]
    public partial string AcademyAreaTitle { get; set; }

    [ObservableProperty]
    public partial string AcademyAreaDescription { get; set; }

    [ObservableProperty]
    public partial string AcademySearch { get; set; }

    [ObservableProperty]
    public partial bool IsAcademyArticleOpen { get; set; }

    /// <summary>
    /// Null means there is no featured article to show.
    /// </summary>
    [ObservableProperty]
    public partial AcademyArticle? FeaturedAcademyArticle { get; set; }

    /// <summary>
    /// Enum-typed options default to their zero member unless assigned elsewhere.
    /// </summary>
    [ObservableProperty]
    public partial DesktopThemeOption SelectedThemeOption { get; set; }

    [ObservableProperty]
    public partial DesktopUiScaleOption SelectedUiScaleOption { get; set; }

    [ObservableProperty]
    public partial DesktopAccountRegionOption SelectedAccountRegionOption { get; set; }

    [ObservableProperty]
    public partial DesktopStartupPageOption SelectedStartupPageOption { get; set; }

    /// <summary>
    /// Null means no runtime is selected, so anything that needs a runtime must check for null
    /// before using it.
    /// </summary>
    [ObservableProperty]
    public partial SlicerRuntimeDescriptor? SelectedOrcaRuntime { get; set; }

    [ObservableProperty]
    public partial string ApplicationSettingsStatus { get; set; }

    [ObservableProperty]
    public partial bool AutoSaveSlicingProjects { get; set; }

    [ObservableProperty]
    public partial bool AutoOpenRecentSlicingProject { get; set; }

    [ObservableProperty]
    public partial bool AutomaticPrintPreparationChecksEnabled { get; set; }

    [ObservableProperty]
    public partial bool AutomaticMeshDiagnosisEnabled { get; set; }

    [ObservableProperty]
    public partial bool AutomaticLocalDeviceDiscoveryEnabled { get; set; }

    [ObservableProperty]
    public partial bool PrintQueueEnabled { get; set; }

    /// <summary>
    /// Being an enum, this starts at the zero-valued preference until it is assigned.
    /// </summary>
    [ObservableProperty]
    public partial DesktopRenderingModePreference RenderingMode { get; set; }

    [ObservableProperty]
    public partial bool InvertViewportHorizontalRotation { get; set; }

    [ObservableProperty]
    public partial bool InvertViewportVerticalRotation { get; set; }

    [ObservableProperty]
    public partial bool InvertViewportWheelZoom { get; set; }

    [ObservableProperty]
    public partial bool IsCloudDeviceCatalogSelected { get; set; }

    [ObservableProperty]
    public partial bool IsAddDeviceDialogOpen { get; set; }

    [ObservableProperty]
    public partial string SelectedAddDeviceTab { get; set; }

    [ObservableProperty]
    public partial string SelectedDeviceSection { get; set; }
}
