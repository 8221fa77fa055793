using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Starts true, so the preflight check details are expanded when the send dialog first shows
    /// and stay that way until something sets this to false.
    /// </summary>
    [ObservableProperty]
    private bool _isSendPreflightDetailsVisible = true;

    /// <summary>
    /// Like the other bool flags, this starts false until the code sets it.
    /// </summary>
    [ObservableProperty]
    private bool _isSendPreflightPassed;

    [ObservableProperty]
    private bool _hasSendBlockingChecks;

    [ObservableProperty]
    private bool _hasSendWarningChecks;

    /// <summary>
    /// The string fields start as empty strings rather than null, so bound text never reads null
    /// before the first assignment.
    /// </summary>
    [ObservableProperty]
    private string _sendDialogTitle = string.Empty;

    [ObservableProperty]
    private string _sendDialogDeviceSummary = string.Empty;

    [ObservableProperty]
    private string _sendDialogDeviceName = string.Empty;

    [ObservableProperty]
    private string _sendDialogDeviceStatus = string.Empty;

    [ObservableProperty]
    private string _sendDialogConnectionDetails = string.Empty;

    [ObservableProperty]
    private string _sendArtifactTechnicalDetails = string.Empty;

    [ObservableProperty]
    private string _sendArtifactMetadataSummary = string.Empty;

    [ObservableProperty]
    private string _sendArtifactFileName = string.Empty;

    [ObservableProperty]
    private string _sendPreflightSummary = string.Empty;

    [ObservableProperty]
    private string _sendTargetSummary = string.Empty;

    [ObservableProperty]
    private string _sendArtifactStatus = string.Empty;

    [ObservableProperty]
    private string _dispatchStatus = string.Empty;

    /// <summary>
    /// Defaults to direct G-code submission, so that mode applies until another one is picked.
    /// </summary>
    [ObservableProperty]
    private PrintSubmissionMode _selectedPrintSubmissionMode = PrintSubmissionMode.DirectGCode;

    [ObservableProperty]
    private bool _isSaveToQueueSelected;

    [ObservableProperty]
    private bool _isQueueSaveCompleted;

    [ObservableProperty]
    private bool _isQueueJobSendFlow;

    [ObservableProperty]
    private bool _isExternalArtifactSendFlow;

    [ObservableProperty]
    private bool _isQueueDeleteConfirmationOpen;

    [ObservableProperty]
    private string _queueDeleteConfirmationName = string.Empty;

    [ObservableProperty]
    private bool _canSelectSendOnly;

    [ObservableProperty]
    private string _sendFailureTechnicalDetails = string.Empty;

    [ObservableProperty]
    private bool _canCleanupRemoteUpload;

    [ObservableProperty]
    private bool _canStartPrint;

    /// <summary>
    /// Infill begins at 15 percent. The field is a double, so fractional values such as 12.5 can be
    /// held without rounding.
    /// </summary>
    [ObservableProperty]
    private double _infillPercent = 15d;

    [ObservableProperty]
    private bool _supportEnabled;

    [ObservableProperty]
    private bool _brimEnabled;

    [ObservableProperty]
    private string _settingSearch = string.Empty;

    [ObservableProperty]
    private bool _showModifiedSettingsOnly;

    [ObservableProperty]
    private string _professionalOverrideSummary = string.Empty;
}
