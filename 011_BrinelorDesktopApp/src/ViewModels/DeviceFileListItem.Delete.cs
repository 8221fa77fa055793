namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class DeviceFileListItem
{
    /// <summary>Files can be deleted from the printer; folders cannot.</summary>
    public bool CanDelete => !Entry.IsDirectory;
}
