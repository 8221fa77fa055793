/*
 * Supplies a fixed reference printer and a build-space choice for each account, kept in the host
 * preferences. The choice is stored as JSON under a key that includes the account scope. An
 * absent, null or unreadable entry means following the default 100 × 100 × 100 build space.
 * Candidates lists the offered choices, and the follow option carries no value.
 */
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace Brinelor.Desktop.AiCad;

/// <summary>构建空间候选</summary>
public sealed record DesktopAiCadBuildSpaceOption(
    string Id,
    string Title,
    CadBuildSpace? Value);

/// <summary>参考打印机与构建空间</summary>
public sealed class DesktopAiCadPrinterContext
{
    public static CadDesignPrinter ReferencePrinter { get; } = new(
        "tina2c-reference",
        "Tina2C",
        "host-default",
        100,
        100,
        100);
    public static CadBuildSpace FollowBuildSpace { get; } = new(
        "Tina2C",
        100,
        100,
        100);

    private IDesktopAiCadHost host;
    public DesktopAiCadPrinterContext(IDesktopAiCadHost host)
    {
        this.host = host;
    }

    /// <summary>当前账户的尺寸取值键</summary>
    private string Key => "aicad.build-space." + host.CurrentAccountScope;

    /// <summary>当前参考打印机</summary>
    public CadDesignPrinter CurrentPrinter()
    {
        // Each call copies the static reference printer with a safety policy set and validates the
        // copy, leaving the static instance unchanged.
        var printer = ReferencePrinter with
        {
            SafetyPolicy = "draft-first-v4.1"
        };
        printer.Validate();
        return printer;
    }

    public CadBuildSpace CurrentBuildSpace()
    {
        return Selected ?? FollowBuildSpace;
    }
    public CadBuildSpace? Selected
    {
        get
        {
            try
            {
                // JSON "null" 是跟随当前参考空间的显式值且可以成功反序列化
                // 为 null；只有尺寸损坏才应回退到默认跟随空间。
                var value = JsonSerializer.Deserialize<CadBuildSpace>(host.Preferences.Get(Key, "null"));
                // If Validate throws InvalidDataException, the stored value is handled like
                // corrupt JSON: null is returned, and CurrentBuildSpace falls back to the follow
                // space.
                value?.Validate();
                return value;
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException)
            {
                return null;
            }
        }
        set
        {
            // Validates before writing, so an invalid space is not stored; null serializes to the
            // JSON null that the getter reads back as follow.
            value?.Validate();
            host.Preferences.Set(Key, JsonSerializer.Serialize(value));
        }
    }
    /// <summary>
    /// The list is rebuilt and its titles are localized again on each access.
    /// </summary>
    public IReadOnlyList<DesktopAiCadBuildSpaceOption> Candidates => [
        new("Current", host.Localize("跟随当前打印机"), null),
        new("200", host.Localize("20 × 20 × 20 cm"), new("20 cm 空间", 200, 200, 200)),
        new("300", host.Localize("30 × 30 × 30 cm"), new("30 cm 空间", 300, 300, 300))];
}
