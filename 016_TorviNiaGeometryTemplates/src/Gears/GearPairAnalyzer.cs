/*
 * Checks that two involute gears can mesh and derives their pair geometry. Both parameter sets are
 * validated first, and the module and pressure angle must agree within 1e-9. It then returns the
 * center distance, the speed ratio and the angle one driver tooth spans.
 */
using System;

namespace TorviNia.Geometry.Templates.Gears;

public sealed record GearPairAnalysis(double CenterDistance, double Ratio, double ContactPeriodRadians);

public static class GearPairAnalyzer
{
    public static GearPairAnalysis Analyze(InvoluteGearParameters driver, InvoluteGearParameters driven)
    {
        GearParameterValidator.Validate(driver);
        GearParameterValidator.Validate(driven);
        if (Math.Abs(driver.Module - driven.Module) > 1e-9 ||
            Math.Abs(driver.PressureAngleDegrees - driven.PressureAngleDegrees) > 1e-9)
            throw new ArgumentException("齿轮对必须使用相同模数和压力角。");
        // The standard center distance plus the summed profile shifts times the module; e.g.
        // module 2 with 20 and 40 teeth and no shift gives 60.
        double distance = driver.Module * (driver.ToothCount + driven.ToothCount) / 2.0 +
                          driver.Module * (driver.ProfileShift + driven.ProfileShift);
        // Ratio is driven over driver teeth (40/20 gives 2); the period is one driver tooth pitch,
        // Tau/20.
        return new GearPairAnalysis(distance, (double)driven.ToothCount / driver.ToothCount,
            Math.Tau / driver.ToothCount);
    }
}
