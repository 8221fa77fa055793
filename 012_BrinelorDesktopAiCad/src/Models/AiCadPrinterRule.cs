/*
 * Describes one printer: physical size, AI range text, optional millimetre limit.
 */
namespace Brinelor.Desktop.AiCad.Models;

public sealed record AiCadPrinterRule(
    string Name,
    string PhysicalSize,
    string AiRange,
    double? AiMaxMillimeters);
