namespace Brinelor.Desktop.AiCad;

/// <summary>An imported file linked to both a local project and a Cloud project, with its transfer state.</summary>
public sealed record AiCadFileTransfer(
    Guid Id,
    string FileName,
    string LocalProjectId,
    bool Conflict,
    bool Expired,
    Guid CloudProjectId,
    bool Closed = false,
    string? ClosedReason = null);
