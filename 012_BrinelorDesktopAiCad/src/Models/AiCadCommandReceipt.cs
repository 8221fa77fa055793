namespace Brinelor.Desktop.AiCad.Models;

/// <summary>명령 수령 확인.</summary>
public sealed record AiCadCommandReceipt(
    string CommandId,
    bool Accepted,
    string DesignId,
    string? RejectReason);
