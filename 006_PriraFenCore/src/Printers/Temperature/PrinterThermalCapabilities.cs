/*
 * Describes a printer's heaters and their target ceilings; Supports and GetMaximum derive
 * per-target answers from the raw count and limits.
 */
namespace PriraFen.Core.Printers.Temperature;

public sealed record PrinterThermalCapabilities(
    bool IsKnownModel,
    int NozzleCount,
    bool SupportsHeatedBed,
    int MaxNozzleTarget,
    int MaxBedTarget,
    int TemperatureStep,
    bool SupportsAdjustmentWhilePrinting,
    TemperatureCapabilitySource Source)
{
    /// <summary>
    /// A tool needs both enough nozzles and a positive maximum, so NozzleCount 2 with
    /// MaxNozzleTarget 0 supports neither tool.
    /// </summary>
    public bool SupportsTool0 => NozzleCount >= 1 && MaxNozzleTarget > 0;
    public bool SupportsTool1 => NozzleCount >= 2 && MaxNozzleTarget > 0;

    public bool Supports(TemperatureTargetKind target) => target switch
    {
        TemperatureTargetKind.Tool0 => SupportsTool0,
        TemperatureTargetKind.Tool1 => SupportsTool1,
        TemperatureTargetKind.Bed => SupportsHeatedBed && MaxBedTarget > 0,
        _ => false
    };

    /// <summary>
    /// Both tools share MaxNozzleTarget, and any unsupported target gets 0; the Bed arm checks only
    /// SupportsHeatedBed, not MaxBedTarget.
    /// </summary>
    public int GetMaximum(TemperatureTargetKind target) => target switch
    {
        TemperatureTargetKind.Tool0 when SupportsTool0 => MaxNozzleTarget,
        TemperatureTargetKind.Tool1 when SupportsTool1 => MaxNozzleTarget,
        TemperatureTargetKind.Bed when SupportsHeatedBed => MaxBedTarget,
        _ => 0
    };
}
