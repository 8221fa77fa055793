/*
 * Keeps each status or send-dialog text beside the message it came from, so the text can be
 * rebuilt when the language changes. A setter takes either a resource key with arguments or a
 * ready DesktopDisplayMessage. It stores the message in its own field, then assigns the text
 * formatted with the current Texts. The Raw setters store a Raw message and show the given text as
 * it is. RefreshRuntimeTextPresentation and RefreshSendTextPresentation later read those fields
 * back and format them again with the new Texts. For this to work, every text they refresh must be
 * set only through these setters, or its field goes stale.
 */
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

// Status setters of the page texts: as the sibling setters (SetDeviceFileStatus, SetMeshRepairStage, ...)
// each keeps the unformatted message beside the text, so the text can be formatted again later.
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Key and arguments become a message kept in _protocolMessage. RefreshRuntimeTextPresentation
    /// reformats that same field, so a key set here survives a language change.
    /// </summary>
    private void SetProtocolStatus(string key, params object[] arguments)
    {
        _protocolMessage = DesktopDisplayMessage.Resource(key, arguments);
        ProtocolStatus = _protocolMessage.Format(Texts);
    }

    private void SetBleScanStatus(string key, params object[] arguments)
    {
        _bleScanMessage = DesktopDisplayMessage.Resource(key, arguments);
        BleScanStatus = _bleScanMessage.Format(Texts);
    }

    private void SetManagedPrinterMutationStatus(string key, params object[] arguments)
    {
        _managedPrinterMutationMessage = DesktopDisplayMessage.Resource(key, arguments);
        ManagedPrinterMutationStatus = _managedPrinterMutationMessage.Format(Texts);
    }

    private void SetDeviceDiscoveryDiagnostics(string key, params object[] arguments)
    {
        _deviceDiscoveryDiagnosticsMessage = DesktopDisplayMessage.Resource(key, arguments);
        DeviceDiscoveryDiagnosticsText = _deviceDiscoveryDiagnosticsMessage.Format(Texts);
    }

    /// <summary>
    /// Takes a message the caller has already built, Raw or resource, and keeps it exactly as
    /// given.
    /// </summary>
    private void SetDeviceFirmwareUpdateStatus(DesktopDisplayMessage message)
    {
        _deviceFirmwareUpdateMessage = message;
        DeviceFirmwareUpdateStatusText = message.Format(Texts);
    }

    private void SetDeviceCameraStatus(DesktopDisplayMessage message)
    {
        _deviceCameraMessage = message;
        DeviceCameraStreamText = message.Format(Texts);
    }

    /// <summary>
    /// The key overload only builds the message and forwards it, so both overloads store and format
    /// the same way.
    /// </summary>
    private void SetCutPlaneStatus(string key, params object[] arguments) =>
        SetCutPlaneStatus(DesktopDisplayMessage.Resource(key, arguments));

    private void SetCutPlaneStatus(DesktopDisplayMessage message)
    {
        _cutPlaneMessage = message;
        CutPlaneStatusText = message.Format(Texts);
    }

    private void SetPlateBatchStatus(DesktopDisplayMessage message)
    {
        _plateBatchMessage = message;
        PlateBatchSliceStatus = message.Format(Texts);
    }

    private void SetDualExtrusionStatus(string key, params object[] arguments)
    {
        _dualExtrusionMessage = DesktopDisplayMessage.Resource(key, arguments);
        DualExtrusionStatus = _dualExtrusionMessage.Format(Texts);
    }

    /// <summary>
    /// This and the following send setters each write a field that RefreshSendTextPresentation
    /// reads back.
    /// </summary>
    private void SetSendDialogTitleText(string key, params object[] arguments)
    {
        _sendDialogTitleDisplay = DesktopDisplayMessage.Resource(key, arguments);
        SendDialogTitle = _sendDialogTitleDisplay.Format(Texts);
    }

    private void SetSendDialogDeviceSummaryText(string key, params object[] arguments)
    {
        _sendDialogDeviceSummaryDisplay = DesktopDisplayMessage.Resource(key, arguments);
        SendDialogDeviceSummary = _sendDialogDeviceSummaryDisplay.Format(Texts);
    }

    /// <summary>
    /// The name is shown verbatim. A Raw message replaces any earlier resource message, so a later
    /// refresh rebuilds this name and not an older text.
    /// </summary>
    private void SetSendDialogDeviceNameRaw(string text)
    {
        _sendDialogDeviceNameDisplay = DesktopDisplayMessage.Raw(text);
        SendDialogDeviceName = text;
    }

    private void SetSendDialogDeviceStatusText(string key, params object[] arguments)
    {
        _sendDialogDeviceStatusDisplay = DesktopDisplayMessage.Resource(key, arguments);
        SendDialogDeviceStatus = _sendDialogDeviceStatusDisplay.Format(Texts);
    }

    private void SetSendDialogConnectionDetailsText(string key, params object[] arguments)
    {
        _sendDialogConnectionDetailsDisplay = DesktopDisplayMessage.Resource(key, arguments);
        SendDialogConnectionDetails = _sendDialogConnectionDetailsDisplay.Format(Texts);
    }

    private void SetSendArtifactTechnicalDetailsText(string key, params object[] arguments)
    {
        _sendArtifactTechnicalDetailsDisplay = DesktopDisplayMessage.Resource(key, arguments);
        SendArtifactTechnicalDetails = _sendArtifactTechnicalDetailsDisplay.Format(Texts);
    }

    private void SetSendArtifactMetadataSummaryText(string key, params object[] arguments)
    {
        _sendArtifactMetadataSummaryDisplay = DesktopDisplayMessage.Resource(key, arguments);
        SendArtifactMetadataSummary = _sendArtifactMetadataSummaryDisplay.Format(Texts);
    }

    private void SetSendPreflightSummaryText(string key, params object[] arguments)
    {
        _sendPreflightSummaryDisplay = DesktopDisplayMessage.Resource(key, arguments);
        SendPreflightSummary = _sendPreflightSummaryDisplay.Format(Texts);
    }

    private void SetSendTargetSummaryText(string key, params object[] arguments)
    {
        _sendTargetSummaryDisplay = DesktopDisplayMessage.Resource(key, arguments);
        SendTargetSummary = _sendTargetSummaryDisplay.Format(Texts);
    }

    private void SetSendArtifactStatusText(string key, params object[] arguments)
    {
        _sendArtifactStatusDisplay = DesktopDisplayMessage.Resource(key, arguments);
        SendArtifactStatus = _sendArtifactStatusDisplay.Format(Texts);
    }

    private void SetDispatchStatusText(string key, params object[] arguments)
    {
        _dispatchStatusDisplay = DesktopDisplayMessage.Resource(key, arguments);
        DispatchStatus = _dispatchStatusDisplay.Format(Texts);
    }

    /// <summary>
    /// Raw and resource setters write the same field, so whichever ran last decides what a refresh
    /// rebuilds.
    /// </summary>
    private void SetSendFailureTechnicalDetailsRaw(string text)
    {
        _sendFailureTechnicalDetailsDisplay = DesktopDisplayMessage.Raw(text);
        SendFailureTechnicalDetails = text;
    }

    private void SetSendFailureTechnicalDetailsText(string key, params object[] arguments)
    {
        _sendFailureTechnicalDetailsDisplay = DesktopDisplayMessage.Resource(key, arguments);
        SendFailureTechnicalDetails = _sendFailureTechnicalDetailsDisplay.Format(Texts);
    }

    // Opens the slice status notice; a reset also expands it when the user had minimized it.
    private void ShowSliceStatusNotification(bool reset)
    {
        // The notice is made visible even when reset is false; in that case a minimized notice
        // stays minimized.
        IsSliceStatusNotificationVisible = true;
        if (reset)
        {
            IsSliceStatusNotificationMinimized = false;
        }
    }

    // The machine and protocol context the send texts were built for (artifact machine, target
    // machine, transport protocol); null clears a part.
    private void SetSendPresentationContext(string? artifactMachine, string? targetMachine, string? protocol)
    {
        // A null part is stored as an empty string, so these setters never leave a field null.
        _sendPresentationArtifactMachine = artifactMachine ?? string.Empty;
        _sendPresentationTargetMachine = targetMachine ?? string.Empty;
        _sendPresentationProtocol = protocol ?? string.Empty;
    }

    // Language change: the runtime lines (device protocol, slicer runtime, diagnostics) are
    // formatted again from their kept messages.
    private void RefreshRuntimeTextPresentation()
    {
        // Only the protocol line is rebuilt here from its field; the slicer runtime and
        // diagnostics lines are rebuilt by their own refresh methods.
        ProtocolStatus = _protocolMessage.Format(Texts);
        RefreshSlicerRuntimeStatusPresentation();
        RefreshDesktopDiagnostics();
    }

    // Language change: every send-dialog text is formatted again from its kept message.
    private void RefreshSendTextPresentation()
    {
        SendDialogTitle = _sendDialogTitleDisplay.Format(Texts);
        SendDialogDeviceSummary = _sendDialogDeviceSummaryDisplay.Format(Texts);
        // The device name is reformatted too, from the Raw message that SetSendDialogDeviceNameRaw
        // kept.
        SendDialogDeviceName = _sendDialogDeviceNameDisplay.Format(Texts);
        SendDialogDeviceStatus = _sendDialogDeviceStatusDisplay.Format(Texts);
        SendDialogConnectionDetails = _sendDialogConnectionDetailsDisplay.Format(Texts);
        SendArtifactTechnicalDetails = _sendArtifactTechnicalDetailsDisplay.Format(Texts);
        SendArtifactMetadataSummary = _sendArtifactMetadataSummaryDisplay.Format(Texts);
        SendPreflightSummary = _sendPreflightSummaryDisplay.Format(Texts);
        SendTargetSummary = _sendTargetSummaryDisplay.Format(Texts);
        SendArtifactStatus = _sendArtifactStatusDisplay.Format(Texts);
        SendFailureTechnicalDetails = _sendFailureTechnicalDetailsDisplay.Format(Texts);
        DispatchStatus = _dispatchStatusDisplay.Format(Texts);
    }
}
