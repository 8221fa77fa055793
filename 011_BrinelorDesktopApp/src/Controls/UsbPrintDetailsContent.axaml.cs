/*
 * Code-behind for a user control that only loads its markup-defined content.
 */
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class UsbPrintDetailsContent : UserControl
{
    public UsbPrintDetailsContent()
    {
        InitializeComponent();
    }
}
