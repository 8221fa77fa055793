using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>One finding of a stencil pass. Code and level live once, here; the addressing fields are optional,
/// and <see cref="Place"/> decides what is shown from them.</summary>
public sealed record StencilIssue(string Code, string Level, string Message, string? Field = null, CookieCutterPoint? At = null)
{
    /// <summary>
    /// These addressing fields stay null unless set; Place reads only Code, Field and
    /// PlaceOverride.
    /// </summary>
    public string? Bridge { get; init; }

    public string? Hole { get; init; }

    public string? Island { get; init; }

    public string? Item { get; init; }

    public double? Area { get; init; }

    public double? Width { get; init; }

    public string? Opening { get; init; }

    public string? RowName { get; init; }

    public IReadOnlyList<string>? Joint { get; init; }

    /// <summary>
    /// Optional details stay null unless set with an initializer, so readers must expect them
    /// missing.
    /// </summary>
    public StencilPathWitness? Witness { get; init; }

    /// <summary>Replaces the place derived from <see cref="Code"/> and <see cref="Field"/>. Left unset, the default
    /// place is used.</summary>
    public (string NativeCode, string Address)? PlaceOverride { get; init; }

    /// <summary>
    /// Only the exact lowercase "error" level counts; any other spelling is treated as not an
    /// error.
    /// </summary>
    public bool IsError => Level == "error";

    /// <summary>The issue code in its own catalog's spelling
    /// (<see cref="StencilTemplateDefinition.NativeCode"/>).</summary>
    public string NativeCode => StencilTemplateDefinition.NativeCode(Code, Level);

    /// <summary>Where the issue is best addressed — <see cref="PlaceOverride"/> if set, otherwise
    /// <see cref="StencilTemplateDefinition.IssuePlace"/> over (<see cref="Code"/>, <see cref="Field"/>).</summary>
    public (string NativeCode, string Address) Place => PlaceOverride ?? StencilTemplateDefinition.IssuePlace(Code, Field);

    /// <summary>The head of <see cref="Message"/>, as resolved by <see cref="StencilParameterResolver.Head"/>.</summary>
    public string Head => StencilParameterResolver.Head(Message);
}
