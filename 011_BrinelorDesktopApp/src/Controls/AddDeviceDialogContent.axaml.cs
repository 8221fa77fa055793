using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.App.Services;
using PpButton = Brinelor.Desktop.App.Controls.PpButton;
using PpIconButton = Brinelor.Desktop.App.Controls.PpIconButton;
using PpInlineNotice = Brinelor.Desktop.App.Controls.PpInlineNotice;
using PpNoticeKind = Brinelor.Desktop.App.Controls.PpNoticeKind;
using PpSelectBox = Brinelor.Desktop.App.Controls.PpSelectBox;
using PpSelectionList = Brinelor.Desktop.App.Controls.PpSelectionList;
using PpTextField = Brinelor.Desktop.App.Controls.PpTextField;

namespace Brinelor.Desktop.App.Controls
{
    /// <summary>
    /// &quot;Add printer&quot; overlay content&#x2014;tab strip with LAN, USB and Wi-Fi provisioning panes, built from Porcelain Pp* controls.
    /// </summary>
    public sealed partial class AddDeviceDialogContent : UserControl
    {
        /// <summary>
        /// The markup is bound at compile time to MainWindowViewModel, so the DataContext
        /// handed down from the host must be that type. Visibility follows IsAddDeviceDialogOpen,
        /// so the instance stays alive while hidden.
        /// </summary>
        public AddDeviceDialogContent()
        {
            // Loads the markup that holds every pane and binding. Without this call the control
            // stays empty.
            InitializeComponent();
        }
    }
}
