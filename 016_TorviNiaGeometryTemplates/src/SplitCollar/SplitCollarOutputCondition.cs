/*
 * Record describing the output condition of one split-collar member: target, device and its
 * reason, project device, material, layer height and direction. Its computed properties turn these
 * fields into localized text through SplitCollarGeometryText.T keys, and Note picks one of four
 * messages.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

public sealed record SplitCollarOutputCondition(
    string? Target,
    string TargetName,
    string? Device,
    string DeviceWhy,
    string? ProjectDevice,
    string? Material,
    double LayerHeight,
    string? Direction)
{
    /// <summary>
    /// With no Device, this uses the unknown-device text built from DeviceWhy and the project
    /// device, or the unrecorded text when no project device is set.
    /// </summary>
    public string DeviceSource =>
        Device is null
            ? SplitCollarGeometryText.T("scc.src.devUnk", DeviceWhy,
                ProjectDevice ?? SplitCollarGeometryText.T("scc.unrecorded"))
            : SplitCollarGeometryText.T("scc.src.dev", DeviceWhy);

    public static string MaterialSource => SplitCollarGeometryText.T("scc.src.inherit");
    public static string LayerHeightSource => SplitCollarGeometryText.T("scc.src.inherit");
    public static string DirectionSource => SplitCollarGeometryText.T("scc.src.dir");

    public double? LayerHeightR6 =>
        TorviNia.Core.Templates.SplitCollarParameterResolver.R6(LayerHeight);

    public string Note
    {
        get
        {
            string pj = ProjectDevice ?? SplitCollarGeometryText.T("scc.unrecorded");
            // Checks run in order and the first match wins. For example, Device "A" with
            // ProjectDevice null fails the equality check, so "differs" is used with pj set to the
            // unrecorded text.
            if (Device is null && Target is null)
                return SplitCollarGeometryText.T("scc.note.none", pj);
            if (Device is null)
                return SplitCollarGeometryText.T("scc.note.unk", TargetName, pj);
            if (Device == ProjectDevice)
                return SplitCollarGeometryText.T("scc.note.same", Device);
            // A null Target is passed as an empty string.
            return SplitCollarGeometryText.T("scc.note.differs", Device, Target ?? "", pj);
        }
    }
}
