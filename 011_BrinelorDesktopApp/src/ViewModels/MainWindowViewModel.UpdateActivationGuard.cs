/*
 * Declares the view model's ObservableObject and IAsyncDisposable base and exposes whether an
 * update may be activated now.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using PriraFen.Core.Printers.Legacy.Belraren;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// True only when nothing is busy: no busy flag, no slice or print operation flagged (read
    /// through Volatile so values set on other threads are seen), no batch slicing, and a last
    /// known device state other than Printing.
    /// </summary>
    public bool CanPrepareUpdateActivation =>
        !IsBusy
        && Volatile.Read(ref _sliceOperationActive) == 0
        && Volatile.Read(ref _printOperationActive) == 0
        && !IsBatchSlicing
        && _lastDeviceRuntimeState is not BelrarenPrinterState.Printing;
}
