/*
 * Records for a printer's local files and for one page of a listing, with optional free and total
 * byte counts.
 */
namespace Brinelor.Desktop.Devices;

/// <summary>设备本地文件视图。</summary>
public sealed record PrinterFileEntry(string Name, string Path, long SizeBytes, bool IsDirectory = false, DateTimeOffset? ModifiedAtUtc = null);

public sealed record PrinterFilePage(IReadOnlyList<PrinterFileEntry> Entries, int PageIndex, bool HasMore, long? FreeBytes = null, long? TotalBytes = null);
