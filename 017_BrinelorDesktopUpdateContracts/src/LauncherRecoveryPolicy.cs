/*
 * Maps each launcher failure reason to fixed dialog content: a title, a message, guidance text and
 * three buttons, each button tied to a recovery action. Every reason shown ends with Exit as the
 * third button. Install or state damage puts Repair first and Update second. Startup and
 * debug-build failures put a retry first. An unavailable update manager offers a retry of that
 * manager and a way to open the install directory.
 */
namespace Brinelor.Desktop.Update.Contracts;

/// <summary>
/// Pairs a button label with the recovery action the caller should run when that button is chosen.
/// </summary>
public sealed record LauncherRecoveryButton(
    string Text,
    LauncherRecoveryAction Action);

/// <summary>
/// The three buttons have fixed slots, and this policy fills each one for every reason it handles.
/// </summary>
public sealed record LauncherFailurePresentation(
    string Title,
    string Message,
    string Guidance,
    LauncherRecoveryButton Primary,
    LauncherRecoveryButton Secondary,
    LauncherRecoveryButton Tertiary);

public static class LauncherRecoveryPolicy
{
    /// <summary>
    /// Any reason without an arm, including an undefined numeric value cast to the enum, throws
    /// ArgumentOutOfRangeException. A new reason therefore needs its own arm here.
    /// </summary>
    public static LauncherFailurePresentation Describe(LauncherFailureReason reason)
        => reason switch
        {
            LauncherFailureReason.NoAvailableVersion => new(
                "无法启动 Brinelor Desktop",
                "当前安装文件缺失或损坏，并且没有可回退的可用版本。",
                "请打开更新管理器进行修复；如果修复失败，可检查并安装最新版本。",
                new("打开更新管理器修复", LauncherRecoveryAction.Repair),
                new("检查并安装更新", LauncherRecoveryAction.Update),
                new("退出", LauncherRecoveryAction.Exit)),
            LauncherFailureReason.StartupStateDamaged => new(
                "无法启动 Brinelor Desktop",
                "软件的启动状态或安装信息已经损坏。",
                "请打开更新管理器进行修复；如果修复失败，请重新运行完整安装包。",
                new("打开更新管理器修复", LauncherRecoveryAction.Repair),
                new("检查并安装更新", LauncherRecoveryAction.Update),
                new("退出", LauncherRecoveryAction.Exit)),
            LauncherFailureReason.ApplicationStartupFailed => new(
                "无法启动 Brinelor Desktop",
                "程序在启动过程中意外退出，未能进入主界面。",
                "你可以重新启动；如果问题仍然存在，请使用更新管理器修复。",
                new("重新启动", LauncherRecoveryAction.RetryApplication),
                new("打开更新管理器修复", LauncherRecoveryAction.Repair),
                new("退出", LauncherRecoveryAction.Exit)),
            LauncherFailureReason.DebugBuildInvalid => new(
                "无法启动 Brinelor Desktop",
                "Debug 构建清单或主程序校验失败。",
                "请重新生成 Debug 程序；也可以打开程序目录检查构建输出。",
                new("重新尝试", LauncherRecoveryAction.RetryApplication),
                new("打开程序目录", LauncherRecoveryAction.OpenInstallDirectory),
                new("退出", LauncherRecoveryAction.Exit)),
            LauncherFailureReason.UpdateManagerUnavailable => new(
                "更新管理器无法启动",
                "用于修复或升级的软件组件缺失、损坏或没有正常启动。",
                "请重新尝试；如果仍然失败，请重新运行 Brinelor Desktop 完整安装包。",
                new("重新尝试", LauncherRecoveryAction.RetryUpdateManager),
                new("打开安装目录", LauncherRecoveryAction.OpenInstallDirectory),
                new("退出", LauncherRecoveryAction.Exit)),
            _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
        };
}
