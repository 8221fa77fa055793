/*
 * Handles a diagnostic launch mode that writes an indented JSON summary of login configuration to
 * a file. When the command-line flag is present, it resolves the global and China door options and
 * the default gallery options, and builds an account session with no credential store. It then
 * records boolean configuration and session flags and a fixed result message at an absolute path
 * taken from an environment variable. A true return only means the flag was seen, whether or not a
 * file was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Services;

/// <summary>真实应用进程的登录运行时状态；诊断原始账号服务地址，交付物仅保留配置结论。</summary>
public static class AccountRuntimeDiagnostics
{
    private const string DiagnosticArgument = "--account-diagnostic";

    /// <summary>按显式参数和绝对状态文件写入，不影响普通启动。</summary>
    public static async Task<bool> TryRunAsync(
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken = default)
    {
        // The flag match is ordinal and exact. Without it the method returns false and nothing
        // else is touched.
        if (!arguments.Contains(DiagnosticArgument, StringComparer.Ordinal))
        {
            return false;
        }
        string? statusPath = System.Environment.GetEnvironmentVariable(
            "BRINELOR_DESKTOP_ACCOUNT_STATUS_FILE");
        // A missing, blank or relative path still returns true, because the flag was consumed, but
        // nothing is written.
        if (string.IsNullOrWhiteSpace(statusPath) || !System.IO.Path.IsPathFullyQualified(statusPath))
        {
            return true;
        }
        DesktopDoorOptionsResolver resolver = new();
        DesktopDoorOptions global = resolver.Resolve(DesktopAccountRegion.Global);
        DesktopDoorOptions china = resolver.Resolve(DesktopAccountRegion.China);
        // Only the scheme of this gallery's base address is read below. The temp subfolder is just
        // the required root argument.
        DesktopGalleryOptions gallery = DesktopGalleryOptions.CreateDefault(Path.Combine(Path.GetTempPath(), "brinelor-desktop-account-diagnostic"));
        DesktopAccountSession session = new((DesktopAccountCredentialStore?)null);
        // The anonymous type's property names become the JSON keys. Only flags and fixed strings
        // are stored, and SessionPresent reports whether a token exists without writing it.
        var status = new
        {
            GlobalConfigured = global.IsConfigured,
            GlobalHttps = global.BaseAddress?.Scheme == Uri.UriSchemeHttps,
            GlobalDebugLoopback = global.UsesApprovedChinaHttpTransport,
            ChinaConfigured = china.IsConfigured,
            ChinaHttps = china.BaseAddress?.Scheme == Uri.UriSchemeHttps,
            ChinaDebugLoopback = china.UsesApprovedHongKongHttpTransport,
            GalleryHttps = gallery.BaseAddress.Scheme == Uri.UriSchemeHttps,
            AuthenticatedState = session.Snapshot.IsAuthenticated,
            SessionPresent = session.GetAccessToken() is not null,
            CredentialStorage = OperatingSystem.IsWindows()
                ? "WindowsDpapiCurrentUser"
                : "ProcessMemoryOnly",
            ConfigurationSource = "BuildMetadataOrProcessEnvironment",
            Result = global.IsConfigured && china.IsConfigured
                ? "国内区与海外区登录配置均已满足；传输方式见区域诊断字段，诊断未提交账号或密码。"
                : "一个或多个登录区域配置不完整；诊断未提交账号或密码。"
        };
        string target = Path.GetFullPath(statusPath);
        // The parent directory is created first so the write does not fail on a missing folder. A
        // path with no directory part, such as a root, throws instead.
        Directory.CreateDirectory(Path.GetDirectoryName(target)
            ?? throw new InvalidOperationException("账号诊断路径缺少目录。"));
        // This replaces any existing file at the target.
        await File.WriteAllTextAsync(target, JsonSerializer.Serialize(
            status,
            new JsonSerializerOptions { WriteIndented = true }),
            cancellationToken);
        return true;
    }
}
