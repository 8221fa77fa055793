/*
 * Classifies failures met while reading design progress. One predicate decides which exception
 * types count as read failures. Describe maps an exception to a sync issue with a kind, a
 * sanitised code, an optional HTTP status and a fixed Chinese summary. The issue also records the
 * phase, the current UTC time and the last success time.
 */
using System.Text.Json;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.AiClient.Unified;

namespace Brinelor.Desktop.AiCad;

internal static class AiCadProgressFailure
{
    internal static bool IsReadFailure(Exception error) =>
        error is CadUnifiedException or HttpRequestException or IOException or InvalidDataException
            or JsonException or OperationCanceledException;

    internal static AiCadSyncIssue Describe(
        Exception error,
        string phase,
        DateTimeOffset? lastSuccess = null)
    {
        // Arms are tested in order, so the 401, 403 and 429 cases must stay above the general
        // CadUnifiedException arm; other types, such as IOException, fall to the io case.
        var (kind, code, status, summary) = error switch
        {
            CadUnifiedException { Status: 401 } =>
                ("authentication", "LOGIN_REQUIRED",
                    (int?)401, "登录已失效，请重新登录后查看原设计。"),
            CadUnifiedException { Status: 403 } =>
                ("permission", "ACCESS_DENIED",
                    (int?)403, "当前账号暂不能读取此设计，请核对登录账号。"),
            CadUnifiedException { Status: 429 } =>
                ("rate_limit", "READ_RATE_LIMIT",
                    (int?)429, "进度读取暂受限制，将稍后核对原任务。"),
            CadUnifiedException typed => (
                "service", SafeCode(typed.Code), typed.Status,
                "设计服务暂未返回可用状态，已保留最后取得的结果。"),
            InvalidDataException typed => (
                "protocol", SafeCode(typed.Message, "READ_RESPONSE_INVALID"), (int?)null,
                "进度数据暂无法读取，已保留最后取得的结果。"),
            JsonException => ("protocol", "READ_RESPONSE_INVALID",
                (int?)null, "进度数据暂无法读取，已保留最后取得的结果。"),
            OperationCanceledException => ("timeout", "READ_TIMEOUT",
                (int?)null, "本次进度读取超时，将稍后核对原任务。"),
            HttpRequestException => (
                "connectivity", "READ_CONNECTION_FAILED",
                (int?)null, "暂时无法连接设计服务，已保留原任务和已有草稿。"),
            _ => ("io", "READ_IO_FAILED",
                (int?)null, "本次读取暂未完成，已保留原任务和已有草稿。")
        };
        // The timestamp is taken in UTC when the issue is described.
        return new(kind, code, status, phase, DateTimeOffset.UtcNow,
            lastSuccess, summary);
    }

    /// <summary>
    /// Accepts only 1–96 characters of uppercase ASCII letters, digits and underscores. Free-text,
    /// empty or overlong codes or messages become the fallback, so an InvalidDataException with
    /// message "Bad json" yields READ_RESPONSE_INVALID.
    /// </summary>
    private static string SafeCode(
        string code,
        string fallback = "READ_SERVICE_ERROR") =>
        code.Length is > 0 and <= 96 &&
            code.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_')
            ? code : fallback;
}
