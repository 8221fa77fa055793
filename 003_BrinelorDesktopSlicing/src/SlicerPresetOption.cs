namespace Brinelor.Desktop.Slicing;

/// <summary>
/// One selectable slicer preset (material, quality or build plate). A user material configuration
/// carries its base profile id, its configuration id and its setting overrides.
/// </summary>
public sealed record SlicerPresetOption(
    string Id,
    string DisplayName,
    string SecondaryText,
    string AccentHex,
    string? BaseProfileId = null,
    Guid? UserConfigurationId = null,
    IReadOnlyDictionary<string, string>? UserOverrides = null)
{
    public string EffectiveProfileId => BaseProfileId ?? Id;

    public bool IsUserConfiguration => UserConfigurationId is not null;

    public string LayerHeight { get; init; } = string.Empty;

    public string InfillDensity { get; init; } = string.Empty;

    public OrcaProcessJobConstraints? JobConstraints { get; init; }

    public IReadOnlyList<SlicerPresetOption>? FilamentSlotProfiles { get; init; }

    public OrcaCompatibleBedType? BedTypePresentation { get; init; }
}
