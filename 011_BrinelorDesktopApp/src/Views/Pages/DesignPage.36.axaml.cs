namespace Brinelor.Desktop.App.Views.Pages;

using Avalonia.Controls;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// Markup in DesignPage.axaml supplies the row template and list spacing.
    /// </summary>
    public DesignPage()
    {
        // Must run first; it loads the markup's resources and data templates.
        InitializeComponent();
    }
}
