/*
 * Holds the estimator's data shapes: a flat record of resolved print settings, a per-category time
 * breakdown whose total is derived, and the exception type for estimation failures.
 */
using System;

namespace PriraFen.Core.Printing.Estimation;

/// <summary>
/// Positional record with value equality; it performs no validation of its own, so any ranges must
/// be kept by whoever builds it.
/// </summary>
internal sealed record ResolvedPrintProfile(
    string ProfileName,
    string PrinterType,
    string QualityKey,
    string PrintMode,
    double LayerHeight,
    double LineWidth,
    int WallLineCount,
    double TopBottomLayers,
    double WallSpeed,
    double InfillSpeed,
    double SolidSpeed,
    double SupportSpeed,
    double TravelSpeed,
    double AdhesionSpeed,
    double SupportDensity,
    double SupportHeightFactor,
    double TravelFactor,
    double LayerOverheadSeconds,
    double MotionFactor,
    double CalibrationMultiplier,
    double DefaultInfillDensity,
    double DefaultNozzleTemperature,
    double DefaultBedTemperature,
    double NozzleHeatSecondsPerDegree,
    double BedHeatSecondsPerDegree,
    double HomingSeconds);

internal sealed record EstimateBreakdown(
    double PreheatSeconds,
    double WallSeconds,
    double InfillSeconds,
    double SolidSeconds,
    double SupportSeconds,
    double AdhesionSeconds,
    double TravelSeconds,
    double LayerOverheadSeconds)
{
    /// <summary>
    /// Recomputed on every read as a plain sum of the eight parts, with no clamping, e.g. preheat
    /// 120 plus walls 600 and zeros elsewhere gives 720.
    /// </summary>
    public double TotalSeconds => PreheatSeconds + WallSeconds + InfillSeconds + SolidSeconds + SupportSeconds + AdhesionSeconds + TravelSeconds + LayerOverheadSeconds;
}

/// <summary>
/// Public, unlike both records, so callers can catch it.
/// </summary>
public sealed class PrintEstimateException : Exception
{
    public PrintEstimateException(string message)
        : base(message)
    {
    }

    public PrintEstimateException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
