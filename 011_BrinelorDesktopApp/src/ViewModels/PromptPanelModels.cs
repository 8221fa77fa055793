/*
 * Small bindable option objects for selection controls. Their display text can be replaced after
 * construction, and they raise PropertyChanged only when the new text actually differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record SegmentedOption(string DisplayName, string AutomationId) : INotifyPropertyChanged
{
    /// <summary>
    /// Redeclaring the positional DisplayName with a private setter lets RefreshDisplayName update
    /// it while outside code can only read it.
    /// </summary>
    public string DisplayName { get; private set; } = DisplayName;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void RefreshDisplayName(string name)
    {
        if (DisplayName == name)
        {
            return;
        }

        DisplayName = name;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
    }

    /// <summary>
    /// Controls that render an item through ToString show the current, possibly refreshed, name.
    /// </summary>
    public override string ToString() => DisplayName;
}

public sealed class PrinterFilamentActionOption : INotifyPropertyChanged
{
    public PrinterFilamentActionOption(
        string displayName,
        string description,
        PriraFen.Core.Printers.Filament.FilamentOperationKind value)
    {
        DisplayName = displayName;
        Description = description;
        Value = value;
    }

    public string DisplayName { get; private set; }
    public string Description { get; private set; }
    public PriraFen.Core.Printers.Filament.FilamentOperationKind Value { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Each text is compared and notified on its own, so changing only the description raises a
    /// single PropertyChanged for Description and none for DisplayName.
    /// </summary>
    internal void RefreshText(string displayName, string description)
    {
        if (DisplayName != displayName)
        {
            DisplayName = displayName;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
        }

        if (Description != description)
        {
            Description = description;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
        }
    }

    public override string ToString() => DisplayName;
}
