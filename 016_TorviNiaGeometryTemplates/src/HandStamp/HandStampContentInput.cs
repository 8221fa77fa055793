using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>Entradas de contenido: área de diseño y textos ya realizados como geometría local.</summary>
public sealed record HandStampContentInput
{
    /// <summary>
    /// The content must fit the design area A of this face. When the face has an error, A is empty.
    /// </summary>
    public required HandStampFaceResult Face { get; init; }
    public required HandStampArtInput Art { get; init; }
    /// <summary>Atributos de cada línea de texto.</summary>
    public HandStampTextLineInput Line1 { get; init; }
    /// <summary>
    /// Glyphs1 pairs with Line1 and Glyphs2 with Line2. Either may be null.
    /// </summary>
    public HandStampTextGlyphs? Glyphs1 { get; init; }
    public HandStampTextLineInput Line2 { get; init; }
    public HandStampTextGlyphs? Glyphs2 { get; init; }
    /// <summary>Cara negativa.</summary>
    public bool Negative { get; init; }
    /// <summary>Todavía no hay contenido.</summary>
    public bool Blank { get; init; }
}
