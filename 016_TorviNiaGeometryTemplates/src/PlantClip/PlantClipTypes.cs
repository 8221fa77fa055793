/*
 * Models a round axis reference as stacked cylindrical bands along z and maps a z-range onto them.
 * Profile builds at most two bands, a measured base and a given node or cap. Segments splits [a,
 * b] at band edges and labels each piece by the band covering its midpoint, with given bands
 * taking precedence. It then merges touching pieces into a PlantClipCoverage. At applies the same
 * precedence to a single z.
 */
namespace TorviNia.Geometry.Templates.PlantClip;


public sealed record PlantClipSegment(
    string Part, double R, double D, double Z0, double Z1)
{
    /// <summary>
    /// Node and cap map directly; any other part maps by kind, so "base" with kind "plant" gives
    /// "part.basePlant" and any other kind gives "part.baseStake".
    /// </summary>
    public string NameKey(string kind) => Part switch
    {
        "node" => "part.node",
        "cap" => "part.cap",
        _ => kind == "plant" ? "part.basePlant" : "part.baseStake",
    };
}

public sealed record PlantClipUnknownSpec(
    string Part,
    string Why);

public sealed record PlantClipCoverage(
    IReadOnlyList<PlantClipSegment> Segments,
    IReadOnlyList<(double Z0, double Z1)> Unknown,
    string Cover,
    double A,
    double B,
    PlantClipUnknownSpec? UnknownSpec);

public sealed class PlantClipAxisReference
{
    public required string Kind { get; init; }

    public bool Use { get; init; }
    public bool Bad { get; init; }
    public bool Known { get; init; }

    public (double X, double Y)? C { get; init; }
    public double D { get; init; }
    public double R => this.D / 2.0;
    public (double Z0, double Z1)? Z { get; init; }
    public bool ZBad { get; init; }

    public string Source { get; init; } = "unrec";
    public string SpecMode { get; init; } = "none";
    public double? SpecD { get; init; }
    public (double Z0, double Z1)? SpecZ { get; init; }
    public bool SpecBad { get; init; }

    public string DgState { get; init; } = "empty";
    public double? Dg { get; init; }
    public string DgRaw { get; init; } = "";

    public IReadOnlyList<(string Part, double Z0, double Z1, double R, double D, bool Given)> Profile()
    {
        var profile = new List<(string Part, double Z0, double Z1, double R, double D, bool Given)>();
        // With no Use flag or no centre the profile is empty, so Segments reports the whole range
        // as unknown with Cover "none".
        if (!this.Use || this.C is null) return profile;

        if (this.Known && this.Z is not null)
        {
            var z = this.Z.Value;
            profile.Add(("base", z.Z0, z.Z1, this.R, this.D, false));
        }

        if (this.SpecMode == "known" && this.SpecZ is not null && this.SpecD is not null)
        {
            var z = this.SpecZ.Value;
            var d = this.SpecD.Value;
            // The spec band gets its radius by halving SpecD, and its part name is chosen by Kind.
            profile.Add((this.Kind == "plant" ? "node" : "cap", z.Z0, z.Z1, d / 2.0, d, true));
        }

        return profile;
    }

    public PlantClipCoverage Segments(double a, double b)
    {
        var profile = this.Profile();
        var edges = new List<double> { a, b };
        foreach (var (_, z0, z1, _, _, _) in profile)
        {
            foreach (var z in new[] { z0, z1 })
                if (z > a + 1e-9 && z < b - 1e-9) edges.Add(z);
        }
        edges.Sort();

        var segments = new List<PlantClipSegment>();
        var unknown = new List<(double Z0, double Z1)>();

        for (var i = 0; i + 1 < edges.Count; i++)
        {
            var z0 = edges[i];
            var z1 = edges[i + 1];
            // Duplicate edges give zero-width pieces, which are skipped.
            if (z1 - z0 <= 1e-9) continue;

            // For example, with base 0..10, node 4..6 and range 0..10, the edges are 0, 4, 6 and
            // 10. Midpoint 5 lies in both bands and becomes node because given rows are listed
            // first. The pieces 0..4 and 6..10 become separate base segments.
            var zm = (z0 + z1) / 2.0;
            var rows = profile
                .Where(x => x.Given && zm > x.Z0 && zm < x.Z1)
                .Concat(profile.Where(x => !x.Given && zm > x.Z0 && zm < x.Z1))
                .Take(1)
                .ToList();

            if (rows.Count > 0)
            {
                var row = rows[0];
                // A piece extends the previous segment only when the part matches and the ends
                // touch within 1e-9.
                if (segments.Count > 0 && segments[^1].Part == row.Part &&
                    Math.Abs(segments[^1].Z1 - z0) < 1e-9)
                {
                    segments[^1] = segments[^1] with { Z1 = z1 };
                }
                else
                {
                    segments.Add(new PlantClipSegment(row.Part, row.R, row.D, z0, z1));
                }
            }
            else if (unknown.Count > 0 && Math.Abs(unknown[^1].Z1 - z0) < 1e-9)
            {
                unknown[^1] = (unknown[^1].Z0, z1);
            }
            else
            {
                unknown.Add((z0, z1));
            }
        }

        // An unknown spec is reported for mode "unk", or with Why "bad" when mode is "known" but
        // SpecZ or SpecD is missing.
        var spec = this.Use && (this.SpecMode == "unk" ||
                                (this.SpecMode == "known" && (this.SpecZ is null || this.SpecD is null)))
            ? new PlantClipUnknownSpec(
                this.Kind == "plant" ? "node" : "cap",
                this.SpecMode == "unk" ? "unk" : "bad")
            : null;

        return new PlantClipCoverage(
            segments,
            unknown,
            segments.Count == 0 ? "none" : unknown.Count > 0 ? "part" : "full",
            a,
            b,
            spec);
    }

    public (string Part, double R, double D)? At(double z)
    {
        var profile = this.Profile();
        foreach (var row in profile.Where(x => x.Given).Concat(profile.Where(x => !x.Given)))
        {
            // The bounds are inclusive within 1e-9, so a z on a shared edge returns the given
            // band.
            if (z >= row.Z0 - 1e-9 && z <= row.Z1 + 1e-9)
                return (row.Part, row.R, row.D);
        }
        return null;
    }
}
