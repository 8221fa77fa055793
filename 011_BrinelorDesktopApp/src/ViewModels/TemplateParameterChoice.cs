/*
 * A fixed choice value whose display label can be changed in place. Changing the label raises a
 * DisplayName notification, and ToString returns the label.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace Brinelor.Desktop.App.ViewModels;
public sealed class TemplateParameterChoice(string value, string displayName) : ObservableObject
{
    private string _displayName = displayName;
    public string Value { get; } = value;
    public string DisplayName => _displayName;
    internal void RefreshDisplayName(string text) => SetProperty(ref _displayName, text, nameof(DisplayName));
    public override string ToString() => DisplayName;
}
