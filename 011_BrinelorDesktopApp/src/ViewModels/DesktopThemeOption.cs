/*
 * Pairs a theme preference value with a display label that can be refreshed in place, raising
 * PropertyChanged for Name only when the text differs.
 */
using System.ComponentModel;

using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record DesktopThemeOption(DesktopThemePreference Value, string Name) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name
    {
        get;
        private set;
    } = Name;

    public void RefreshName(string name)
    {
        if (Name == name)
        {
            return;
        }

        Name = name;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
    }

    /// <summary>
    /// Returning the label lets a list show it without a template.
    /// </summary>
    public override string ToString() => Name;
}
