namespace PriraFen.Core.Printers.Filament;

/// <summary>
/// A material a model can load or unload, with the nozzle temperature its filament operation heats
/// to.
/// </summary>
public sealed record FilamentMaterialProfile(FilamentMaterial Material, int MaintenanceTemperature);

/// <summary>
/// The materials one printer model supports for filament operations.
/// </summary>
public sealed record FilamentOperationProfile(
    FilamentPrinterModel Model,
    IReadOnlyList<FilamentMaterialProfile> Materials);
