namespace Brinelor.Desktop.Cad;

/// <summary>Why an assembly item is left out of the printed output.</summary>
public enum DesktopAssemblyExclusionReason
{
    NotSelected,
    Unassigned,
    Purchased,
    Reference,
    Printed,
}
