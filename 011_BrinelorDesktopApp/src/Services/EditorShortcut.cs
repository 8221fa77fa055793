namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Editor commands reachable by keyboard; <see cref="EditorShortcutPolicy"/> maps key presses to
/// them and None means no shortcut matched.
/// </summary>
internal enum EditorShortcut
{
    None,
    SelectAll,
    Copy,
    Paste,
    Delete,
    Undo,
    Redo,
    Save,
    Duplicate,
    DropToPlate,
    InsertText,
    New,
    Open
}
