using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Inhalt des Send-to-Device-Dialogs.</summary>
public sealed partial class SendDeviceDialogContent : UserControl
{
    public SendDeviceDialogContent()
    {
        // Builds the controls from the companion markup; must run before any named control is
        // used.
        InitializeComponent();
    }
}
