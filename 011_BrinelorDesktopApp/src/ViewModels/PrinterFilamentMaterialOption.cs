/*
 * Record that pairs a user-facing name with a FilamentMaterial value.
 */
using PriraFen.Core.Printers.Filament;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record PrinterFilamentMaterialOption(
    string DisplayName,
    FilamentMaterial Value);
