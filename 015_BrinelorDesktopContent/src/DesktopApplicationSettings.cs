/*
 * Holds the desktop app's user preferences as one immutable record that can be turned into JSON
 * and read back. Most settings are optional positional parameters with their own defaults.
 * Template, font and editor choices are init-only properties outside the constructor.
 * CreateDefault fills in only the version, theme, startup page and account region; everything else
 * keeps its declared default. The language code and panel width use custom JSON converters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.Content;

public sealed record DesktopApplicationSettings(
    int Version,
    DesktopThemePreference Theme,
    DesktopStartupPage StartupPage,
    string? CuraRuntimeId = null,
    string? OrcaRuntimeId = null,
    DesktopAppMode Mode = DesktopAppMode.Local,
    bool HasCompletedModeSelection = false,
    DesktopAccountRegion AccountRegion = DesktopAccountRegion.China,
    DesktopUiScalePreference UiScale = DesktopUiScalePreference.Scale100,
    string? LastPrinterProfileId = null,
    string? LastMaterialProfileId = null,
    string? LastQualityProfileId = null,
    string? LastOrcaBedTypeId = null,
    bool AutoSaveSlicingProjects = true,
    bool AutoOpenRecentSlicingProject = true,
    bool AutomaticPrintPreparationChecksEnabled = true,
    bool AutomaticMeshDiagnosisEnabled = true,
    bool AutomaticLocalDeviceDiscoveryEnabled = true,
    bool PrintQueueEnabled = true,
    bool DebugGpuRenderingEnabled = true,
    DesktopRenderingModePreference RenderingMode = DesktopRenderingModePreference.Automatic,
    bool HasShownSlicingFirstUseDemo = false,
    bool InvertViewportHorizontalRotation = false,
    bool InvertViewportVerticalRotation = false,
    bool InvertViewportWheelZoom = false,
    DesktopCadReferenceModePreference LastCadReferenceMode = DesktopCadReferenceModePreference.FollowSlicingTarget,
    string? LastCadReferenceSourceId = null,
    double? LastCadReferenceWidth = null,
    double? LastCadReferenceDepth = null,
    double? LastCadReferenceHeight = null,
    [property: JsonConverter(typeof(DesktopLanguageCodeJsonConverter))]
    string? LanguageCode = null,
    bool IsNavigationCollapsed = false,
    [property: JsonConverter(typeof(DesktopPanelWidthJsonConverter))]
    double SlicingPreparePanelWidthDip = 352d)
{
    // CreateDefault writes this value into Version, so new settings always carry the current
    // number.
    public const int CurrentVersion = 19;

    public DesktopCadEditorModePreference EditorMode { get; init; }

    public IReadOnlyList<DesktopTemplateFontPreference>? RecentTemplateFonts { get; init; }

    public IReadOnlyList<DesktopTemplateFontPreference>? FavoriteTemplateFonts { get; init; }

    public IReadOnlyList<string>? RecentTemplatePatterns { get; init; }

    public IReadOnlyList<string>? FavoriteTemplatePatterns { get; init; }

    public string? TemplateAccentColorHex { get; init; }

    // A null colour counts as valid, meaning no accent is set. Any other value must be exactly
    // seven characters: a '#' followed by six hex digits in either case. For example, "#1A2b3C"
    // passes, "#FFF" fails on length and "1A2B3C4" fails for lacking the leading '#'.
    public static bool IsValidAccentColor(string? color) =>
        color is null || (color.Length == 7 && color[0] == '#' && color.Skip(1).All(System.Uri.IsHexDigit));

    // This builds a fresh instance on each read by calling CreateDefault with no culture.
    public static DesktopApplicationSettings Default => CreateDefault();

    // Only four values are set here. Every other setting keeps its declared default, for example a
    // panel width of 352 and Local mode. Init-only properties keep their type defaults, so the
    // font and pattern lists stay null.
    public static DesktopApplicationSettings CreateDefault(CultureInfo? culture = null) =>
        new(
            CurrentVersion,
            DesktopThemePreference.Light,
            DesktopStartupPage.Home,
            AccountRegion: DesktopAccountRegionPolicy.ResolveInitialRegion(culture)
        );
}
