namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// One candidate the flower-frog output was checked against: its name,
/// its size, and whether the output fits it.
/// </summary>
internal sealed record FlowerFrogOutputFit(string Name, double[] Size, bool Fits);
