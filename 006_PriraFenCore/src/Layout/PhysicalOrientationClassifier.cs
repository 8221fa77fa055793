namespace PriraFen.Core.Layout;

/// <summary>
/// Converts a normalized rotation sensor reading to landscape or portrait,
/// given the device's natural orientation, without depending on a concrete sensor API.
/// </summary>
public static class PhysicalOrientationClassifier
{
    public static bool IsLandscape(int sensorDegrees, bool naturalLandscape)
    {
        // Callers must normalize to [0, 360). 360 itself is rejected rather than wrapped.
        if (sensorDegrees is < 0 or >= 360)
            throw new ArgumentOutOfRangeException(nameof(sensorDegrees));

        // Readings within 45 degrees of 0 or 180 keep the natural orientation. The result is
        // inverted for portrait-natural devices.
        var landscape = sensorDegrees is < 45 or >= 315
            or (>= 135 and < 225);
        return naturalLandscape ? landscape : !landscape;
    }
}
