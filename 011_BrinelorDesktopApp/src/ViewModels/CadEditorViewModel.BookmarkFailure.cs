using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.Bookmark;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Bookmark failure text (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string BookmarkFailureText(Exception exception) => exception switch
    {
        BookmarkGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, BookmarkFailureKey)
    };

    // The failure status: the kept version (or no new preview) with the reason, or the panel's issue status (the sibling KeptText form).
    private string BookmarkKeptStatus(int? keptVersion, bool wholeReason, Exception exception, TemplateSettingsViewModel vm)
    {
        var kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", version)
            : CadTexts["Template.Host.NoNewPreview"];
        return wholeReason
            ? CadTexts.Format("Template.Host.KeptWithReason", kept, BookmarkFailureText(exception))
            : vm.GenerationIssueStatus(kept);
    }
}
