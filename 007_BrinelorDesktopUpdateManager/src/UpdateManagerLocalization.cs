using System.Globalization;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.UpdateManager;

/// <summary>
/// The update manager runs on its own, apart from the app's settings, so it shows its texts in
/// the language of the user's interface culture.
/// </summary>
internal static class UpdateManagerLocalization
{
    public static IDesktopLocalizationService Create() =>
        new DesktopLocalizationService(CultureInfo.CurrentUICulture.Name);
}
