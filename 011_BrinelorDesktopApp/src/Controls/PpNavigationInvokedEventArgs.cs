namespace Brinelor.Desktop.App.Controls;

/// <summary>Names the navigation item the user invoked by its key.</summary>
public sealed class PpNavigationInvokedEventArgs(string key) : EventArgs
{
    public string Key { get; } = key;
}
