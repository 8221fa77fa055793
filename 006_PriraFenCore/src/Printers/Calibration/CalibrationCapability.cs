/*
 * Immutable description of what calibration a printer allows: feature flags, protocol, step sizes,
 * offset limits, inspection position and the reason calibration is unavailable.
 */
using System.Collections.Generic;
namespace PriraFen.Core.Printers.Calibration;
public sealed record CalibrationCapability(
    bool SupportsInspection,
    bool SupportsManualZOffset,
    bool CanReadCurrentOffset,
    bool CanPersistOffset,
    CalibrationProtocol Protocol,
    IReadOnlyList<decimal> AdjustmentSteps,
    decimal MinOffset,
    decimal MaxOffset,
    decimal MaxSessionAdjustment,
    decimal InspectionX,
    decimal InspectionY,
    bool RequiresCancelBeforeHome,
    CalibrationError UnavailableReason);
