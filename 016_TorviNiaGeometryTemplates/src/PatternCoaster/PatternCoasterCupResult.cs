namespace TorviNia.Geometry.Templates.PatternCoaster;

/// <summary>The cup evaluation (§6 evalCup): its reference, material contact, target, support and process.</summary>
public sealed class PatternCoasterCupResult
{
    public required PatternCoasterCupRef R { get; init; }
    /// <summary>True when the cup is switched off.</summary>
    public bool Off { get; init; }
    /// <summary>Why the reference is unusable, or null.</summary>
    public string? Why { get; set; }
    public PatternCoasterMaterial? Mat { get; set; }
    public PatternCoasterTarget? Tgt { get; set; }
    public PatternCoasterSupportResult? Sup { get; set; }
    public PatternCoasterProcessResult? Proc { get; set; }
    /// <summary>True when the cup wall is shorter than the pattern needs.</summary>
    public bool HrShort { get; set; }
}
