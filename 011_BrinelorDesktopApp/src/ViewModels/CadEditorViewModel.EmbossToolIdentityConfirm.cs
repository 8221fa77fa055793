using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Confirms the emboss tool's pending identity (the Stencil form): draft errors are located
    /// first; unchanged input confirms the saved result, otherwise the awaited rebuild's draft.
    /// </summary>
    public async Task ConfirmEmbossToolIdentityAsync()
    {
        var edit = _emtEdit;
        if (edit is not { IsApplied: true, Committed: { } committed } || _emtPanel is null) return;
        var state = EmbossToolIdentityOf(committed);
        if (!EmbossToolNeedsMigration(state)) return;
        if (edit.DraftErrors.Count > 0) { EmbossToolLocate(edit.DraftErrors.Keys.First()); return; }
        if (EmbossToolSameInput(EmbossToolValues(), committed)) { await ConfirmEmbossToolMigrationAsync("confirm", null); return; }
        if (!edit.CanUseCurrentResult) await RebuildEmbossToolAsync();
        // The rebuild is awaited, so the edit session or the candidate may have changed meanwhile;
        // the step stops unless the same edit still awaits the same candidate.
        if (edit != _emtEdit || _emtAwait is not { } awaiting || !ReferenceEquals(edit.Candidate, awaiting.CommittedAtStart)) return;
        await ConfirmEmbossToolMigrationAsync("edit", awaiting.Values);
    }

    /// <summary>Shows the tab and the group of an issue without a visible field, and where the
    /// group carries its own block, that block (the RevealStencilGroup form).</summary>
    private void RevealEmbossToolGroup(string tabId, string groupId)
    {
        var panel = _emtPanel;
        if (panel is null) return;
        var tab = (panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs)
            .FirstOrDefault(t => t.Id == tabId);
        if (tab is not null && !ReferenceEquals(panel.SelectedTab, tab)) panel.SelectedTab = tab;
        var group = panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == groupId);
        if (group is null) return;
        group.IsExpanded = true;
        if (group.BlockId is { } block) panel.RevealBlock(block);
        else if (group.Fields.FirstOrDefault(f => f.IsVisible) is { } field)
        {
            // The field is cleared first so that setting the same id again still counts as a
            // change and moves focus.
            panel.FocusedFieldId = null;
            panel.FocusedFieldId = field.Parameter.Id;
        }
    }
}
