/*
 * Immutable records describing how an online catalog template executes and which optional preview
 * images and text draw layout come with it; the descriptor holds the preview resources, which hold
 * the layout.
 */
namespace TorviNia.Core.Templates;

public sealed record OnlineTemplatePreviewResources(
    string ThumbnailUrl,
    string DrawImageUrl,
    IReadOnlyList<OnlineTemplateImageResource> SourceMeshes,
    IReadOnlyList<OnlineTemplateImageResource> PartItems,
    OnlineTemplateDrawLayout? DrawLayout = null);

public sealed record OnlineTemplateDrawLayout(
    int CanvasWidth,
    int CanvasHeight,
    double TextX,
    double TextY,
    double TextWidth,
    double TextHeight,
    string Overflow,
    double FontSize,
    int MaximumLineCharacterCount,
    int MaximumLineCount)
{
    /// <summary>
    /// True only when the canvas has positive size and the text box is finite, positive and wholly
    /// inside it: on a 100 by 50 canvas, TextX 60 with TextWidth 40 passes, while TextWidth 41
    /// fails.
    /// </summary>
    public bool IsValid =>
        CanvasWidth > 0 &&
        CanvasHeight > 0 &&
        double.IsFinite(TextX) &&
        double.IsFinite(TextY) &&
        double.IsFinite(TextWidth) &&
        double.IsFinite(TextHeight) &&
        TextWidth > 0 &&
        TextHeight > 0 &&
        TextX >= 0 &&
        TextY >= 0 &&
        TextX + TextWidth <= CanvasWidth &&
        TextY + TextHeight <= CanvasHeight;
}

public sealed record OnlineTemplateExecutionDescriptor(
    string ServerTemplateId,
    string ServerName,
    string CategoryNode,
    string ModelingType,
    string ExecutionFamily,
    OnlineTemplateAvailability Availability,
    bool RequiresLogin,
    bool PreferLocalExecution,
    string CatalogResponseSha256,
    OnlineTemplatePreviewResources? PreviewResources = null);
