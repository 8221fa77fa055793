using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>One relation conflict found while checking a napkin-ring configuration.</summary>
public sealed record NapkinRingRelationIssue(string Code, string Level, string Message,
    string Field, string Tab, string Group,
    IReadOnlyList<string>? Args, string? RowName = null, string? RowId = null,
    IReadOnlyList<NapkinRingRun>? Runs = null, string? Tier = null)
{
    /// <summary>
    /// The taxonomy-free machine code, computed from <see cref="Code"/>.
    /// </summary>
    public string NativeCode => NapkinRingTemplateDefinition.NativeCode(Code);

    /// <summary>Whether the issue is at the error level.</summary>
    public bool IsError => Level == "error";

    /// <summary>The basic-contract view of the issue.</summary>
    public NapkinRingBasicIssue ToBasic() => new(Code, Level, Message, Field, Tab, Group);
}
