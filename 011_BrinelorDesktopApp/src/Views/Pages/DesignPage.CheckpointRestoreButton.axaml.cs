/*
 * Builds three pieces of the design page's visual tree in code: a restore button for a checkpoint
 * row, a wrapping caption for a feature name, and an empty spaced stack for a section. The button
 * takes its command from the nearest ItemsControl ancestor's data context. Its parameter,
 * automation id and label text bind to the row's own Id and Label, so it works only inside an item
 * template. Themes and spacing come from named resources.
 */
#nullable disable

using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private Control BuildCheckpointRestoreButton(IServiceProvider serviceProvider)
    {
        var button = new PpButton();
        // The as cast leaves Theme null if the resource is missing or is not a ControlTheme.
        button.Theme = this.FindResource("Pp.Theme.Button.DesignSoft") as ControlTheme;

        // The row's data context is the checkpoint item rather than the page, so the command is
        // reached through the enclosing ItemsControl's DataContext.
        button.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.CadEditor.RestoreDesignCheckpointCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding("Id"));

        SetOrBind(button, AutomationProperties.NameProperty,
            new LocExtension("Project.Checkpoint.Restore").ProvideValue(serviceProvider));
        // For an Id of 7 this yields "Design.Archive.Checkpoint.Restore.7", giving each row's
        // button a distinct automation id.
        button.Bind(AutomationProperties.AutomationIdProperty, new ReflectionBinding("Id")
        {
            StringFormat = "Design.Archive.Checkpoint.Restore.{0}",
        });

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
        };
        // Binding to the resource observable keeps the spacing in step with later changes to that
        // resource.
        content.Bind(StackPanel.SpacingProperty, content.GetResourceObservable("Pp.Space.4"));

        var titleText = new TextBlock();
        SetOrBind(titleText, TextBlock.TextProperty,
            new LocExtension("Project.Checkpoint.Restore").ProvideValue(serviceProvider));
        content.Children.Add(titleText);

        var labelText = new TextBlock();
        labelText.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
        content.Children.Add(labelText);

        button.Content = content;
        return button;
    }

    private Control BuildFeatureNameCaption(IServiceProvider serviceProvider)
    {
        var caption = new TextBlock();
        caption.Theme = this.FindResource("Pp.TextTheme.Caption") as ControlTheme;
        SetOrBind(caption, TextBlock.TextProperty,
            new DesignTextExtension("FeatureName").ProvideValue(serviceProvider));
        caption.TextWrapping = TextWrapping.Wrap;
        return caption;
    }

    private Control BuildSectionStack(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel();
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.12"));
        return panel;
    }
}
