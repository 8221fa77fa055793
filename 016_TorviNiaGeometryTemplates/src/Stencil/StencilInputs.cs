using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>A stencil's parameter values, raw entered text and prepared glyphs as one value.</summary>
public sealed record StencilInputs(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string>? Raw = null,
    StencilTextInputs? Text = null)
{
    /// <summary>Optional rule version; null when not set.</summary>
    public int? Rule { get; init; }

    /// <summary>Builds the inputs from the values, the raw entries (<paramref name="stock"/>) and the outline map.</summary>
    public static StencilInputs FromOutlines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? stock = null,
        IReadOnlyDictionary<string, TemplateTextOutline>? texts = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new(values, stock, StencilTextInputs.FromOutlines(texts));
    }
}

/// <summary>A printer build volume.</summary>
public sealed record StencilDevice(string Id, double X, double Y, double Z)
{
    public static StencilDevice Default { get; } = new("m100", 100, 100, 100);

    public string Key => $"{Id}|{X:R}|{Y:R}|{Z:R}";

    public bool Fits(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        return size.Count == 3 && size[0] <= X + 1e-9 && size[1] <= Y + 1e-9 && size[2] <= Z + 1e-9;
    }
}

/// <summary>One live bridge's dimensions: authored and effective width, occlusion, length and the names of the two ends it joins.</summary>
public sealed record StencilBridgeDim(
    string Id, double Width, double EffectiveWidth, double Occlusion, double Length, IReadOnlyList<string> Ends);
