/*
 * Keeps workspace view state for the main window in private fields that the CommunityToolkit
 * ObservableProperty generator turns into public properties raising change notifications, so the
 * view can bind to the plate name, gizmo mode, measurement, cut-plane preview and cut-connector
 * state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Devices;
using TorviNia.Geometry;
using TorviNia.AiClient;
using Brinelor.Desktop.App;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Accounts;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http;
using System.Threading.Channels;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Telrabex.Vulkan;
using Clipper2Lib;
using Avalonia;
using Avalonia.Layout;
using Brinelor.Desktop.Cad;
using AvaloniaEdit;
using Avalonia.Media;
using PriraFen.Modeling;
using Telrabex.SharpEngine.Vulkan;
using Avalonia.Remote.Protocol.Viewport;
using Vector3 = System.Numerics.Vector3;
using System.Text.Json;
using PriraFen.Core;
using Microsoft.Extensions.Configuration;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Starts as "Plate 1"; the generated setter raises PropertyChanged only when the new value
    /// differs.
    /// </summary>
    [ObservableProperty]
    private string _activePlateName = "Plate 1";

    [ObservableProperty]
    private WorkspaceGizmoMode _workspaceGizmoMode = WorkspaceGizmoMode.Select;

    /// <summary>
    /// Null until a measurement is assigned.
    /// </summary>
    [ObservableProperty]
    private WorkspaceMeasurement? _workspaceMeasurement;

    [ObservableProperty]
    private WorkspaceCutPlanePreview? _workspaceCutPlanePreview;

    /// <summary>
    /// Defaults to true, so the negative side starts selected.
    /// </summary>
    [ObservableProperty]
    private bool _cutPlaneKeepNegativeSide = true;

    [ObservableProperty]
    private WorkspaceCutConnector? _selectedWorkspaceCutConnector;

    /// <summary>
    /// Starts at zero, the default for a double field.
    /// </summary>
    [ObservableProperty]
    private double _cutConnectorPlaneU;
}
