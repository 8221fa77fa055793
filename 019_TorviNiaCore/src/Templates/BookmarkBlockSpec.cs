namespace TorviNia.Core.Templates;

/// <summary>One bookmark block with its native code and phrase key.</summary>
public sealed record BookmarkBlockSpec(string Key, string NativeCode, string PhraseKey);
