using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SettingsPage
{
    /// <summary>The category chips of both navigations (compact chips and the side list).</summary>
    private IEnumerable<ToggleButton> SettingsCategoryChips =>
        CompactSettingsNavigation.Children.OfType<ToggleButton>()
            .Concat(RegularSettingsNavigation.Children.OfType<ToggleButton>());
}
