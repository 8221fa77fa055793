namespace Brinelor.Desktop.Resources;

/// <summary>The work a classified resource failure came from.</summary>
public enum ResourceOperation
{
    HardwareView,
}
