using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Field issue text of the stencil panel (the FlowerFrogFieldIssueText form): typed geometry codes
    // and plain codes resolve through the shared text with the stencil argument localizer (as
    // StencilIssueText); other geometry codes go to the panel wording.
    private string StencilFieldIssueText(string code, string message)
    {
        Func<string, string> localize = _stcPanel is { } panel ? panel.LocalizeArgument : StencilArgumentText;
        if (code?.StartsWith("geometry:typed:", StringComparison.Ordinal) == true)
            return TemplateSharedText.Resolve(code["geometry:typed:".Length..], message, localize);
        if (code?.StartsWith("geometry:", StringComparison.Ordinal) == true)
            return _stcPanel?.LocalizeIssue(code, message) ?? message;
        return TemplateSharedText.Resolve(code, message, localize);
    }
}
