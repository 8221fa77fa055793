/*
 * Describes one form input by id, default text, unit and optional choices, with numeric range and
 * integer flags set at init.
 */
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>命令表单的一个可选输入。绑定仍需执行引导中的同一输入规则。</summary>
public sealed record CadAdvancedInputField(
    string Id,
    string DefaultValue,
    string Unit = "",
    IReadOnlyList<string>? Choices = null)
{
    public bool IsNumeric { get; init; }
    public double Minimum { get; init; }
    public double Maximum { get; init; }
    public bool IsInteger { get; init; }
}
