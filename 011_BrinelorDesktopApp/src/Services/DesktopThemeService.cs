/*
 * Switches the running Avalonia application between light and dark and swaps its UI scale resource
 * profile in place. Apply maps the two preferences to a ThemeVariant and to a scale profile
 * provider. It then searches the application's merged dictionaries depth first for the provider
 * that answers the marker key, and puts the new profile at that same index so its place in the
 * merge order is kept.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Brinelor.Desktop.App.Styles.ScaleProfiles;
using Brinelor.Desktop.Content;
using System;
using System.Collections.Generic;
namespace Brinelor.Desktop.App.Services
{
    public sealed class DesktopThemeService
    {
        /// <summary>
        /// Works on the current Avalonia application, so it must run after that object exists;
        /// before then it throws instead of doing nothing.
        /// </summary>
        public void Apply(DesktopThemePreference preference,
                          DesktopUiScalePreference uiScale = DesktopUiScalePreference.Scale100)
        {
            var application = Application.Current ??
                throw new InvalidOperationException("Avalonia 应用尚未初始化。");
            Apply(application, preference, uiScale);
        }

        internal void Apply(Application application, DesktopThemePreference preference,
                            DesktopUiScalePreference uiScale)
        {
            ArgumentNullException.ThrowIfNull(application);
            // System maps to ThemeVariant.Default, which lets Avalonia follow the platform
            // setting. The variant is assigned before the scale is checked, so an out-of-range
            // scale throws after the theme has already changed.
            application.RequestedThemeVariant = preference switch
            {
                DesktopThemePreference.Light  => ThemeVariant.Light,
                DesktopThemePreference.Dark    => ThemeVariant.Dark,
                DesktopThemePreference.System => ThemeVariant.Default,
                _ => throw new ArgumentOutOfRangeException(nameof(preference)),
            };
            IResourceProvider profile = uiScale switch
            {
                DesktopUiScalePreference.Scale100 => new PpScale100(),
                DesktopUiScalePreference.Scale125 => new PpScale125(),
                DesktopUiScalePreference.Scale150 => new PpScale150(),
                DesktopUiScalePreference.Scale200 => new PpScale200(),
                _ => throw new ArgumentOutOfRangeException(nameof(uiScale)),
            };
            // The resource tree must contain a provider that answers the key Pp.Scale.Profile, or
            // this call throws.
            ReplaceMarkedDictionary(application.Resources, "Pp.Scale.Profile", profile);
        }

        private static void ReplaceMarkedDictionary(IResourceDictionary root, object markerKey,
                                                    IResourceProvider replacement)
        {
            if (!TryReplaceMarkedDictionary(root.MergedDictionaries, markerKey, replacement))
                throw new InvalidOperationException(
                    $"主题资源缺少可替换字典标记：{markerKey}");
        }

        private static bool TryReplaceMarkedDictionary(IList<IResourceProvider> providers,
                                                       object markerKey,
                                                       IResourceProvider replacement)
        {
            // Returns at the first match, so only one marked provider is replaced even if several
            // carry the key.
            for (var index = 0; index < providers.Count; index++)
            {
                var provider = providers[index];
                if (provider.TryGetResource(
                        markerKey, ThemeVariant.Default, out _))
                {
                    providers[index] = replacement;
                    return true;
                }
                // Only dictionaries are searched further; other providers are skipped.
                if (provider is IResourceDictionary nestedDictionary &&
                    TryReplaceMarkedDictionary(
                        nestedDictionary.MergedDictionaries, markerKey, replacement))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
