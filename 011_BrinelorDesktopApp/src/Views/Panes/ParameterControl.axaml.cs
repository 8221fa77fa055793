using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Brinelor.Desktop.App.Views.Panes;

/// <summary>
/// Editor of one design template parameter (DataContext: DesignTemplateParameterViewModel). Scalar kinds are
/// edited in place; image, file and contour (path set) values are asked of the host page through the
/// Request* events, raised with this control as source so the handler reads the parameter from its DataContext.
/// </summary>
public partial class ParameterControl : UserControl
{
    public static readonly RoutedEvent<RoutedEventArgs> RequestImageImportEvent =
        RoutedEvent.Register<ParameterControl, RoutedEventArgs>(nameof(RequestImageImport), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> RequestFileImportEvent =
        RoutedEvent.Register<ParameterControl, RoutedEventArgs>(nameof(RequestFileImport), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> RequestVectorPointInputEvent =
        RoutedEvent.Register<ParameterControl, RoutedEventArgs>(nameof(RequestVectorPointInput), RoutingStrategies.Bubble);

    public ParameterControl()
    {
        InitializeComponent();
    }

    /// <summary>An image parameter asks for a picture.</summary>
    public event EventHandler<RoutedEventArgs>? RequestImageImport
    {
        add => AddHandler(RequestImageImportEvent, value);
        remove => RemoveHandler(RequestImageImportEvent, value);
    }

    /// <summary>A file parameter asks for a model file.</summary>
    public event EventHandler<RoutedEventArgs>? RequestFileImport
    {
        add => AddHandler(RequestFileImportEvent, value);
        remove => RemoveHandler(RequestFileImportEvent, value);
    }

    /// <summary>A contour (path set) parameter asks for its vector paths.</summary>
    public event EventHandler<RoutedEventArgs>? RequestVectorPointInput
    {
        add => AddHandler(RequestVectorPointInputEvent, value);
        remove => RemoveHandler(RequestVectorPointInputEvent, value);
    }

    private void ImageButton_OnClick(object? sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(RequestImageImportEvent, this));

    private void FileButton_OnClick(object? sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(RequestFileImportEvent, this));

    private void PathSetButton_OnClick(object? sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(RequestVectorPointInputEvent, this));
}
