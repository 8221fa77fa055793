using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 发送前体检项展示数据。
/// </summary>
/// <param name="Id">稳定项目标识。</param>
/// <param name="Passed">是否已通过。</param>
/// <param name="Severity">通过状态下仍保留的提示级别。</param>
/// <param name="DisplayTitle">任务面板展示名称。</param>
/// <param name="Message">展示消息。</param>
public sealed record SendPreflightCheckPresentation(
    string Id,
    bool Passed,
    PrintPreflightSeverity Severity,
    string DisplayTitle,
    string Message);
