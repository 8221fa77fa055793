/*
 * Represents one palette entry: a display name, a color string and the brush parsed from it, plus
 * a command and a selection flag that notify bindings when they change.
 */
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>A color value shown directly by the palette combo box.</summary>
public sealed class PpColorPaletteOption : INotifyPropertyChanged
{
    private bool _isSelected;

    public PpColorPaletteOption(string name, string value, string automationId, ICommand selectCommand)
    {
        Name = name;
        Value = value;
        AutomationId = automationId;
        SelectCommand = selectCommand;
        // A value that cannot be parsed gives a transparent brush rather than an exception; the
        // brush is set once here, since Value never changes.
        Brush = Color.TryParse(value, out var color) ? new SolidColorBrush(color) : Brushes.Transparent;
    }

    public string Name { get; private set; }
    internal string? LocalizationKey { get; init; }

    /// <summary>
    /// Nothing is raised when the name is the same; otherwise AccessibleName is raised as well,
    /// because it is built from Name.
    /// </summary>
    internal void RefreshName(string name)
    {
        if (Name == name)
        {
            return;
        }

        Name = name;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccessibleName)));
    }
    public string AccessibleName => $"{Name} {Value}";
    public string Value { get; }
    public IBrush Brush { get; }
    public string AutomationId { get; }
    public ICommand SelectCommand { get; }

    public bool IsSelected
    {
        get => _isSelected;
        internal set
        {
            // Equal values return early, so bindings see no change that did not happen.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
