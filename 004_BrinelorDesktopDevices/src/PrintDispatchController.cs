/*
 * Turns a failed print dispatch into something the UI can show. Two records carry the print job
 * context and the target printer's connection settings. A static translator maps an exception to a
 * localized message, a stable failure code and a raw technical detail string. A recognized WPCP
 * error code decides the message and code first. Otherwise the exception type and HTTP status
 * decide them, and the innermost inner exception is used to spot socket failures.
 */
using System.Net;
using System.Net.Sockets;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// 预览画面与任务资料页共用的打印任务上下文。
/// </summary>
public sealed record PrintArtifactReference(
    string? ArtifactId,
    string? GCodePath,
    string? GCodeSha256,
    bool IsReady,
    string? MachineType)
{
    public string? ModelDisplayName { get; init; }
    public string? RequiredMotionBlock { get; init; }
}

/// <summary>
/// 发送任务目标。
/// </summary>
public sealed record PrintDispatchTarget(
    string DisplayName,
    string? MachineType,
    BelrarenProtocolSelection Selection,
    bool IdentityConfirmed,
    WpcpManifest? Manifest = null,
    string? AccessCode = null,
    string? LegacyApiKey = null,
    int UsbBaudRate = 250000,
    int EspControlPort = 5060,
    int EspFilePort = 5050,
    bool LegacyProtocolVerified = false)
{
    /// <summary>
    /// Set only through an object initializer. When omitted it is null, and UsbManagementVersion is
    /// 0.
    /// </summary>
    public string? UsbFirmwareIdentity { get; init; }
    public int UsbManagementVersion { get; init; }
}

public static class PrintDispatchFailureTranslator
{
    /// <summary>
    /// Builds the message, the raw detail and the code in separate passes. The message and the code
    /// use the same precedence: a mapped WPCP error first, then the exception-type switch.
    /// </summary>
    public static PrintDispatchFailurePresentation Translate(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // The innermost exception is computed once. It tells connection failures apart from other
        // HttpRequestException cases and is appended to the raw detail.
        var root = GetRootCause(exception);
        // Only applies when the request exception carries an error code. Codes not in the table
        // give null, so the type-based switch below still runs.
        var wpcp = exception is WpcpRequestException { ErrorCode: not null } request
            ? TranslateWpcpErrorCode(request.ErrorCode, request.ErrorField)
            : null;
        // Arm order matters because the first match wins. Status-specific HttpRequestException
        // patterns come before the bare HttpRequestException arm. FileNotFoundException comes
        // before IOException, since it derives from it. InvalidOperationException shows its own
        // message unchanged.
        var message = wpcp?.Message ?? exception switch
        {
            PrintUploadRecoveryException recovery => recovery.Message,
            GCodeTravelException travel => travel.Message,
            HttpRequestException { StatusCode: HttpStatusCode.Conflict } =>
                "打印机当前正忙或存储卡不可用，请确认打印机处于空闲状态并检查存储卡后重试。",
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } =>
                "打印机拒绝了访问，请重新确认设备身份或访问凭据。",
            HttpRequestException { StatusCode: HttpStatusCode.InsufficientStorage } =>
                "打印机存储空间不足，请删除不需要的文件后重试。",
            HttpRequestException { StatusCode: HttpStatusCode.NotFound } =>
                "打印机不支持当前文件操作接口，或目标文件已不存在，请重新确认设备后再试。",
            HttpRequestException when root is SocketException =>
                "无法连接打印机或发送过程中连接中断，请确认电脑与打印机仍在同一局域网后重试。",
            HttpRequestException => "打印机通信失败，请确认设备在线、地址未变化，并稍后重试。",
            TimeoutException => "打印机响应超时，请确认网络稳定且打印机没有卡在其他任务中。",
            UnauthorizedAccessException => "无法读取要发送的 G-code 文件，请检查文件权限后重试。",
            FileNotFoundException => "要发送的 G-code 文件已不存在，请重新切片后再发送。",
            IOException => "读取 G-code 或向打印机传输文件时发生错误，请检查磁盘和网络后重试。",
            InvalidDataException => "打印机返回了无法识别的数据，文件没有被确认，请重新连接设备后重试。",
            InvalidOperationException => exception.Message,
            _ => "文件发送没有完成，请检查打印机连接后重试。"
        };
        // A 409 response gives "HTTP 409 Conflict · HttpRequestException: <message>". Without a
        // status code the prefix is empty.
        var rawDetail = exception is HttpRequestException http && http.StatusCode is { } status
            ? $"HTTP {(int)status} {status} · "
            : string.Empty;
        rawDetail += $"{exception.GetType().Name}: {exception.Message}";
        // Skipped when the exception has no inner chain, so the same text is not repeated.
        if (!ReferenceEquals(root, exception))
        {
            rawDetail += $" · 根因 {root.GetType().Name}: {root.Message}";
        }

        var translated = new PrintDispatchFailurePresentation(message, rawDetail);
        // Each arm pairs with the matching message arm above. Adding or reordering a case in one
        // switch without the other would give a code that does not match the shown text.
        translated.Code = wpcp?.Code ?? exception switch
        {
            PrintUploadRecoveryException => "dispatch.recovery",
            GCodeTravelException => "dispatch.out_of_travel",
            HttpRequestException { StatusCode: HttpStatusCode.Conflict } => "dispatch.busy",
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } =>
                "dispatch.denied",
            HttpRequestException { StatusCode: HttpStatusCode.InsufficientStorage } => "dispatch.storage",
            HttpRequestException { StatusCode: HttpStatusCode.NotFound } => "dispatch.unsupported",
            HttpRequestException when root is SocketException => "dispatch.connection",
            HttpRequestException => "dispatch.communication",
            TimeoutException => "dispatch.timeout",
            UnauthorizedAccessException => "dispatch.permission",
            FileNotFoundException => "dispatch.file_missing",
            IOException => "dispatch.io",
            InvalidDataException => "dispatch.invalid_data",
            InvalidOperationException => "dispatch.invalid_state",
            _ => "dispatch.failed"
        };
        return translated;
    }

    /// <summary>
    /// errorField only matters for FILE_IO_ERROR, compared ordinally and case-sensitively. "size"
    /// selects the storage-full variant, and any other field, including null, gives the generic
    /// storage I/O case. CORE_OFFLINE and TRANSPORT_ERROR share one code.
    /// </summary>
    private static (string Code, string Message)? TranslateWpcpErrorCode(
        string errorCode,
        string? errorField) => errorCode switch
    {
        "FILE_IO_ERROR" when string.Equals(errorField, "size", StringComparison.Ordinal) => (
            "dispatch.storage_full",
            "打印机 TF 卡空间不足（G-code 和延时录像共用这块空间），请删除打印机上不需要的文件或录像后重试。"),
        "FILE_IO_ERROR" => ("dispatch.storage_io", "打印机存储卡写入失败或空间不足，请清理 TF 卡后重试。"),
        "FILE_EXISTS" => ("dispatch.file_exists", "打印机上已有同名文件，未覆盖。请稍后重新发送，或在打印机上删除旧文件。"),
        "INVALID_STATE" => ("dispatch.device_not_idle", "打印机当前不空闲（可能正在打印），请在打印结束后再发送。"),
        "BUSY" => ("dispatch.device_busy", "打印机正在执行其他操作，请稍后再发送。"),
        "STORAGE_UNAVAILABLE" => ("dispatch.storage_unavailable", "打印机存储卡不可用，请检查 TF 卡后重试。"),
        "PRINTER_ERROR" => ("dispatch.printer_error", "打印机处于错误状态，请先在打印机上处理后再发送。"),
        "CORE_OFFLINE" or "TRANSPORT_ERROR" => (
            "dispatch.core_offline",
            "打印机运动控制尚未就绪，请稍后重试。"),
        "REQUEST_TOO_LARGE" => ("dispatch.file_too_large", "文件超过打印机允许的大小。"),
        "FILE_NOT_FOUND" => ("dispatch.remote_file_missing", "打印机上找不到要打印的文件，请重新发送。"),
        _ => null
    };

    /// <summary>
    /// Follows InnerException to the end of the chain. An exception with no inner exception is
    /// returned as itself.
    /// </summary>
    private static Exception GetRootCause(Exception exception)
    {
        Exception current = exception;
        while (current.InnerException is not null)
        {
            current = current.InnerException;
        }

        return current;
    }
}
