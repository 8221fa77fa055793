/*
 * An exception that carries a local trim measurement with it when a trim target is rejected.
 */
namespace Brinelor.Desktop.Cad;

internal sealed class DesktopCadBrepLocalTrimTargetException : InvalidOperationException
{
    public DesktopCadBrepLocalTrimMeasurement Measurement { get; }

    /// <summary>
    /// The exception message is the measurement's Reason, or the fixed code LOCAL_TRIM_TARGET when
    /// Reason is null.
    /// </summary>
    public DesktopCadBrepLocalTrimTargetException(DesktopCadBrepLocalTrimMeasurement measurement)
        : base(measurement.Reason ?? "LOCAL_TRIM_TARGET") => Measurement = measurement;
}
