using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Shows the send dialog's target: its name in the title and device card, whether its identity
    /// is confirmed, and the connection (endpoint and protocol). Without a locked target the dialog
    /// asks for a device.
    /// </summary>
    private void UpdateSendDialogTargetPresentation(PrintDispatchTarget? target)
    {
        if (target is null)
        {
            _sendDialogTargetName = string.Empty;
            SetSendDialogTitleText("Send.Runtime.Title.Device");
            SetSendDialogDeviceNameRaw(string.Empty);
            SetSendDialogDeviceStatusText("Send.Runtime.Device.NotSelected");
            SetSendDialogDeviceSummaryText("Send.Runtime.Device.NotSelected");
            SetSendDialogConnectionDetailsText("Send.Runtime.Connection.NotLocked");
            return;
        }

        var statusKey = target.IdentityConfirmed ? "Send.Runtime.Device.Confirmed" : "Send.Runtime.Device.Unconfirmed";
        var connection = target.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb
            ? DesktopDisplayMessage.Raw("USB")
            : DesktopDisplayMessage.Resource("Send.Runtime.Connection.Lan");
        _sendDialogTargetName = target.DisplayName;
        SetSendDialogTitleText("Send.Runtime.Title.Target", target.DisplayName);
        SetSendDialogDeviceSummaryText(
            "Send.Runtime.Device.Summary",
            target.DisplayName,
            connection,
            DesktopDisplayMessage.Resource(statusKey));
        SetSendDialogDeviceNameRaw(target.DisplayName);
        SetSendDialogDeviceStatusText(statusKey);
        SetSendDialogConnectionDetailsText(
            "Send.Runtime.Debug.Connection",
            target.Selection.Endpoint,
            target.Selection.Protocol.ToString());
    }
}
