namespace Brinelor.Desktop.App.Services;

/// <summary>The kind of a <see cref="TemplateFontException"/>: which check of the font cache failed.</summary>
public enum TemplateFontFailure
{
    FontUnavailable,
    FaceNotFound,
    TextUnsupported,
    TextLength,
    MixedDirection,
    VariableFont,
    MissingGlyph,
    NoVectorOutline
}
