namespace Brinelor.Desktop.Cad;

/// <summary>Where an item's pose for output comes from: the edit view or the assembly.</summary>
public enum DesktopItemPoseSource
{
    Edit,
    Assembly,
}
