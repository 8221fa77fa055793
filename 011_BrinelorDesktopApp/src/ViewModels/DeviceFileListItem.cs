/*
 * Wraps one printer file entry for the device file list, giving its display text, whether it is
 * printable and whether it can be selected, plus automation ids taken from its path. Selection is
 * refused for directories: if IsSelected is set to true on a directory, the change handler resets
 * it.
 */
using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class DeviceFileListItem : ObservableObject
{
    public DeviceFileListItem(PrinterFileEntry entry)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        // The first 12 hex characters of the SHA-256 of the UTF-8 path give ids that stay the same
        // for the same path, whatever characters the name contains.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(entry.Path)))[..12];
        SelectionAutomationId = "DeviceFileSelection_" + digest;
        StartAutomationId = "StartDeviceFile_" + digest;
    }

    public PrinterFileEntry Entry { get; }
    public string Name => Entry.Name;
    public string Path => Entry.Path;
    public long SizeBytes => Entry.SizeBytes;

    public bool IsPrintable =>
        !Entry.IsDirectory
        && (Name.EndsWith(".gcode", StringComparison.OrdinalIgnoreCase)
            || Name.EndsWith(".gco", StringComparison.OrdinalIgnoreCase));

    public bool CanSelect => !Entry.IsDirectory;

    public string DetailText => Path + " · " + FormatBytes(SizeBytes);

    public string SelectionAutomationId { get; }
    public string StartAutomationId { get; }

    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024)
        {
            // Example: 1536 bytes gives "1.5 KB", and 1048576 bytes gives "1 MB".
            return $"{bytes / 1048576.0:0.#} MB";
        }

        if (bytes >= 1024)
        {
            return $"{bytes / 1024.0:0.#} KB";
        }

        return $"{bytes} B";
    }

    /// <summary>
    /// Directories are navigation targets only; they must not enter the
    /// delete-selected/select-all file queue.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Setting IsSelected from inside its own change handler runs this handler again with false,
    /// which does nothing, so a directory ends up unselected.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if (value && !CanSelect)
        {
            IsSelected = false;
        }
    }
}
