/*
 * Pairs a value with a label; ToString returns the label for default display.
 */
namespace Brinelor.Desktop.App.ViewModels;

public sealed record ViewportDimensionGroupOption(string Value, string Label)
{
    public override string ToString() => Label;
}
