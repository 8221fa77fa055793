#pragma warning disable 1591
namespace Brinelor.Desktop.App.Views.Components {
    using System.Diagnostics.CodeAnalysis;
    using Avalonia;
    using Avalonia.Animation;
    using Avalonia.Collections;
    using Avalonia.Controls;
    using Avalonia.Controls.Metadata;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.Styling;
    using Avalonia.Markup.Xaml.XamlIl.Runtime;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using Avalonia.Media.Transformation;
    using Avalonia.Metadata;
    using Avalonia.Rendering;
    using Avalonia.Rendering.Composition;
    using Avalonia.Styling;
#nullable enable
    using System.Runtime.CompilerServices;
    using Brinelor.Desktop.App;
    using Brinelor.Desktop.App.Controls;
    
    public class DoorSignImportEditorView : global::Avalonia.Controls.UserControl {
        public DoorSignImportEditorView() {
            this.InitializeComponent(true);
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage()]
        public void InitializeComponent(bool loadXaml = true) {
            if (loadXaml) {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }
    }
}

#pragma warning restore 1591
