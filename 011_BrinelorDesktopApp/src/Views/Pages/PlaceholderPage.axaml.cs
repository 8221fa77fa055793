/*
 * Placeholder page whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Brinelor.Desktop.App.Views.Pages
{
    public partial class PlaceholderPage : ContentPage
    {
        public PlaceholderPage()
        {
            InitializeComponent();
        }
    }
}
