/*
 * Groups seven size values into an immutable record that compares by value.
 */
namespace TorviNia.Core.Templates;

public sealed record BearingHousingHardwareSizes(
    double ScrewD,
    double ScrewHeadD,
    double ScrewHeadH,
    double NutAf,
    double NutH,
    double ToolD,
    double ToolL
)
{
    /// <summary>
    /// NaN or infinity in either tool dimension makes the tool count as unknown.
    /// </summary>
    public bool ToolKnown => double.IsFinite(ToolD) && double.IsFinite(ToolL);
}
