namespace TorviNia.Core.Templates;

/// <summary>EmbossTool array spec with clip mode.</summary>
public sealed record EmbossToolArraySpec(
    bool Enabled, bool On,
    double Nx, double Ny, double Px, double Py, double Ox, double Oy,
    string Clip);

/// <summary>EmbossTool cycle spec with optional target pitch.</summary>
public sealed record EmbossToolCycleSpec(
    bool Enabled, bool On,
    double Nx, double NTheta, double Px, double Ox,
    double TargetPitch)
{
    /// <summary>
    /// The target pitch counts as set only when finite, so NaN or either infinity means no target
    /// and zero or negative values still count.
    /// </summary>
    public bool HasTarget => double.IsFinite(TargetPitch);
}

/// <summary>EmbossTool #Units spec entry.</summary>
public sealed record EmbossToolUnit(string Id, double X, double Y, int I, int J);
