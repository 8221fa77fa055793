using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// One planter finding, with the field, code, message, level, tab and group it belongs to.
/// </summary>
public sealed record PlanterNote(
    string Field,
    string Code,
    string Message,
    string Level,
    string Tab,
    string Group);

/// <summary>
/// A finding's sharing context. <paramref name="Also"/> names the other fields that may
/// change the answer; <paramref name="PathKey"/> names the panel whose geometry it depends on.
/// </summary>
public sealed record PlanterIssueContext(
    IReadOnlyList<string>? Also = null,
    string? PathKey = null,
    string Tab = "shape",
    string Group = "main",
    string Dependency = "");

/// <summary>
/// One printer's build volume. <see cref="Key"/> is the stable catalogue identity — the
/// name alone is not, since the same machine may be offered more than once.
/// </summary>
public sealed record PlanterDevice(string Name, double X, double Y, double Z)
{
    /// <summary>Identity that survives duplicate names in the catalogue.</summary>
    public string Key => $"{Name}|{X:R}|{Y:R}|{Z:R}";

    /// <summary>Whether a part of this size fits within the build volume.</summary>
    public bool Fits(IReadOnlyList<double> size)
    {
        // Each axis allows 1e-9 of slack so a part sized exactly to the build volume still fits
        // after floating-point rounding. Axes are compared in order, with no rotation, so size
        // must list X, Y, Z matching the device; fewer than three entries throws.
        return size[0] <= X + 1e-9
            && size[1] <= Y + 1e-9
            && size[2] <= Z + 1e-9;
    }

    /// <summary>
    /// A 100 × 100 × 100 mm printer used as the default.
    /// </summary>
    public static PlanterDevice Default { get; } = new(
        PlanterParameterResolver.Phrase("device.name", "100", "100", "100"),
        100d,
        100d,
        100d);
}

/// <summary>
/// One printed part of an assembly. <see cref="Role"/> names what the part is for.
/// </summary>
public sealed class PlanterMember
{
    /// <summary>
    /// Role, Name and Solid must all be set at construction; the object initializer fails to
    /// compile without them.
    /// </summary>
    public required string Role { get; init; }
    /// <summary>
    /// Name alone need not be unique across members; Fingerprint carries the shape identity.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>
    /// Volume reads straight through to this solid, so it follows whatever the solid reports rather
    /// than a stored copy.
    /// </summary>
    public required PlanterSolid Solid { get; init; }

    /// <summary>Shape identity of the part.</summary>
    public required string Fingerprint { get; init; }

    /// <summary>Size of the part.</summary>
    public required IReadOnlyList<double> Size { get; init; }

    /// <summary>The orientation this part prints in.</summary>
    public required string Pose { get; init; }

    /// <summary>Printed size of the part.</summary>
    public required IReadOnlyList<double> PrintSize { get; init; }

    /// <summary>Volume of the part's solid.</summary>
    public double Volume => Solid.Volume;
}

/// <summary>
/// One surface the shape can rest on. <paramref name="Side"/> is the side length of the
/// footprint. <paramref name="Contacts"/> names which parts meet the datum.
/// </summary>
public sealed record PlanterSeat(
    string Kind,
    double Gap,
    double Area,
    double Side,
    bool Ok,
    IReadOnlyList<PlanterContactPart> Contacts,
    int LowestPoints);
