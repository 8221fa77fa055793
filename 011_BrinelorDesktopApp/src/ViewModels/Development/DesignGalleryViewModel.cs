/*
 * Backs a design gallery view with fixed sample lists and theme and scale pickers. Changing either
 * selection sends both current selections to the theme service, then rewrites the status text. The
 * status starts as a fixed string, and the service is not called until a selection actually
 * changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels.Development;

public sealed class DesignGalleryViewModel(
    DesktopThemeService themeService
) : ObservableObject
{
    private readonly DesktopThemeService _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
    /// <summary>
    /// Starts at the enum's zero value, which is never applied until SelectedTheme is set to
    /// something different.
    /// </summary>
    private DesktopThemePreference _selectedTheme;
    private DesktopUiScalePreference _selectedScale = DesktopUiScalePreference.Scale100;
    private string _status = "Light · 应用内 100% · 1440 × 900 DIP";

    public IReadOnlyList<string> Materials { get; } =
    [
        "PLA · Brinelor Basic · 1.75 mm",
        "PETG · Engineering · 1.75 mm",
        "碳纤维增强尼龙 · 长名称省略与 Tooltip 验证"];

    public IReadOnlyList<string> SliceModes { get; } = ["简单模式", "专业模式"];
    public IReadOnlyList<DesktopThemePreference> Themes { get; } = Enum.GetValues<DesktopThemePreference>();
    public IReadOnlyList<DesktopUiScalePreference> Scales { get; } = Enum.GetValues<DesktopUiScalePreference>();

    public DesktopThemePreference SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            // SetProperty returns false for an unchanged value, so picking the same theme again
            // skips the reapply.
            if (SetProperty(ref _selectedTheme, value))
            {
                ApplyAppearance();
            }
        }
    }

    public DesktopUiScalePreference SelectedScale
    {
        get => _selectedScale;
        set
        {
            if (SetProperty(ref _selectedScale, value))
            {
                ApplyAppearance();
            }
        }
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    private void ApplyAppearance()
    {
        // Both selections always go to the service together, so changing one also reapplies the
        // other.
        _themeService.Apply(SelectedTheme, SelectedScale);
        // The percent shown is the scale enum's underlying integer, and the 1440 × 900 DIP part is
        // fixed text, not a measured size.
        Status = $"{SelectedTheme} · 应用内 {(int)SelectedScale}% · 1440 × 900 DIP";
    }
}
