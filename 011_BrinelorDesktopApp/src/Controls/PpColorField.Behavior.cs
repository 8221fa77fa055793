/*
 * Keeps the color field's derived state in step with its hex Value. It checks the text, builds the
 * preview brush, marks the matching palette swatch and writes a localized description.
 * RebuildPalette builds the swatch list, with an optional leading color moved to the front. Each
 * swatch's command sets Value and closes the palette, and that Value change runs UpdatePreview
 * again through the class handler. RefreshLocalizedText renames the swatches and rebuilds the
 * description when the language changes.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class PpColorField
{
    private Avalonia.Media.IBrush _previewBrush = Brushes.Transparent;
    private bool _isValid = true;
    private string _colorDescription = string.Empty;
    private IReadOnlyList<PpColorPaletteOption> _paletteOptions = Array.Empty<PpColorPaletteOption>();
    private Brinelor.Desktop.Localization.IDesktopLocalizationService Texts => _language.Texts;

    private void UpdatePreview()
    {
        var color = default(Color);
        // Only "#RRGGBB" or "#AARRGGBB" shapes pass: length 7 or 9, a leading '#', and a
        // successful Color.TryParse. For example "#18A999" is valid, while "18A999", "#FFF" and
        // null are not.
        var valid = Value is { Length: 7 or 9 } && Value[0] == '#' && Color.TryParse(Value, out color);
        IsValid = valid;
        PreviewBrush = valid ? new SolidColorBrush(color) : Brushes.Transparent;
        // Trimmed so that a value with surrounding spaces still finds its swatch; null becomes
        // empty and matches no option.
        var normalizedValue = Value?.Trim().ToUpperInvariant() ?? string.Empty;
        var selectedOption = PaletteOptions.FirstOrDefault(option => string.Equals(option.Value, normalizedValue, StringComparison.OrdinalIgnoreCase));
        // At most one option ends up selected and every other option is cleared, so an earlier
        // selection does not survive a value change; if two options share a hex, the first one
        // wins.
        foreach (var option in PaletteOptions)
            option.IsSelected = ReferenceEquals(option, selectedOption);
        RefreshColorDescription();
        PseudoClasses.Set(":error", !valid);
    }

    private void RefreshLocalizedText()
    {
        foreach (var option in PaletteOptions)
            if (option.LocalizationKey is not null) option.RefreshName(Texts[option.LocalizationKey]);
        RefreshColorDescription();
    }

    private void RefreshColorDescription()
    {
        var normalizedValue = Value?.Trim().ToUpperInvariant() ?? string.Empty;
        var selectedOption = PaletteOptions.FirstOrDefault(option => string.Equals(option.Value, normalizedValue, StringComparison.OrdinalIgnoreCase));
        // Reads IsValid, so it must run after UpdatePreview has set it. A valid color that is not
        // in the palette, such as #123456, is described with the "Color.Custom" name.
        ColorDescription = IsValid
            ? Texts.Format("Color.NameAndValue", selectedOption?.Name ?? Texts["Color.Custom"], normalizedValue)
            : Texts.Format("Color.Invalid", Value);
    }

    private void PaletteButton_OnClick(object? sender, RoutedEventArgs e) => IsPaletteOpen = !IsPaletteOpen;

    private void RebuildPalette()
    {
        // Swatch ids take the form "<prefix>Option<n>", numbered from 1 in display order, e.g.
        // "PpColorPaletteOption1". The numbers shift when a leading color reorders the list.
        var idPrefix = string.IsNullOrWhiteSpace(PaletteAutomationId) ? "PpColorPalette" : PaletteAutomationId;
        (string NameKey, string Color)[] colors =
        [
            ("Color.Teal", "#18A999"), ("Color.Black", "#111827"), ("Color.Orange", "#F59E0B"), ("Color.Red", "#EF4444"),
            ("Color.Blue", "#3B82F6"), ("Color.Purple", "#8B5CF6"), ("Color.Pink", "#EC4899"), ("Color.Green", "#22C55E"),
            ("Color.Yellow", "#FACC15"), ("Color.Brown", "#92400E"), ("Color.Gray", "#6B7280"), ("Color.White", "#FFFFFF")
        ];
        // Both leading properties must be set. The leading color goes first and any built-in entry
        // with the same hex (case-insensitive) is dropped. So "#18a999" with a key yields 12
        // swatches, while a color not in the list yields 13.
        if (!string.IsNullOrWhiteSpace(LeadingPaletteColor) && !string.IsNullOrWhiteSpace(LeadingPaletteNameKey))
        {
            var orderedColors = new List<(string NameKey, string Color)>
            {
                (LeadingPaletteNameKey!, LeadingPaletteColor!)
            };
            orderedColors.AddRange(colors.Where(color => !color.Color.Equals(LeadingPaletteColor, StringComparison.OrdinalIgnoreCase)));
            colors = [.. orderedColors];
        }
        PaletteOptions = colors
            .Select((color, index) => new PpColorPaletteOption(
                Texts[color.NameKey],
                color.Color,
                $"{idPrefix}Option{index + 1}",
                new DelegateCommand(() => SelectPaletteColor(color.Color))) { LocalizationKey = color.NameKey })
            .ToArray();
        // The new options start unselected, so the preview pass marks the one matching the current
        // Value and refreshes the description.
        UpdatePreview();
    }

    private void SelectPaletteColor(string value)
    {
        // Setting Value triggers UpdatePreview through the class handler registered in the static
        // constructor.
        Value = value;
        IsPaletteOpen = false;
    }

    /// <summary>
    /// Command whose CanExecute never changes, so its CanExecuteChanged accessors are empty and the
    /// event is never raised.
    /// </summary>
    private sealed class DelegateCommand(Action execute) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => execute();
    }
}
