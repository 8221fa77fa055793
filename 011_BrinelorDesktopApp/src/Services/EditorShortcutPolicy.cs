/*
 * Maps key presses to editor actions and maps actions back to display gestures, using Meta as the
 * command modifier on macOS and Control elsewhere. Match tries bare keys first, then Shift plus
 * command for redo, and then refuses any modifier set other than the bare command modifier before
 * it looks at the letter. Gesture is the reverse mapping, and every gesture it returns is one that
 * Match accepts for the same action, so the two switches must be changed together.
 */
namespace Brinelor.Desktop.App.Services;

internal sealed class EditorShortcutPolicy
{
    /// <summary>
    /// Built once from the running OS; a caller that needs the other platform's bindings constructs
    /// its own instance.
    /// </summary>
    internal static EditorShortcutPolicy Current { get; } = new(OperatingSystem.IsMacOS());

    private readonly bool _isMac;
    public EditorShortcutPolicy(bool isMac) => _isMac = isMac;

    internal Avalonia.Input.KeyModifiers CommandModifier =>
        _isMac ? Avalonia.Input.KeyModifiers.Meta : Avalonia.Input.KeyModifiers.Control;

    internal EditorShortcut Match(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers)
    {
        // Only the exact empty modifier set counts here, so Shift+Delete falls through and ends as
        // None. On macOS, Backspace also deletes.
        if (modifiers == Avalonia.Input.KeyModifiers.None &&
            (key == Avalonia.Input.Key.Delete || (_isMac && key == Avalonia.Input.Key.Back)))
        {
            return EditorShortcut.Delete;
        }

        // A bare D drops to the plate, while the command modifier with D duplicates; the modifiers
        // alone tell them apart.
        if (modifiers == Avalonia.Input.KeyModifiers.None && key == Avalonia.Input.Key.D)
            return EditorShortcut.DropToPlate;

        // Cmd+Shift+Z — standard redo on macOS, distinct from the Ctrl+Y family.
        if (modifiers == (CommandModifier | Avalonia.Input.KeyModifiers.Shift)
            && key == Avalonia.Input.Key.Z)
        {
            return EditorShortcut.Redo;
        }

        // The comparison is exact, so Ctrl+Shift+A or Cmd+Alt+C return None rather than a partial
        // match, and on macOS Control alone matches nothing.
        if (modifiers != CommandModifier) return EditorShortcut.None;

        // On macOS, Cmd+Y falls to the default and returns None, because redo there is only
        // Cmd+Shift+Z.
        return key switch
        {
            Avalonia.Input.Key.A => EditorShortcut.SelectAll,
            Avalonia.Input.Key.C => EditorShortcut.Copy,
            Avalonia.Input.Key.V => EditorShortcut.Paste,
            Avalonia.Input.Key.Z => EditorShortcut.Undo,
            Avalonia.Input.Key.Y when !_isMac => EditorShortcut.Redo,
            Avalonia.Input.Key.S => EditorShortcut.Save,
            Avalonia.Input.Key.D => EditorShortcut.Duplicate,
            _ => EditorShortcut.None
        };
    }

    /// <summary>
    /// Throws for None and for any action not listed.
    /// </summary>
    internal Avalonia.Input.KeyGesture Gesture(EditorShortcut shortcut) => shortcut switch
    {
        EditorShortcut.SelectAll => new(Avalonia.Input.Key.A, CommandModifier),
        EditorShortcut.Copy => new(Avalonia.Input.Key.C, CommandModifier),
        EditorShortcut.Paste => new(Avalonia.Input.Key.V, CommandModifier),
        EditorShortcut.Delete => new(_isMac ? Avalonia.Input.Key.Back : Avalonia.Input.Key.Delete,
            Avalonia.Input.KeyModifiers.None),
        EditorShortcut.Undo => new(Avalonia.Input.Key.Z, CommandModifier),
        EditorShortcut.Redo => _isMac
            ? new Avalonia.Input.KeyGesture(Avalonia.Input.Key.Z,
                CommandModifier | Avalonia.Input.KeyModifiers.Shift)
            : new(Avalonia.Input.Key.Y, CommandModifier),
        EditorShortcut.Save => new(Avalonia.Input.Key.S, CommandModifier),
        EditorShortcut.Duplicate => new(Avalonia.Input.Key.D, CommandModifier),
        EditorShortcut.DropToPlate => new(Avalonia.Input.Key.D, Avalonia.Input.KeyModifiers.None),
        _ => throw new ArgumentOutOfRangeException(nameof(shortcut))
    };
}
