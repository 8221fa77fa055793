/*
 * An option in a login region list whose label can be replaced in place while the value and
 * automation id stay fixed.
 */
using System.ComponentModel;

namespace Brinelor.Desktop.App.Controls;

public sealed record PpLoginRegionOption(
    string Value,
    string Label,
    string AutomationId) : INotifyPropertyChanged
{
    public string Value { get; init; } = Value;
    public string AutomationId { get; init; } = AutomationId;
    public string Label { get; private set; } = Label;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged only when the text really differs, so bound views update without
    /// needless notifications.
    /// </summary>
    internal void RefreshLabel(string label)
    {
        if (Label == label) return;
        Label = label;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
    }

    /// <summary>
    /// Controls that display the item as text show the current label.
    /// </summary>
    public override string ToString() => Label;
}
