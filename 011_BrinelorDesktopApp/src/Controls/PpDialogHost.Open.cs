// Added: PpDialogHost.Open, called by DesignPage with the message and the button texts of a
// one-off prompt (large project); it sets them, clears a previous error and opens the dialog.
namespace Brinelor.Desktop.App.Controls;

public sealed partial class PpDialogHost
{
    public void Open(string message, string confirmText, string cancelText)
    {
        Message = message;
        ConfirmText = confirmText;
        CancelText = cancelText;
        ErrorText = string.Empty;
        IsOpen = true;
    }
}
