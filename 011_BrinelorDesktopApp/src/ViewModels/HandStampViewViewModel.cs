using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// The hand stamp's 2D drawing overlay over the viewport (section / imprint figures), the
/// EmbossTool/Bushing view form: figure layers, caption and a back command.
/// </summary>
public sealed partial class HandStampViewViewModel : ObservableObject
{
    [ObservableProperty] private bool _isOverlay;
    [ObservableProperty] private Geometry? _figure;
    [ObservableProperty] private Geometry? _figureMuted;
    [ObservableProperty] private Geometry? _figureAccent;
    [ObservableProperty] private string _mode = "";
    [ObservableProperty] private string _caption = "";
    [ObservableProperty] private ICommand? _backCommand;

    /// <summary>Drops the figure and caption; BackCommand is kept.</summary>
    public void Clear()
    {
        IsOverlay = false;
        Mode = "";
        Figure = null;
        FigureMuted = null;
        FigureAccent = null;
        Caption = "";
    }
}
