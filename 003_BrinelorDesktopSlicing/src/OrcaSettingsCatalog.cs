/*
 * Declares the three setting domains and fixed dotted identifiers for the setting categories
 * within them. Each identifier starts with the lowercase name of its domain followed by a dot.
 * Multi-material categories appear in all three domains and differ only by that prefix.
 */
namespace Brinelor.Desktop.Slicing;

public enum OrcaSettingDomain
{
    Process,
    Printer,
    Filament
}

/// <summary>
/// These are compile-time constants, so referencing assemblies embed the strings; changing a value
/// alters what every caller compares against.
/// </summary>
public static class OrcaSettingCategoryIds
{
    public const string ProcessQuality = "process.quality";
    public const string ProcessStrength = "process.strength";
    public const string ProcessSpeed = "process.speed";
    public const string ProcessSupport = "process.support";
    public const string ProcessMultiMaterial = "process.multi-material";
    public const string ProcessOther = "process.other";

    public const string PrinterBasicInformation = "printer.basic-information";
    public const string PrinterMachineGCode = "printer.machine-gcode";
    public const string PrinterMultiMaterial = "printer.multi-material";
    public const string PrinterExtruder = "printer.extruder";
    public const string PrinterMotion = "printer.motion";
    public const string PrinterNotes = "printer.notes";

    public const string FilamentBasic = "filament.basic";
    public const string FilamentCooling = "filament.cooling";
    public const string FilamentOverrides = "filament.overrides";
    public const string FilamentAdvanced = "filament.advanced";
    public const string FilamentMultiMaterial = "filament.multi-material";
    public const string FilamentDependencies = "filament.dependencies";
    public const string FilamentNotes = "filament.notes";
}
