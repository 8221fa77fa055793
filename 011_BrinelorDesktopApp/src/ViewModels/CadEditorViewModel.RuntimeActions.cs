/*
 * Declares observable runtime state for the CAD editor view model: the receive mode for slices,
 * the selected archived input, and whether insert progress is shown.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Geometry;
using TorviNia.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Threading.Channels;
using Clipper2Lib;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    [ObservableProperty]
    public partial CadItemPlacementChoice SelectedSliceReceiveMode { get; set; }

    /// <summary>
    /// Null when no archived input is selected.
    /// </summary>
    [ObservableProperty]
    public partial CadObject? SelectedArchivedInput { get; set; }

    [ObservableProperty]
    public partial bool IsInsertProgressVisible { get; set; }
}
