/*
 * Defines the CAD editor mode choices and the reference modes the CAD view can follow.
 */
namespace Brinelor.Desktop.Content;

public enum DesktopCadEditorModePreference
{
    Simple,
    Professional,
    Assembly
}

public enum DesktopCadReferenceModePreference
{
    FollowSlicingTarget,
    PrinterProfile,
    Custom,
    Generic
}
