/*
 * Holds one height as an observable property, so bound views are notified when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class HeightColorChangeStop : ObservableObject
{
    [ObservableProperty]
    private double height;

    public HeightColorChangeStop(double height)
    {
        // Writes the backing field directly, so construction raises no change notification.
        this.height = height;
    }
}
