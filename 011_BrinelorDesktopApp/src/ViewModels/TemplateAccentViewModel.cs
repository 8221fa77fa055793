/*
 * Tracks an optional custom accent colour laid over a fixed template default. ColorHex shows the
 * override when one exists and the default otherwise. Setting, resetting and loading all go
 * through Notify, which refreshes the dependent properties and Reset's can-execute state and
 * raises EffectiveColorChanged. Only the ColorHex setter and Reset also raise CustomColorChanged;
 * Load does not.
 */
using System;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>模板默认的轻色覆盖。</summary>
public sealed partial class TemplateAccentViewModel : ObservableObject
{
    public const string DefaultColor = "#F3F0E5";
    private static readonly Regex HexColor = new("^#[0-9A-Fa-f]{6}$", RegexOptions.Compiled);
    private string? _customColor;
    public event EventHandler? EffectiveColorChanged;
    public event EventHandler<string?>? CustomColorChanged;
    /// <summary>编辑值：未重写时返回模板默认，不把默认值写入模板。</summary>
    public string ColorHex { get => _customColor ?? DefaultColor;
        // Invalid input is ignored. A value equal to the existing override is also ignored. With
        // no override, entering "#f3f0e5" normalizes to the default and is still stored as custom.
        set { var c = Normalize(value); if (c is null || (c.Equals(ColorHex, StringComparison.OrdinalIgnoreCase) && _customColor is not null)) return; _customColor = c; Notify(); CustomColorChanged?.Invoke(this, _customColor); } }
    public bool IsCustom => _customColor is not null;
    public string Hint => Brinelor.Desktop.App.Services.ControlLanguageSubscription.ResolveTexts()[IsCustom ? "Template.Accent.Hint.Custom" : "Template.Accent.Hint.Default"];
    public void RefreshLocalizedPresentation() => OnPropertyChanged(nameof(Hint));
    [RelayCommand(CanExecute = nameof(IsCustom))]
    private void Reset() { if (_customColor is null) return; _customColor = null; Notify(); CustomColorChanged?.Invoke(this, null); }
    /// <summary>
    /// A null or invalid colour clears the override.
    /// </summary>
    public void Load(string? color) { _customColor = Normalize(color); Notify(); }
    /// <summary>
    /// For example, " #abcdef " becomes "#ABCDEF", while "#abc" gives null.
    /// </summary>
    public static string? Normalize(string? color) => color is not null && HexColor.IsMatch(color.Trim()) ? color.Trim().ToUpperInvariant() : null;
    private void Notify() { OnPropertyChanged(nameof(ColorHex)); OnPropertyChanged(nameof(IsCustom)); OnPropertyChanged(nameof(Hint)); ResetCommand.NotifyCanExecuteChanged(); EffectiveColorChanged?.Invoke(this, EventArgs.Empty); }
}
