/*
 * Holds the data shapes of the emboss tool: a per-key status table whose text and summary line are
 * rendered through EmbossToolParameterResolver, an input bundle of parameter values with optional
 * raw strings and text outlines, a dimensions record whose optional measures start as NaN, and a
 * built mesh member whose validity comes from its edge, volume and problem counts.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;


namespace TorviNia.Geometry.Templates.EmbossTool;


public sealed class EmbossToolStatus
{
    public static IReadOnlyList<string> Layers => EmbossToolParameterResolver.Layers;


    /// <summary>
    /// Value decides presence: Has, Text and Line only see keys stored here, while Word and Lim add
    /// per-key details; all four tables match keys ordinally.
    /// </summary>
    public Dictionary<string, string> Value { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Word { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Why { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Lim { get; } = new(StringComparer.Ordinal);


    public bool Has(string key) => Value.ContainsKey(key);


    /// <summary>
    /// A stored Word entry wins, otherwise the word comes from StateWord on the value; a key in
    /// neither table gives "".
    /// </summary>
    public string WordOf(string key)
    {
        if (Word.TryGetValue(key, out var w)) return w;
        return Value.TryGetValue(key, out var v) ? EmbossToolParameterResolver.StateWord(v) : "";
    }


    /// <summary>
    /// Lim is passed as null when the key has no limit; keys absent from Value give "".
    /// </summary>
    public string Text(string key) => Value.TryGetValue(key, out var v)
        ? EmbossToolParameterResolver.StateText(v, WordOf(key), Lim.GetValueOrDefault(key))
        : "";


    /// <summary>
    /// Without keys, StatusLineLayers sets the order; keys missing from Value or valued "na" are
    /// dropped.
    /// </summary>
    public string Line(IEnumerable<string>? keys = null) => EmbossToolParameterResolver.StatusLine(
        (keys ?? EmbossToolParameterResolver.StatusLineLayers)
        .Where(k => Has(k) && Value[k] != "na")
        .Select(k => (label: k, word: WordOf(k))));
}


public sealed record EmbossToolInputs(IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string>? Raw = null, EmbossToolTextInputs? Text = null)
{
    public int? Rule { get; init; }
    public EmbossToolRelationFixture Fixture { get; init; }


    /// <summary>
    /// Only values must be non-null; Rule and Fixture keep their defaults.
    /// </summary>
    public static EmbossToolInputs FromOutlines(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw,
        IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new EmbossToolInputs(values, raw, EmbossToolTextInputs.FromOutlines(outlines));
    }
}


public sealed record EmbossToolDims(IReadOnlyList<double> Envelope, double Volume, double TextureArea)
{
    public static double ArcTolerance => 0.01;
    public static double CurveTolerance => 0.02;
    /// <summary>
    /// NaN means not set; test it with double.IsNaN, since NaN equals nothing.
    /// </summary>
    public double T { get; init; } = double.NaN;
    public double A { get; init; } = double.NaN;
    public double Residual { get; init; } = double.NaN;
    public IReadOnlyList<double>? Plate { get; init; }
    public double C0 { get; init; } = double.NaN;
    public double Pitch { get; init; } = double.NaN;
    public double Rmax { get; init; } = double.NaN;
    public double Rmin { get; init; } = double.NaN;
    public double G { get; init; } = double.NaN;
    public double S { get; init; } = double.NaN;
    public double Yb { get; init; } = double.NaN;
    public double Yk { get; init; } = double.NaN;
    public double Yh { get; init; } = double.NaN;
    public double Rk { get; init; } = double.NaN;
    public double Ck { get; init; } = double.NaN;
    public double Step { get; init; } = double.NaN;
    public double Wall { get; init; } = double.NaN;
    public double AnalyticVolume { get; init; } = double.NaN;
}


public sealed class EmbossToolMember
{
    public required string Role { get; init; }
    public required CadMeshData Mesh { get; init; }
    public required string Signature { get; init; }
    public required EmbossToolBounds Box { get; init; }
    public required double Volume { get; init; }
    public required int Components { get; init; }
    public required IReadOnlyList<string> Problems { get; init; }
    public required int OpenEdges { get; init; }
    public required int DuplicateEdges { get; init; }
    /// <summary>
    /// Extent per axis, e.g. X0 = 1 and X1 = 4 gives 3.
    /// </summary>
    public IReadOnlyList<double> Size => [Box.X1 - Box.X0, Box.Y1 - Box.Y0, Box.Z1 - Box.Z0];
    /// <summary>
    /// Components is not checked.
    /// </summary>
    public bool Valid => OpenEdges == 0 && DuplicateEdges == 0 && Volume > 0 && Problems.Count == 0;
}
