using System;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// What the G-code export result dialog shows: success or failure, the file name and full path,
/// and for a failure the guidance and the system's own message (GCodeExportFailureDetails).
/// </summary>
public sealed class GCodeExportResultDialogViewModel
{
    public GCodeExportResultDialogViewModel(
        IDesktopLocalizationService texts,
        bool succeeded,
        string fileName,
        string fullPath,
        GCodeExportFailureDetails? failureDetails = null)
    {
        ArgumentNullException.ThrowIfNull(texts);
        IsSuccess = succeeded;
        FileName = fileName;
        FilePath = fullPath;
        Title = texts[succeeded ? "Export.Progress.Complete" : "Export.Progress.Failed"];
        StatusMessage = texts[succeeded ? "ExportResult.Success" : "ExportResult.Failure"];
        ErrorMessage = failureDetails?.Guidance ?? string.Empty;
        SystemMessage = failureDetails?.SystemMessage ?? string.Empty;
    }

    public string Title { get; }

    public bool IsSuccess { get; }

    public bool IsFailure => !IsSuccess;

    public string StatusMessage { get; }

    public string FileName { get; }

    public string FilePath { get; }

    public string ErrorMessage { get; }

    public string SystemMessage { get; }
}
