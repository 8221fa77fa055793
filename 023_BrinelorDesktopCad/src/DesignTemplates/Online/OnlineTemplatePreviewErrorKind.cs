namespace Brinelor.Desktop.Cad.DesignTemplates.Online;

/// <summary>Why an online template preview could not be composed.</summary>
public enum OnlineTemplatePreviewErrorKind
{
    None,
    LinkPathRequired,
    LinkPathPointCount,
    LinkPathOutsideGrid,
    LinkPathNotAdjacent,
    LinkPointRepeated,
    LinkPointsRemaining,
    MissingTextLayout,
    TextRequired,
    InvalidQrCode,
    OutlineRequired,
    ImageRequired,
    ImageProcessingFailed,
    NoImage,
}
