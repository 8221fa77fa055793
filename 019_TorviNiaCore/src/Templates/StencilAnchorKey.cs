namespace TorviNia.Core.Templates;

/// <summary>
/// A decoded anchor key: its kind ("root", "enc", "item", "glyph" or "other"), the glyph line,
/// index and character, the ring or contour tail, and the item id.
/// </summary>
public sealed record StencilAnchorKey(string Kind, int Line, int Index, string Character, string Tail, string ItemId)
{
    /// <summary>The key of the part the anchor sits on: the glyph key, the item key, or "" for other kinds.</summary>
    public string PartKey => Kind switch
    {
        "glyph" => StencilParameterResolver.GlyphKey(Line, Index, Character),
        "item" => StencilParameterResolver.ItemKey(ItemId),
        _ => "",
    };
}
