namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Flower-frog workshop-output item: its identity, role, instance version
/// and revision, geometry, rule number, pose, rotation, size, and the
/// device, time and action it was recorded with.
/// </summary>
internal sealed record FlowerFrogOutputRecord(
    System.Guid ItemId,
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
    string Action);
