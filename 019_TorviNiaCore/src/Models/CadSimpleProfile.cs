/*
 * Fixed constants and read-only lists describing one profile: its version, source format,
 * capability name, import and output formats, shape IDs and quick-build IDs.
 */
namespace TorviNia.Core.Models;

public static class CadSimpleProfile
{
    public const int Version = 1;
    public const string SourceFormat = "selritia-json-v6";
    public const string PreservationCapability = "design.archive.v1";
    public static IReadOnlyList<string> ImportFormats { get; } =
        Array.AsReadOnly(["stl", "obj", "svg", "3mf-core"]);
    /// <summary>
    /// The second output format is the same string as SourceFormat.
    /// </summary>
    public static IReadOnlyList<string> OutputFormats { get; } =
        Array.AsReadOnly(["stl", "selritia-json-v6"]);
    /// <summary>
    /// Each ID listed here has an entry in CadShapeCatalog, including the hex-prism variant.
    /// </summary>
    public static IReadOnlyList<string> ShapeIds { get; } = Array.AsReadOnly([
        "basic.box", "basic.cylinder", "basic.sphere",
        "basic.cone", "basic.torus", "basic.text",
        "basic.hex-prism", "basic.rounded-box", "basic.wedge",
        "basic.hemisphere", "basic.capsule", "creative.star-prism"]);
    /// <summary>
    /// These IDs have no CadShapeCatalog entries, so passing one to CadShapeCatalog.Get throws.
    /// </summary>
    public static IReadOnlyList<string> QuickBuildIds { get; } = Array.AsReadOnly([
        "builtin.name-tag", "builtin.desk-sign", "builtin.open-box",
        "builtin.photo-frame", "builtin.through-hole-block", "builtin.captive-nut-trap"]);
}
