/*
 * Holds state for the send dialog as fields, from which the MVVM Toolkit generates public
 * properties that raise change notifications, starting with details shown, upload-and-start mode
 * and 15 percent infill.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private bool _isSendPreflightDetailsVisible = true;

    [ObservableProperty]
    private bool _isSendPreflightPassed;

    [ObservableProperty]
    private string _sendDialogTitle = string.Empty;

    [ObservableProperty]
    private PrintSubmissionMode _selectedPrintSubmissionMode = PrintSubmissionMode.UploadAndStart;

    [ObservableProperty]
    private double _infillPercent = 15d;
}
