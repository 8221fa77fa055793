/*
 * Closes a design-template editor through a caller-supplied callback, once the user agrees to
 * discard any pattern draft.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Geometry;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    private async Task CloseDesignTemplateAsync(object edit, Action close)
    {
        // The discard prompt is awaited before the check, so it is shown even for a stale edit.
        // The active edit is the first non-null of the five fields, compared by reference as
        // object.
        if (await AskDiscardPatternDraftAsync("Template.PatternDraft.CloseBody", "Template.PatternDraft.DiscardClose") &&
            edit == ((object?)_doorEdit ?? (object?)_labelEdit ?? (object?)_deskEdit ?? (object?)_nameplateEdit ?? _lidEdit))
        {
            close();
        }
    }

}
