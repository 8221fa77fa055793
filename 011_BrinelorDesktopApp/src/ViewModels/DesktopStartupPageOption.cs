/*
 * Pairs a startup page value with a display label that can be refreshed in place, raising
 * PropertyChanged for Name only when the text differs.
 */
using System.ComponentModel;

using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record DesktopStartupPageOption(DesktopStartupPage Value, string Name) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name
    {
        get;
        private set;
    } = Name;

    /// <summary>
    /// Lets the label be replaced, for example after a language change, without rebuilding the
    /// option.
    /// </summary>
    public void RefreshName(string name)
    {
        if (Name == name)
        {
            return;
        }

        Name = name;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
    }

    public override string ToString() => Name;
}
