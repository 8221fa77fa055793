/*
 * Turns message keys into user-facing text. A key is looked up in a fixed table of Chinese source
 * strings, passed through the host's localizer, and then formatted with any arguments. Error text
 * maps the codes carried by the unified client's typed exceptions onto those keys, and uses a
 * caller-supplied key for every other error.
 */
using TorviNia.AiClient.Unified;

namespace Brinelor.Desktop.AiCad;

internal static class AiCadLibraryText
{
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive; entries with placeholders, such as Remaining
    /// with {0}, need format arguments.
    /// </summary>
    private static readonly Dictionary<string, string> Source = new(StringComparer.Ordinal)
    {
        ["ActiveCannotRemove"] = "请先处理正在进行的设计，再移出列表。",
        ["CacheInvalid"] = "部分缓存无法读取，本机工程仍保留。",
        ["Cancelled"] = "已取消",
        ["CloudDeleted"] = "云端工程已删除，不能继续恢复。已保存到本机的文件仍保留。",
        ["CloudExpired"] = "云端工程已到期，不能继续恢复。已保存到本机的文件仍保留。",
        ["DownloadUnavailable"] = "服务暂未开放兼容的下载协议，请稍后再试。",
        ["EditFailed"] = "未完成修改，请检查名称或稍后重试；原设计保留。",
        ["Expired"] = "模型已过期",
        ["Generating"] = "正在生成",
        ["HistoryFailed"] = "暂时无法读取修改记录，请稍后重试。",
        ["LoadFailed"] = "暂时无法读取云端设计，已显示内容仍保留。",
        ["LocalDesign"] = "本机设计",
        ["NameInvalid"] = "名称请输入 1–80 个字符。",
        ["NeedInfo"] = "待补充要求",
        ["NoModel"] = "未生成模型 · 可查看记录",
        ["ObjectPublishing"] = "文件仍在发布，请稍后重试下载，无需重新生成。",
        ["OpenFailed"] = "暂时无法打开这个设计，原文件仍保留。可稍后重试。",
        ["PartialPrefix"] = "部分完成 · ",
        ["ProjectLimitReached"] = "云端工程名额已满。请删除不需要的云端工程；隐藏或删除单个版本不会释放名额。",
        ["ReadFailed"] = "暂时无法读取，请重试。",
        ["ReadLater"] = "暂时无法读取，请稍后刷新。本机工程已保留。",
        ["Remaining"] = "可查看 · 剩余 {0} 天",
        ["SavePending"] = "待保存",
        ["Saved"] = "已保存",
        ["SavedUnavailable"] = "暂无可打开的保存版本",
        ["Unsaved"] = "有未保存的修改"
    };

    public static string LText(
        IDesktopAiCadHost host,
        string key,
        params object[] values)
    {
        // An unknown key becomes its own text, so a missing entry shows the key instead of
        // throwing.
        var english = Source.GetValueOrDefault(key, key);
        // With a null host, or a localizer that returns null, the table text is used unchanged.
        var zh = host?.Localize(english) ?? english;
        // Formatting runs only when arguments are passed, so braces in argument-free text are
        // never parsed; Remaining with 3 replaces {0} with 3.
        return values.Length == 0 ? zh : string.Format(zh, values);
    }

    public static string ErrorText(
        IDesktopAiCadHost host,
        Exception error,
        string fallback)
    {
        // Untyped errors and unrecognised codes both resolve to the fallback key; two expiry codes
        // share CloudExpired and two download codes share DownloadUnavailable.
        return error is not CadUnifiedException typed
            ? LText(host, fallback)
            : LText(
                host,
                typed.Code switch
                {
                    "PROJECT_COUNT_LIMIT" => "ProjectLimitReached",
                    "PROJECT_EXPIRED" or "PROJECT_FILE_EXPIRED" => "CloudExpired",
                    "PROJECT_DELETED" => "CloudDeleted",
                    "OBJECT_NOT_READY" => "ObjectPublishing",
                    "OBJECT_DOWNLOADS_UNAVAILABLE"
                        or "OBJECT_DOWNLOAD_PROTOCOL_UNSUPPORTED" =>
                        "DownloadUnavailable",
                    _ => fallback
                });
    }
}
