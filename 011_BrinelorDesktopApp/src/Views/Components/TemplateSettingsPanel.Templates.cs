// The panel's templates joined to the builders the first commit holds: ItemTemplates' block views and choice
// list (TemplateSettingsPanel.cs), the tab and font rows (XamlClosure_58), the choice tile (BuildTemplateChoice)
// and the groups (BuildTemplateGroup). CreateChoiceContent is written from its one caller, CreateChoiceTemplate.
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.LogicalTree;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class TemplateSettingsPanel
{
    private static partial class ItemTemplates
    {
        /// <summary>
        /// A choice tile: BuildTemplateChoice of the panel that realises the list, built once the tile
        /// is in that panel's tree, so its themes and resources resolve there.
        /// </summary>
        public static Control CreateChoiceContent() => new ChoiceContent();

        private sealed class ChoiceContent : Decorator
        {
            protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
            {
                base.OnAttachedToLogicalTree(e);
                Child ??= this.FindLogicalAncestorOfType<TemplateSettingsPanel>()?.BuildTemplateChoice();
            }
        }
    }

    /// <summary>Docked blocks (group Block, HeaderContent, IssueSummary) show their views; field rows
    /// find their choice, tab and font templates by key.</summary>
    private void AddItemTemplates()
    {
        DataTemplates.Add(new FuncDataTemplate<DeskPlateSuiteHeaderViewModel>((_, _) => ItemTemplates.CreateSuiteHeader()));
        DataTemplates.Add(new FuncDataTemplate<DeskPlateBlockViewModel>((_, _) => ItemTemplates.CreateSuiteBlock()));
        DataTemplates.Add(new FuncDataTemplate<DoorSignPatternToolsViewModel>((_, _) => ItemTemplates.CreateDoorSignPatterns()));
        DataTemplates.Add(new FuncDataTemplate<DoorSignImportEditorViewModel>((_, _) => ItemTemplates.CreateDoorSignEditor()));
        DataTemplates.Add(new FuncDataTemplate<StorageBoxCellMapViewModel>((_, _) => ItemTemplates.CreateStorageMap()));
        DataTemplates.Add(new FuncDataTemplate<DeskTrayZoneMapViewModel>((_, _) => ItemTemplates.CreateDeskTrayMap()));
        DataTemplates.Add(new FuncDataTemplate<PenHolderMapViewModel>((_, _) => ItemTemplates.CreatePenHolderMap()));
        DataTemplates.Add(new FuncDataTemplate<CableOrganizerRoutesViewModel>((_, _) => ItemTemplates.CreateCableRoutes()));
        DataTemplates.Add(new FuncDataTemplate<CableWinderEndsViewModel>((_, _) => ItemTemplates.CreateCableEnds()));
        Resources["TemplateChoiceTemplate"] = ItemTemplates.CreateChoiceTemplate();
        Resources["TemplateChoicePanel"] = new FuncTemplate<Panel?>(() => (Panel)ItemTemplates.CreateChoicePanel());
        Resources["TemplateTabTemplate"] = new FuncDataTemplate<TemplateSettingsTabViewModel>((_, _) => (Control)XamlClosure_58.Build_19(null!));
        Resources["TemplateFontTemplate"] = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_58.Build_15(null!));
        Resources["TemplateFaceTemplate"] = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_58.Build_14(null!));
    }

    /// <summary>Body holds the selected tab's groups, each built by BuildTemplateGroup over its group.</summary>
    private void ShowSelectedTab()
    {
        Body.Children.Clear();
        foreach (var group in _subscribed?.SelectedTab.Groups ?? [])
        {
            var control = BuildTemplateGroup();
            control.DataContext = group;
            Body.Children.Add(control);
        }
    }
}
