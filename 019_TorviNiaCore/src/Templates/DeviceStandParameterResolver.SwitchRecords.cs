/*
 * Records for a device stand switch: its lines, each a code with arguments, and its options, each
 * also carrying parameter values.
 */
namespace TorviNia.Core.Templates;

public static partial class DeviceStandParameterResolver
{
}

public sealed record DeviceStandSwitchLine(string Code, IReadOnlyList<string> Args)
{
    /// <summary>A line from its code and the arguments of its phrase.</summary>
    public DeviceStandSwitchLine(string code, params string[] args) : this(code, (IReadOnlyList<string>)args) { }
}
public sealed record DeviceStandSwitchOption(string Code, IReadOnlyList<string> Args, Dictionary<string, TemplateParameterValue> Values);

public sealed record DeviceStandSwitch(
    IReadOnlyList<DeviceStandSwitchLine> Lines,
    IReadOnlyList<DeviceStandSwitchOption> Options,
    IReadOnlyList<string>? Overwrite = null)
{
    /// <summary>
    /// Takes the first option's values, so at least one option must exist.
    /// </summary>
    public Dictionary<string, TemplateParameterValue> Values => Options[0].Values;
    /// <summary>
    /// True only when two or more options exist.
    /// </summary>
    public bool NeedsChoice => Options.Count > 1;
}
