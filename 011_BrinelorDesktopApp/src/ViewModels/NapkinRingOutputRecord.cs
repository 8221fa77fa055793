/*
 * Positional records hold output data: per-item geometry, pose, rotation, size and action, plus a
 * named size with whether it fits.
 */
namespace Brinelor.Desktop.App.ViewModels;

internal sealed record NapkinRingOutputRecord(
    Guid ItemId,
    string Role,
    int InstanceVersion,
    int Revision,
    string Geometry,
    int Rule,
    string Pose,
    double Rotation,
    double[] Size,
    string Device,
    string Time,
    string Action,
    int CheckRule);

internal sealed record NapkinRingOutputFit(string Name, double[] Size, bool Fits);
