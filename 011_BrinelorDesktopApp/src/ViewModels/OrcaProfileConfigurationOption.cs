/*
 * Pairs a profile name with an optional user configuration; a null configuration marks the
 * built-in baseline, otherwise the detail text counts its overrides.
 */
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record OrcaProfileConfigurationOption(
    string Name,
    OrcaUserProfileConfiguration? Configuration)
{
    public bool IsBuiltIn => Configuration is null;
    public string SourceText => IsBuiltIn ? "内置配置" : "用户配置";
    public string DetailText => IsBuiltIn ? "随软件提供 · 只读基线" : $"{Configuration!.Overrides.Count} 个参数覆盖 · 保存在本机";
}
