/*
 * Adds the observable template accent flag to the CAD editor view model.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Services;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Setting this flag also notifies HasViewportObservationControls, so bindings to that
    /// dependent property re-read it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasViewportObservationControls))]
    public partial bool HasTemplateAccents { get; set; }
}
