/*
 * Looks up localized fault text in an embedded resource set and falls back to the key itself when
 * no string is found.
 */
using System.Globalization;
using System.Resources;

namespace PriraFen.Core.Printers.Wpcp;

internal static class FaultPresentationText
{
    private static readonly ResourceManager Resources = new(
        "PriraFen.Core.Resources.Presentation",
        typeof(FaultPresentationText).Assembly);

    /// <summary>
    /// Culture order is the explicit argument, then the default thread UI culture, then the current
    /// UI culture.
    /// </summary>
    internal static string Get(string key, CultureInfo? culture = null) =>
        Resources.GetString(key,
            culture ?? CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture) ?? key;
}
