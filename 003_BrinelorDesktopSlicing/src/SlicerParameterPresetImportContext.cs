/*
 * Names the printer profile directory, material profile and quality profile for a preset import.
 */
namespace Brinelor.Desktop.Slicing;

public sealed record SlicerParameterPresetImportContext(
    string PrinterProfileDirectoryName,
    string MaterialProfile,
    string QualityProfile);
