namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>Onaylanan öneri.</summary>
/// <param name="Ok">Kullanıcı onayladı mı?</param>
/// <param name="Changes">Parametre adı → yeni değer.</param>
/// <param name="Lines">Kullanıcıya gösterilecek satırlar.</param>
/// <param name="Draft">Önerilmiş yeni parametre taslağı.</param>
public sealed record PictureFrameSuggestion(
    bool Ok,
    System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Changes,
    System.Collections.Generic.IReadOnlyList<string> Lines,
    System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Draft);
