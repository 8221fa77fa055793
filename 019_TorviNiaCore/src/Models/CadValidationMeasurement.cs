/*
 * One measurement against a target reference; the actual, expected and tolerance values are all
 * optional.
 */
namespace TorviNia.Core.Models
{
    public sealed record CadValidationMeasurement(
        string TargetRef,
        double? Actual,
        string Unit,
        double? Expected,
        double? Tolerance,
        string Coverage,
        string Source);
}
