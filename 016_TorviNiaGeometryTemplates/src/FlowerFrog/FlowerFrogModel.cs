/*
 * Holds the records the flower frog checks share: the issue record they report, the printer whose
 * build box a plate must fit, the plate geometry with its holes, and the normalized vase, stem and
 * obstacle references. Most types are immutable after initialization, and FlowerFrogReferences
 * bundles the three references. Derived values such as H, Rt, HoleCircles, Usable and Offset are
 * recomputed from the stored fields on every read. RingInside is the one property that code in the
 * same assembly can set after construction.
 */
using TorviNia.Core;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.FlowerFrog;

/// A finding from the flower frog checks. Head is resolved from Message at display time.
public sealed record FlowerFrogIssue(
    string Level, string Proto, string Code,
    string Message, string Field, string Tab,
    string Group, string Dependency = "", string? Hole = null,
    string? Proc = null, bool Cross = false, bool Dormant = false,
    bool Fixture = false)
{
    /// <summary>
    /// Computed from Message on every read rather than stored, so a record built with a new Message
    /// gets a matching Head.
    /// </summary>
    public string Head => FlowerFrogParameterResolver.Head(Message);
}

/// The printer a plate is modelled against: only its build box feeds the plate
/// fit checks.
public sealed record FlowerFrogDevice(
    string Name,
    double X,
    double Y,
    double Z)
{
    /// <summary>
    /// The "R" round-trip format keeps two devices whose sizes differ in any digit from sharing a
    /// key.
    /// </summary>
    public string Key => Name + "|" + X.ToString("R") + "|" + Y.ToString("R") + "|" + Z.ToString("R");

    public bool Fits(IReadOnlyList<double> size)
    {
        // A size with fewer than three extents cannot be checked, so it never fits.
        if (size.Count < 3)
            return false;
        // Height must fit Z, while the footprint may be turned a quarter turn: size (120, 80, 50)
        // on X=100, Y=150, Z=100 fails unturned (120 > 100) but fits turned (120 ≤ 150, 80 ≤ 100).
        // The 1e-9 slack lets exactly equal extents pass despite rounding.
        return size[2] <= Z + 1e-9
            && ((size[0] <= X + 1e-9 && size[1] <= Y + 1e-9) || (size[0] <= Y + 1e-9 && size[1] <= X + 1e-9));
    }

    /// <summary>
    /// The fallback build box measures 100 on each axis.
    /// </summary>
    public static FlowerFrogDevice Default { get; } = new(
        FlowerFrogParameterResolver.Phrase("device.name", "100", "100", "100"), 100, 100, 100);
}

/// The frog body in millimetres. H is the body height and Rt a hole's ring radius.
public sealed class FlowerFrogPlate
{
    public required string Style { get; init; }
    public required bool Square { get; init; }
    public required double D { get; init; }
    public required double T { get; init; }
    public double R { get; init; }
    /// <summary>
    /// NaN marks a raw radius that was never supplied.
    /// </summary>
    public double RRaw { get; init; } = double.NaN;
    public required FlowerFrogShape Plate { get; init; }

    public required bool RingOn { get; init; }
    public double Gw { get; init; }
    public double Gh { get; init; }
    public double GD { get; init; }
    public double GR { get; init; }
    public double GRRaw { get; init; } = double.NaN;
    public FlowerFrogShape RingO { get; init; }
    public FlowerFrogShape RingI { get; init; }

    public required bool ChamferOn { get; init; }
    public required double Ch { get; init; }
    public required IReadOnlyList<FlowerFrogHole> Holes { get; init; }

    public double? ZoneRadius { get; init; }
    public double? ZoneSplit { get; init; }

    /// <summary>
    /// The ring's height counts only when the ring is on: T=4, Gh=3 gives H=7 with the ring and 4
    /// without.
    /// </summary>
    public double H => T + (RingOn ? Gh : 0);

    /// <summary>
    /// Adds Ch to the hole radius whatever ChamferOn says: R=3, Ch=0.5 gives 3.5.
    /// </summary>
    public double Rt(FlowerFrogHole h) => h.R + Ch;

    /// <summary>
    /// Unlike the init-only members, this can be set after construction by code in the same
    /// assembly.
    /// </summary>
    public double? RingInside { get; internal set; }

    /// <summary>Holes as (id, x, y, r) in file order.</summary>
    public IReadOnlyList<(string Id, double X, double Y, double R)> HoleCircles
    {
        get
        {
            // A fresh list is built on each read, so callers get a snapshot that later reads do
            // not change.
            var all = new List<(string, double, double, double)>();
            all.AddRange(Holes.Select(h => (h.Id, h.X, h.Y, h.R)));
            return all.AsReadOnly();
        }
    }
}

/// The normalized vase record.
public sealed class FlowerFrogVase
{
    public bool Use { get; init; }
    public string Source { get; init; } = "demo";
    public bool Square { get; init; }
    public bool Known { get; init; }
    public FlowerFrogShape? Inner { get; init; }
    public FlowerFrogShape? Outer { get; init; }
    public double Di { get; init; }
    public double Do { get; init; }
    public double Cx { get; init; }
    public double Cy { get; init; }
    public double Rotation { get; init; }
    public double Wall { get; init; }
    public bool Bad { get; init; }
    public double? Lk { get; init; }

    /// <summary>
    /// The vase counts only when it is enabled, known, not flagged bad and has both shapes.
    /// </summary>
    public bool Usable => Use && Known && !Bad && Inner != null && Outer != null;
    /// <summary>
    /// Distance of the centre from the origin: Cx=3, Cy=4 gives 5.
    /// </summary>
    public double Offset => Math.Sqrt(Cx * Cx + Cy * Cy);
}

public sealed record FlowerFrogNode(double Dn, double R, double U0, double U1, bool Bad);

/// The normalized stem record.
public sealed class FlowerFrogStem
{
    public bool Use { get; init; }
    public string Source { get; init; } = "demo";
    public bool Known { get; init; }
    public string Hole { get; init; } = "";
    public string NodeState { get; init; } = "none";
    public double D { get; init; }
    public double R => D / 2d;
    public double Ox { get; init; }
    public double Oy { get; init; }
    public double Dep { get; init; }
    public double L { get; init; }
    public FlowerFrogNode? Node { get; init; }
}

/// The normalized obstacle record.
public sealed class FlowerFrogObstacle
{
    public bool Use { get; init; }
    public bool Known { get; init; }
    public FlowerFrogBox? Box { get; init; }
    public double E { get; init; }
    public bool Bad { get; init; }

    /// <summary>
    /// An obstacle needs a box besides being enabled, known and not flagged bad.
    /// </summary>
    public bool Usable => Use && Known && !Bad && Box != null;
}

/// The vase, stem and obstacle references the checks consult.
public sealed record FlowerFrogReferences(FlowerFrogVase Vase, FlowerFrogStem Stem, FlowerFrogObstacle Obstacle);
