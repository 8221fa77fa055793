/*
 * Holds support results: an immutable range record compared by value, and a result class whose
 * contacts and area are fixed when it is created while the rest is filled in afterwards.
 */
namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed record PatternCoasterSupportRange(
    PcRange R,
    string Cls,
    bool Rigid,
    int N,
    bool NoneSome,
    double WMaxA,
    double WMinA,
    bool Conflict);

public sealed class PatternCoasterSupportResult
{
    /// <summary>
    /// Marked required, so every object initializer must set K or creation does not compile.
    /// </summary>
    public required IReadOnlyList<PatternCoasterContact> K { get; init; }
    public double Area { get; init; }
    /// <summary>
    /// Setters from here down are internal, so only code in this assembly can fill them in after
    /// construction.
    /// </summary>
    public bool EnvOnly { get; internal set; }
    /// <summary>
    /// The null! default means Hull, like Exist, Why and Range, reads null until assigned, despite
    /// its non-nullable type.
    /// </summary>
    public (double X, double Y)[] Hull { get; internal set; } = null!;
    public PatternCoasterSupportRange Exist { get; internal set; } = null!;
    public bool ExAll { get; internal set; }
    /// <summary>
    /// St reads "unk" until it is set.
    /// </summary>
    public string St { get; internal set; } = "unk";
    public string Why { get; internal set; } = null!;
    public (double X, double Y)? QW { get; internal set; }
    public double? M { get; internal set; }
    public (double X, double Y)? MDir { get; internal set; }
    public PatternCoasterSupportRange Range { get; internal set; } = null!;
}
