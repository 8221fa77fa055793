/*
 * Holds the observable state for model transform inputs, preview summary texts, progress and a
 * printer-removal confirmation flag; the CommunityToolkit source generator turns each field into a
 * bindable property that raises change notifications.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Clipper2Lib;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.HostContracts;
using TorviNia.Geometry;
using PriraFen.Core;
using PriraFen.Modeling;
using System.Numerics;
using System.Net.Http;
using System;
using System.IO.Compression;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private double _modelPositionX;

    /// <summary>
    /// Scale is kept as a percentage, so the initial 100 stands for a factor of 1.
    /// </summary>
    [ObservableProperty]
    private double _modelScaleXPercent = 100;

    /// <summary>
    /// The preview texts are plain strings starting as "--", so formatting happens wherever they
    /// are assigned.
    /// </summary>
    [ObservableProperty]
    private string _previewTotalTimeText = "--";

    [ObservableProperty]
    private string _previewFilamentLengthText = "--";

    [ObservableProperty]
    private string _previewLayerCountText = "--";

    /// <summary>
    /// Progress starts at 38 and IsBusy starts true, so a new view model reports an in-progress
    /// state until these are set.
    /// </summary>
    [ObservableProperty]
    private double _progressPercent = 38;

    [ObservableProperty]
    private bool _isBusy = true;

    [ObservableProperty]
    private bool _isManagedPrinterRemoveConfirmationPending;
}
