namespace Brinelor.Desktop.Devices;

/// <summary>
/// Whether the print starts after the upload or the file is only stored.
/// </summary>
public enum PrintSubmissionMode
{
    UploadAndStart,
    UploadOnly
}
