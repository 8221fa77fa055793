namespace Brinelor.Desktop.Cad;

/// <summary>One B-rep tool of a versioned catalog: what it takes, makes and promises, its error codes and budget cost.</summary>
public sealed record DesktopCadBrepTool(
    string Name,
    int Version,
    string Input,
    string Output,
    string Parameters,
    string Selection,
    string Guarantees,
    string Example,
    string NotApplicable,
    IReadOnlyList<string> Errors,
    int Cost = 0,
    DesktopCadBrepEdgeFeatureKind? EdgeKind = null)
{
    /// <summary>What the tool keeps of surface continuity, where the catalog says so.</summary>
    public string? Continuity { get; init; }
}
