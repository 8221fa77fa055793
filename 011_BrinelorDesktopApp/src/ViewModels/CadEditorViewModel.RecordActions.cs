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
    /// A new record defaults to the first kind (requirement) with its localized name.
    /// </summary>
    [ObservableProperty]
    public partial NativeChoice<string> RecordKind { get; set; } = new("requirement", UiTexts["Design.Record.Requirements"]);

    /// <summary>
    /// A null id marks the "new record" entry rather than an existing record.
    /// </summary>
    [ObservableProperty]
    public partial CadRecordChoice RecordSelection { get; set; } = new(null!, UiTexts["Design.Record.New"], "");

    /// <summary>
    /// Opening the record editor picks the first measurement target.
    /// </summary>
    [ObservableProperty]
    public partial CadMeasurementTarget MeasurementTarget { get; set; } = null!;
}
