/*
 * Picks the stencil host's status strings: an updated or preview-valid message, and a failure text
 * chosen by the exception's type.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Stencil status texts, on the keys of the left-out stencil closures (480: UpdatedStatus/FailureText).
    private string StencilUpdatedStatus(bool displayWasApplied, int displayVersion)
        => displayWasApplied ? CadTexts.Format("Design.Stencil.Host.Updated", displayVersion)
            : CadTexts["Design.Stencil.Host.PreviewValid"];

    /// <summary>
    /// Generation and part-set exceptions pass their own code and message; any other exception goes
    /// to the shared resolver, with the mesh-failed key as its fallback.
    /// </summary>
    private string StencilFailureText(Exception exception) => exception switch
    {
        StencilGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Design.Stencil.Host.MeshFailed")
    };
}
