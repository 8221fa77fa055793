using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// One option of a tab strip, segmented control or select box: its shown label, an optional
/// count badge, whether it can be chosen, its localization key and the value it stands for.
/// The label can be replaced when the language changes; bound views follow it.
/// </summary>
public sealed class PpTabItem(
    string Label,
    int? Count = null,
    bool IsEnabled = true,
    string? LocalizationKey = null,
    object? Value = null) : ObservableObject
{
    private string _label = Label;

    public string Label
    {
        get => _label;
        private set => SetProperty(ref _label, value);
    }

    public int? Count { get; } = Count;

    public bool IsEnabled { get; } = IsEnabled;

    public string? LocalizationKey { get; } = LocalizationKey;

    public object? Value { get; } = Value;

    public void UpdateDisplayLabel(string label) => Label = label;
}
