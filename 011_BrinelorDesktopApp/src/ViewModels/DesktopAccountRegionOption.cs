/*
 * Pairs an account region value with a display label that can be renamed in place, notifying bound
 * views only on a real change.
 */
using System.ComponentModel;

using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record DesktopAccountRegionOption(DesktopAccountRegion Value, string Name) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name
    {
        get;
        private set;
    } = Name;

    public void RefreshName(string name)
    {
        // Ordinal comparison: a change in letter case alone counts as a new name.
        if (string.Equals(Name, name, StringComparison.Ordinal))
        {
            return;
        }

        Name = name;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
    }

    public override string ToString() => Name;
}
