using Brinelor.Desktop.Cad;
using IO = System.IO;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Measures the selected item for the size form. The result is kept only while the measurement
    // key is still the one this run was started for; geometry edits need a valid measurement.
    private async Task MeasureDesignItemAsync()
    {
        var key = _designItemMeasurementKey;
        _designItemMeasurementValid = false;
        OnPropertyChanged(nameof(CanEditDesignItemGeometry));
        if (SelectedDesignItem is not { } item) return;
        try
        {
            var size = (await _session.MeasureItemAsync(item.Id)).Size;
            if (key != _designItemMeasurementKey) return;
            _designItemMeasuredSize = size;
            DesignItemSizeX = size.X;
            DesignItemSizeY = size.Y;
            DesignItemSizeZ = size.Z;
            _designItemMeasurementValid = true;
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or IO.InvalidDataException or ArgumentException)
        {
            if (key != _designItemMeasurementKey) return;
            _designItemMeasuredSize = null;
        }
        OnPropertyChanged(nameof(CanEditDesignItemGeometry));
    }
}
