namespace Brinelor.Desktop.Update.Core;

/// <summary>软件客户端审计事件载荷。</summary>
public sealed record SoftwareClientEventData(
    string EventType,
    string Result,
    string? Channel = null,
    long? ReleaseSequence = null,
    string? ComponentId = null,
    string? ComponentVersion = null,
    string? RequestPath = null,
    long? BytesTransferred = null,
    string? ErrorCode = null,
    object? Detail = null);
