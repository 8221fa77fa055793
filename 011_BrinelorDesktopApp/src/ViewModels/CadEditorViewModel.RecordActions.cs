using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    [ObservableProperty]
    public partial bool IsRecordEditorOpen { get; set; }

    /// <summary>
    /// A new record defaults to the size kind with its localized name.
    /// </summary>
    [ObservableProperty]
    public partial NativeChoice<string> RecordKind { get; set; } = new(CadRecordKinds.Size, CadText.Text(TextKey.CadRecordSizeName));

    /// <summary>
    /// Guid.Empty marks the "new record" entry rather than an existing record.
    /// </summary>
    [ObservableProperty]
    public partial CadRecordChoice RecordSelection { get; set; } = new(Guid.Empty, CadText.Text(TextKey.CadRecordNewName), CadText.Text(TextKey.CadRecordNewMarker));

    /// <summary>
    /// Measurements start on distance.
    /// </summary>
    [ObservableProperty]
    public partial CadMeasurementTarget MeasurementTarget { get; set; } = CadMeasurementTarget.Distance;
}
