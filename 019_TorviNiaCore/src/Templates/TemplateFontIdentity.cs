using System.Diagnostics.CodeAnalysis;

namespace TorviNia.Core.Templates;

/// <summary>Immutable identity of a loaded native font face; native handles and file paths are intentionally absent.</summary>
public sealed record TemplateFontIdentity(
    string Family,
    string Face,
    int Weight,
    int Width,
    int Slant,
    int CollectionIndex,
    string ContentSha256)
{
    /// <summary>Deterministic lookup key combining content and instance selection.</summary>
    public string Key => $"{ContentSha256}:{CollectionIndex}:{Weight}:{Width}:{Slant}";
}
