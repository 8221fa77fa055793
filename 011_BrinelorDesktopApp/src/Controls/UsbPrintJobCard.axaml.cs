/*
 * Avalonia user control whose constructor builds its UI from the paired XAML markup.
 */
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls
{
    public sealed partial class UsbPrintJobCard : UserControl
    {
        public UsbPrintJobCard()
        {
            InitializeComponent();
        }
    }
}
