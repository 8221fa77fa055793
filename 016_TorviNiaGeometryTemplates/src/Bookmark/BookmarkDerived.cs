using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// Derived read-outs of a bookmark evaluation: containment envelope, material
/// volume and key dimensions. Values are pure data. Envelope and material are
/// null until the model is drawable.
/// </summary>
public sealed record BookmarkDerived
{
    /// <summary>Containment envelope, or null until the model is drawable.</summary>
    public IReadOnlyList<double>? Envelope { get; init; }

    /// <summary>Solid material volume. Null until the model is drawable.</summary>
    public double? Material { get; init; }

    public double? Yj { get; init; }

    public double? Y0 { get; init; }

    public double? A { get; init; }

    public double? Yu { get; init; }

    public double? Yl { get; init; }

    public double? Tip { get; init; }

    public double? Free { get; init; }

    public double? Neck { get; init; }

    public double? Residual { get; init; }

    public double? ActualHeight { get; init; }

    /// <summary>Cover thickness taken from the relations.</summary>
    public double? Cover { get; init; }

    /// <summary>Lookup keys in <see cref="BookmarkTemplateDefinition.Derived"/> order.</summary>
    public static IReadOnlyList<string> Keys { get; } =
        [.. BookmarkTemplateDefinition.Derived.Select(d => d.Key)];

    /// <summary>Numeric query for the derived scalars; `envelope` stays list-valued.</summary>
    public double? Value(string key) => key switch
    {
        "d.mat" => Material,
        "d.Yj" => Yj,
        "d.Y0" => Y0,
        "d.a" => A,
        "d.Yu" => Yu,
        "d.Yl" => Yl,
        "d.tip" => Tip,
        "d.free" => Free,
        "d.neck" => Neck,
        "d.resid" => Residual,
        "d.hact" => ActualHeight,
        "d.cov" => Cover,
        _ => null,
    };

    /// <summary>Panel text for a derived key; a missing value shows —.</summary>
    public string Text(string key) => key switch
    {
        "d.env" => Envelope is { } env ? BookmarkParameterResolver.Size(env) : "—",
        "d.mat" => Material is { } v ? BookmarkParameterResolver.R(v, 3) : "—",
        _ => Value(key) is { } d ? BookmarkParameterResolver.R(d, 2) : "—",
    };
}
