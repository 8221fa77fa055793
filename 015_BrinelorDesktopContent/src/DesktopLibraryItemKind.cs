/*
 * Classifies library items by content kind and by local or gallery origin.
 */
namespace Brinelor.Desktop.Content;

public enum DesktopLibraryItemKind
{
    Project,
    Model,
    GeneratedModel,
    GCode
}

public enum DesktopLibraryItemSource
{
    Local,
    Gallery
}
