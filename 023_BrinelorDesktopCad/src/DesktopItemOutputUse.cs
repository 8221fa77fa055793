namespace Brinelor.Desktop.Cad;

/// <summary>What the items are output for; manufacturing takes printable items only.</summary>
public enum DesktopItemOutputUse
{
    Manufacturing,
    Download,
}
