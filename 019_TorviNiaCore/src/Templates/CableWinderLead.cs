using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>A computed lead-in.</summary>
public sealed class CableWinderLeadIn
{
    public double Length { get; init; }
    public double Rb { get; init; }
    /// <summary>
    /// R and Rb are kept as given; nothing here relates them to each other or to the loop.
    /// </summary>
    public double R { get; init; }
    /// <summary>
    /// None and Failed are separate flags, so a missing lead can be told apart from one that could
    /// not be built.
    /// </summary>
    public bool None { get; init; }
    public bool Failed { get; init; }
    public List<CadVector3> Points { get; init; } = new();
}

/// <summary>A computed lead-out.</summary>
public sealed class CableWinderLeadOut
{
    /// <summary>How the lead leaves the loop.</summary>
    public string Mode { get; set; } = "fwd";
    public double Length { get; set; }
    /// <summary>Set instead of the geometry fields when the module refuses to build.</summary>
    public string? Error { get; set; }

    public bool ExitTop { get; init; }
    public double? Lift { get; init; }
    public bool Ride { get; init; }
    public bool Back { get; init; }
    public bool Wrap { get; init; }
    public double R { get; init; }
    public double Rb { get; init; }
    public double Extra { get; init; }
    public string Face { get; init; } = "";
    public double Worst { get; init; }

    /// <summary>Where the cycle is entered: <c>(piece index, arc-length)</c>.</summary>
    public (int I, double F) Departure { get; set; }
    /// <summary>The departure point <see cref="Departure"/> lands on.</summary>
    public CadVector3 E { get; set; }
    /// <summary>Arc-length of cycle travel consumed by the lead-out.</summary>
    public double WoundTo { get; set; }

    public List<CadVector3> Points { get; set; } = new();
}
